/*
 * Gives each request built by the framework WebClient the Timeout value, in milliseconds, before
 * returning it.
 */
using System;
using System.Net;

namespace SyvaNo.OverClock.method
{
	public class TimedWebClient : System.Net.WebClient
	{
		// Milliseconds allowed for each request.
		public int Timeout { get; set; }

		protected override WebRequest GetWebRequest(Uri address)
		{
			WebRequest request = base.GetWebRequest(address);
			request.Timeout = Timeout;
			return request;
		}
	}
}
