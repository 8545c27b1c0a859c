/*
 * Reads a JSON reply that has a status, an optional nested Error object, a code string, and the
 * code's creation and expiry times.
 */
using Newtonsoft.Json;
using System;

namespace LormeDor.Front.Branorex.BranorexApi.Models
{
	public class RandomCodeCl
	{
		[JsonProperty("status")]
		public string Status { get; set; }

		[JsonProperty("error")]
		public Error Error { get; set; }

		[JsonProperty("code")]
		public string Code { get; set; }

		/// <summary>
		/// These DateTime properties are not nullable: a missing key leaves DateTime.MinValue, and
		/// a JSON null makes Json.NET throw.
		/// </summary>
		[JsonProperty("created_at")]
		public DateTime CreatedAt { get; set; }

		[JsonProperty("expired_at")]
		public DateTime ExpiredAt { get; set; }
	}
}
