using System.IO;
using System.Runtime.Serialization.Json;
using System.Text;

namespace SyvaNo.OverClock.method
{
	public class WebClient
	{
		// Throws when the text is not JSON of type T; the caller's paging loop stops on that.
		public static T JsonDeserialize<T>(string jsonString)
		{
			DataContractJsonSerializer serializer = new DataContractJsonSerializer(typeof(T));
			using (MemoryStream stream = new MemoryStream(Encoding.UTF8.GetBytes(jsonString)))
			{
				return (T)serializer.ReadObject(stream);
			}
		}
	}
}
