/*
 * Serialises a phone lookup request for Json.NET as the phone text plus two integers, offset and
 * count.
 */
using Newtonsoft.Json;

namespace LormeDor.Front.Branorex.BranorexApi.Models
{
	public class GetTel
	{
		[JsonProperty("phone")]
		public string Phone { get; set; }

		[JsonProperty("offset")]
		public int Offset { get; set; }

		[JsonProperty("count")]
		public int Count { get; set; }
	}
}
