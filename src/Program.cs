/*
 * Downloads a paged FAQ list for one motherboard product from a help-desk web service and writes
 * it as an XML file into a fixed local folder. Main builds a date-bound code with GetMd5Hash and
 * requests pages 1 through 99 until a response no longer deserializes. It tags each item with its
 * page, then groups the items by page under a root element. The XML is saved beside the
 * executable, copied into the fixed folder only if that folder exists, and the local file is then
 * deleted. Delete_ExistFile clears the read-only flag before deleting so that older copies can be
 * replaced.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using System.Net;
using System.IO;
using SyvaNo.OverClock.method;
using System.Runtime.Serialization.Json;
using System.Collections.Generic;
using System.Xml;

namespace LiveHelpDesk
{
	class Program : SyvaNo.OverClock.method.WebClient
	{
		/// <summary>
		/// The trailing backslash matters because file names are appended by plain string
		/// concatenation.
		/// </summary>
		static string sPELRAVELFolder = @"C:\PELRAVEL\LiveUpdate\DL_INFO\";
		static void Main(string[] args)
		{
			// Earlier output is removed first, so a run that collects nothing, or one without
			// arguments, leaves no FAQList.xml in the destination.
			Delete_ExistFile(sPELRAVELFolder + "FAQList.xml");
			if(args.Length > 0)
			{
				#region get Ver.
				DateTime dt = DateTime.Now;
				// Local time goes to UTC and then to the GMT+8 zone, so the date is the same
				// whatever zone the machine uses; for example, 23:30 UTC becomes 07:30 on the next
				// day in GMT+8.
				DateTime utcNow = TimeZoneInfo.ConvertTimeToUtc(dt, TimeZoneInfo.Local);
				TimeZoneInfo timeZone = TimeZoneInfo.FindSystemTimeZoneById("Taipei Standard Time"); //GMT+8
				DateTime utcGMT8 = TimeZoneInfo.ConvertTimeFromUtc(utcNow, timeZone);
				
				string result="";
				using (MD5 md5Hash = MD5.Create())
				{
					// The date as yyyyMMdd plus a fixed suffix is hashed, so the code query
					// parameter changes once per GMT+8 day.
					string strStandard = utcGMT8.ToString("yyyyMMdd")+"YOUR_CODE_SALT";
					result = GetMd5Hash(md5Hash, strStandard);
				}
				#endregion get Ver.
				#region GetFaqList
				List<FAQ_Item> fAQList = new List<FAQ_Item>();
				
				// Holds the last page that parsed; the XML writer later loops up to it.
				int iPageNum = 1;
				for(int i=1; i<100; i++)
				{
					// Escaping keeps spaces, parentheses and similar characters valid inside the
					// query string.
					string arg_product = Uri.EscapeDataString(args[0]);
					string lang = "www";
					// The second argument is used only when there are exactly two arguments; with
					// three or more, the language stays "www".
					if(args.Length == 2)
					{
						lang = args[1];// "www", "tw", "cn"
					}
					string URI = "http://app.helpdesk.example/App/liveupdate?dType=get_faq_list"+
						"&productName="+arg_product+
						"&productLine=mb&lang="+lang+//www-English, tw-Taiwan, cn-China
						"&code="+result+
						"&page="+i;
					string result_string = "";
					try
					{
						TimedWebClient timedWebClient = new TimedWebClient();
						timedWebClient.Timeout = 600000;
						result_string = timedWebClient.DownloadString(URI);
					}
					catch(WebException we)
					{
						// A failed request only prints the status name, leaving result_string
						// empty for the parse step below.
						string strStatus = "";
						switch(we.Status)
						{
							case WebExceptionStatus.CacheEntryNotFound:
								strStatus = "CacheEntryNotFound";
								break;
							case WebExceptionStatus.ConnectFailure:
								strStatus = "ConnectFailure";
								break;
							case WebExceptionStatus.ConnectionClosed:
								strStatus = "ConnectionClosed";
								break;
							case WebExceptionStatus.KeepAliveFailure:
								strStatus = "KeepAliveFailure";
								break;
							case WebExceptionStatus.MessageLengthLimitExceeded:
								strStatus = "MessageLengthLimitExceeded";
								break;
							case WebExceptionStatus.NameResolutionFailure:
								strStatus = "NameResolutionFailure";
								break;
							case WebExceptionStatus.Pending:
								strStatus = "Pending";
								break;
							case WebExceptionStatus.PipelineFailure:
								strStatus = "PipelineFailure";
								break;
							case WebExceptionStatus.ProtocolError:
								strStatus = "ProtocolError";
								break;
							case WebExceptionStatus.ProxyNameResolutionFailure:
								strStatus = "ProxyNameResolutionFailure";
								break;
							case WebExceptionStatus.ReceiveFailure:
								strStatus = "ReceiveFailure";
								break;
							case WebExceptionStatus.RequestCanceled:
								strStatus = "RequestCanceled";
								break;
							case WebExceptionStatus.RequestProhibitedByCachePolicy:
								strStatus = "RequestProhibitedByCachePolicy";
								break;
							case WebExceptionStatus.RequestProhibitedByProxy:
								strStatus = "RequestProhibitedByProxy";
								break;
							case WebExceptionStatus.SecureChannelFailure:
								strStatus = "SecureChannelFailure";
								break;
							case WebExceptionStatus.SendFailure:
								strStatus = "SendFailure";
								break;
							case WebExceptionStatus.ServerProtocolViolation:
								strStatus = "ServerProtocolViolation";
								break;
							case WebExceptionStatus.Success:
								strStatus = "Success";
								break;
							case WebExceptionStatus.Timeout:
								strStatus = "Timeout";
								break;
							case WebExceptionStatus.TrustFailure:
								strStatus = "TrustFailure";
								break;
							case WebExceptionStatus.UnknownError:
								strStatus = "UnknownError";
								break;
							default:
								break;
						}
						Console.WriteLine(strStatus);
					}
					try
					{
						// Stamping each item with its page is the only link the XML writer uses to
						// group items.
						List<FAQ_Item> pageList = JsonDeserialize<List<FAQ_Item>>(result_string);
						foreach(var item in pageList)
						{
							item.page = i;
						}
						iPageNum = i;
						fAQList.AddRange(pageList);
					}catch(Exception)
					{
						// The first response that fails to deserialize ends the loop; pages
						// already collected are kept.
						break;
					}
				}
				#endregion GetFaqList
				
				// Nothing is written when no page parsed, so the destination stays empty after the
				// earlier deletion.
				if(fAQList.Count > 0)
				{
					XmlDocument xmldoc = new XmlDocument();
					XmlDeclaration xmldecl = xmldoc.CreateXmlDeclaration("1.0", "UTF-8", null);
					// DocumentElement is still null here, so InsertBefore with a null reference
					// adds the declaration as the first node.
					XmlElement root = xmldoc.DocumentElement;
					xmldoc.InsertBefore(xmldecl, root);

					XmlElement rootElement = xmldoc.CreateElement("root");
					xmldoc.AppendChild(rootElement);
					
					// For each page from 1 to iPageNum, the whole list is scanned and the matching
					// items go under one PageNum element in their downloaded order.
					for(int i=1; i<=iPageNum; i++)
					{
						XmlElement pageElement = xmldoc.CreateElement("PageNum");
						pageElement.SetAttribute("PageID", i.ToString());
						rootElement.AppendChild(pageElement);
						foreach(var item in fAQList)
						{
							if(item.page == i)
							{
								XmlElement faqElement  = xmldoc.CreateElement("FAQ");
								faqElement.SetAttribute("UniqueId", item.UniqueId.ToString());
								// Null strings become empty attributes, so every FAQ element
								// carries the same seven attributes.
								faqElement.SetAttribute("title", item.title != null ? item.title : "");
								faqElement.SetAttribute("publishdate", item.publishdate != null ? item.publishdate : "");
								faqElement.SetAttribute("text", item.text != null ? item.text : "");
								faqElement.SetAttribute("url", item.url != null ? item.url : "");
								faqElement.SetAttribute("type", item.type != null ? item.type : "");
								faqElement.SetAttribute("productFaqUrl", item.productFaqUrl != null ? item.productFaqUrl : "");
								pageElement.AppendChild(faqElement);
							}
						}
					}
					xmldoc.Save(AppDomain.CurrentDomain.BaseDirectory + "FAQList.xml");
					string sCurrent = AppDomain.CurrentDomain.BaseDirectory;
					Delete_ExistFile(sPELRAVELFolder + "FAQList.xml");
					if(Directory.Exists(sPELRAVELFolder))
					{
						// File.Copy without overwrite throws if the target exists, which is why
						// the target is deleted just before.
						File.Copy(sCurrent+"FAQList.xml", sPELRAVELFolder + "FAQList.xml");
					}
					// The file beside the executable is removed whether or not it was copied.
					Delete_ExistFile(sCurrent + "FAQList.xml");
				}
			}else
			{
				ShowHelp();
			}
		}
		static void ShowHelp()
		{
			Console.WriteLine("LiveHelpDesk.exe [option1] [option2]");
			Console.WriteLine("\t[option1] : Motherboard Market Name, need filter \"(MS-XXXX)\"");
			Console.WriteLine("\t[option2] : language output format, support \"www\", \"tw\", \"cn\", \n\t\t    default:\"www\"");
		}
		/// <summary>
		/// File.Delete throws on read-only files, so attributes are reset to Normal first; a
		/// missing path is silently ignored.
		/// </summary>
		static void Delete_ExistFile(string sPath)
		{
			if(File.Exists(sPath))
			{
				// delete the read only file.
				FileAttributes attributes = File.GetAttributes(sPath);
				if ((attributes & FileAttributes.ReadOnly) == FileAttributes.ReadOnly)
				{
					File.SetAttributes(sPath, FileAttributes.Normal);
				}
				
				File.Delete(sPath);
			}
		}
		/// <summary>
		/// Returns the MD5 of the UTF-8 bytes as 32 lowercase hex characters, two per byte via the
		/// x2 format.
		/// </summary>
		static string GetMd5Hash(MD5 md5Hash, string input)
		{

			// Convert the input string to a byte array and compute the hash.
			byte[] data = md5Hash.ComputeHash(Encoding.UTF8.GetBytes(input));

			// Create a new Stringbuilder to collect the bytes
			// and create a string.
			StringBuilder sBuilder = new StringBuilder();

			// Loop through each byte of the hashed data
			// and format each one as a hexadecimal string.
			for (int i = 0; i < data.Length; i++)
			{
				sBuilder.Append(data[i].ToString("x2"));
			}

			// Return the hexadecimal string.
			return sBuilder.ToString();
		}
	}
}
