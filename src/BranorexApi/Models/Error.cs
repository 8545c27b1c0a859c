/*
 * Holds the text of an error object in a JSON reply; Json.NET reads it from the message key.
 */
using Newtonsoft.Json;

namespace LormeDor.Front.Branorex.BranorexApi.Models
{
	public class Error
	{
		[JsonProperty("message")]
		public string Message { get; set; }
	}
}
