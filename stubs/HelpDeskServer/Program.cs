// Stand-in for the helpdesk server's liveupdate API (app.helpdesk.example/App/liveupdate), which
// can't be reached here. It answers get_faq_list from faq.json: model, then language, then entries.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

const int PageSize = 3;
var faq = JsonSerializer.Deserialize<Dictionary<string, Dictionary<string, JsonElement[]>>>(
	File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "faq.json")));
var app = WebApplication.Create(args);

app.MapGet("/App/liveupdate", (string dType, string productName, string lang, string code, int page) =>
{
	// The same daily code as the client: MD5 of the GMT+8 day as yyyyMMdd followed by the salt.
	string day = DateTime.UtcNow.AddHours(8).ToString("yyyyMMdd");
	if (code != Convert.ToHexStringLower(MD5.HashData(Encoding.UTF8.GetBytes(day + "YOUR_CODE_SALT"))))
		return Results.StatusCode(403);
	if (dType != "get_faq_list")
		return Results.BadRequest();
	JsonElement[] entries = faq.TryGetValue(productName, out var langs) && langs.TryGetValue(lang, out var list) ? list : [];
	JsonElement[] onPage = entries.Skip((page - 1) * PageSize).Take(PageSize).ToArray();
	// An empty body past the last page ends the client's paging.
	return onPage.Length == 0 ? Results.Text("") : Results.Text(JsonSerializer.Serialize(onPage), "application/json");
});

app.Run();
