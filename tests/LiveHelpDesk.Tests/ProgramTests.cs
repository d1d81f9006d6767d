/*
 * Runs the LiveHelpDesk console program end to end against the helpdesk server. xUnit makes a new
 * class instance for each Fact, so the constructor starts HelpDeskServer.dll per test and waits
 * until its port accepts connections. Dispose then stops it and deletes the working folder.
 * Expected entries and paging come from the same faq.json the server reads.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using System.Xml.Linq;
using Xunit;

namespace LiveHelpDesk.Tests;

// Each test runs the built program in a fresh working folder, through the helpdesk stand-in as its
// http proxy. The program writes its temporary list into its own folder, so the tests share one
// class and never run in parallel.
public class ProgramTests : IDisposable
{
	const string Folder = @"C:\PELRAVEL\LiveUpdate\DL_INFO\";
	const string Model = "Nova B550 Pro (XY-7C91)";
	/// <summary>
	/// Test output folder that holds both DLLs and faq.json.
	/// </summary>
	static readonly string Bin = AppContext.BaseDirectory;
	readonly string work = Directory.CreateTempSubdirectory().FullName;
	readonly string proxy;
	readonly Process server;
	string List => Path.Combine(work, Folder + "FAQList.xml");

	public ProgramTests()
	{
		int port = FreePort();
		proxy = "http://127.0.0.1:" + port;
		// The server listens on this URL, and the same URL is the program's proxy.
		server = Start("HelpDeskServer.dll", null, "--urls", proxy);
		// Draining the server's redirected output keeps a full pipe from blocking the server.
		server.BeginOutputReadLine();
		// Retries every 100 ms; after 300 tries, about 30 seconds, the filter lets the
		// SocketException escape and the test fails.
		for (int i = 0; ; i++)
		{
			try { using var client = new TcpClient("127.0.0.1", port); break; }
			catch (SocketException) when (i < 300) { Thread.Sleep(100); }
		}
	}

	public void Dispose()
	{
		// The server must have exited before its working folder is deleted.
		server.Kill();
		server.WaitForExit();
		Directory.Delete(work, true);
	}

	[Fact]
	public void NoArgumentPrintsUsageAndRemovesStaleList()
	{
		// The list exists beforehand, so the last assertion proves that the usage path deletes it.
		string stale = WriteStaleList();
		string output = Run(proxy);
		Assert.Contains("LiveHelpDesk.exe [option1] [option2]", output);
		Assert.Contains("[option2] : language output format", output);
		Assert.False(File.Exists(stale));
	}

	[Fact]
	public void WritesEveryPageOfTheModelsList()
	{
		Directory.CreateDirectory(Path.Combine(work, Folder));
		Run(proxy, Model, "tw");
		var pages = XDocument.Load(List).Root.Elements("PageNum").ToList();
		Assert.Equal(["1", "2"], pages.Select(p => p.Attribute("PageID").Value));
		// Entry k belongs on page k / 3 + 1 at the server's three per page, so entries 0 to 2 go
		// on page 1 and 3 to 5 on page 2. A JSON null compares as empty text.
		var expected = Entries("tw").Select((e, k) => $"{k / 3 + 1} " + string.Join("|", e.EnumerateObject()
			.Select(f => f.Name + "=" + (f.Value.ValueKind == JsonValueKind.Null ? "" : f.Value.ToString()))));
		var written = pages.SelectMany(p => p.Elements("FAQ").Select(f => p.Attribute("PageID").Value + " "
			+ string.Join("|", f.Attributes().Select(a => a.Name + "=" + a.Value))));
		Assert.Equal(expected, written);
		Assert.False(File.Exists(Path.Combine(Bin, "FAQList.xml")));
	}

	[Fact]
	public void ModelWithNoEntriesWritesNothingAndRemovesStaleList()
	{
		string stale = WriteStaleList();
		// The server answers page 1 of an unknown model with an empty body.
		Run(proxy, "Unknown Board", "tw");
		Assert.False(File.Exists(stale));
	}

	[Fact]
	public void MissingLiveUpdateFolderLeavesNoOutput()
	{
		Run(proxy, Model, "tw");
		Assert.Empty(Directory.GetFileSystemEntries(work));
		Assert.False(File.Exists(Path.Combine(Bin, "FAQList.xml")));
	}

	[Fact]
	public void ThreeArgumentsKeepTheDefaultLanguage()
	{
		Directory.CreateDirectory(Path.Combine(work, Folder));
		// With three arguments the language argument is ignored, so the "www" entries are
		// expected.
		Run(proxy, Model, "tw", "extra");
		var titles = XDocument.Load(List).Descendants("FAQ").Select(f => f.Attribute("title").Value);
		Assert.Equal(Entries("www").Select(e => e.GetProperty("title").GetString()), titles);
	}

	[Fact]
	public void UnreachableServerPrintsStatusAndWritesNothing()
	{
		string stale = WriteStaleList();
		// Nothing listens on this port, so the output must be only a WebExceptionStatus name.
		string output = Run("http://127.0.0.1:" + FreePort(), Model, "tw");
		Assert.True(Enum.TryParse<WebExceptionStatus>(output.Trim(), out _), output);
		Assert.False(File.Exists(stale));
	}

	string WriteStaleList()
	{
		Directory.CreateDirectory(Path.Combine(work, Folder));
		File.WriteAllText(List, "<root />");
		return List;
	}

	string Run(string proxyUrl, params string[] args)
	{
		using Process program = Start("LiveHelpDesk.dll", proxyUrl, args);
		// Output is read to the end before waiting, so a full pipe cannot deadlock the two
		// processes.
		string output = program.StandardOutput.ReadToEnd();
		program.WaitForExit();
		// Every scenario, failures included, must exit with code zero.
		Assert.Equal(0, program.ExitCode);
		return output;
	}

	Process Start(string dll, string proxyUrl, params string[] args)
	{
		var info = new ProcessStartInfo("dotnet") { WorkingDirectory = work, RedirectStandardOutput = true };
		info.ArgumentList.Add(Path.Combine(Bin, dll));
		foreach (string arg in args)
			info.ArgumentList.Add(arg);
		// Removing any inherited bypass list keeps requests from skipping the proxy.
		info.Environment.Remove("no_proxy");
		info.Environment.Remove("NO_PROXY");
		if (proxyUrl != null)
			info.Environment["http_proxy"] = proxyUrl;
		return Process.Start(info);
	}

	static IEnumerable<JsonElement> Entries(string lang) =>
		JsonDocument.Parse(File.ReadAllText(Path.Combine(Bin, "faq.json"))).RootElement.GetProperty(Model).GetProperty(lang).EnumerateArray();

	static int FreePort()
	{
		// Port 0 lets the system choose a free port, which is released for the caller to bind.
		var listener = new TcpListener(IPAddress.Loopback, 0);
		listener.Start();
		int port = ((IPEndPoint)listener.LocalEndpoint).Port;
		listener.Stop();
		return port;
	}
}
