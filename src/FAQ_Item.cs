namespace LiveHelpDesk
{
	// One FAQ entry of the server's list; the JSON names match the member names.
	public class FAQ_Item
	{
		public long UniqueId { get; set; }
		public string title { get; set; }
		public string publishdate { get; set; }
		public string text { get; set; }
		public string url { get; set; }
		public string type { get; set; }
		public string productFaqUrl { get; set; }
		// Set by the client: the page the entry came from.
		public int page { get; set; }
	}
}
