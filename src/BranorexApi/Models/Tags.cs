/*
 * Maps JSON replies for Json.NET. RootTel, RootID, RootTags, RootDish and VizaResult each pair a
 * status string with a data payload. The payloads are, in turn, a list of InfoByTel records, a
 * single InfoByTel, a list of DatumTags, lists of TopDish items, and a nullable code. InfoByTel is
 * shared by the list and single-record replies.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace LormeDor.Front.Branorex.BranorexApi.Models
{
	public class DatumTags
	{
		[JsonProperty("description")]
		public string Description { get; set; }

		[JsonProperty("color")]
		public string Color { get; set; }

		[JsonProperty("tag_id")]
		public int TagId { get; set; }
	}

	public class DataDish
	{
		[JsonProperty("topBeverages")]
		public List<TopDish> TopBeverages { get; set; }

		[JsonProperty("topDishes")]
		public List<TopDish> TopDishes { get; set; }
	}

	public class DataV
	{
		/// <summary>
		/// Code is nullable, so data that lacks code or sets it to null leaves Code null instead of
		/// 0.
		/// </summary>
		[JsonProperty("code")]
		public int? Code { get; set; }
	}

	public class InfoByTel
	{
		[JsonProperty("name")]
		public string Name { get; set; }

		[JsonProperty("surname")]
		public string Surname { get; set; }

		[JsonProperty("phone")]
		public string Phone { get; set; }

		[JsonProperty("email")]
		public string Email { get; set; }

		/// <summary>
		/// Birthday is kept as raw text, so no date format is imposed when reading it.
		/// </summary>
		[JsonProperty("birthday")]
		public string Birthday { get; set; }

		[JsonProperty("gender")]
		public string Gender { get; set; }

		/// <summary>
		/// Balance and the id and grade values below are doubles, so Json.NET accepts both integer
		/// and fractional JSON numbers for them.
		/// </summary>
		[JsonProperty("balance")]
		public double Balance { get; set; }

		[JsonProperty("volunteer")]
		public bool Volunteer { get; set; }

		[JsonProperty("subscription")]
		public bool Subscription { get; set; }

		[JsonProperty("toNextGradeName")]
		public string ToNextGradeName { get; set; }

		[JsonProperty("tags")]
		public List<int> Tags { get; set; }

		[JsonProperty("comment")]
		public string Comment { get; set; }

		[JsonProperty("loyprogram")]
		public string Loyprogram { get; set; }

		/// <summary>
		/// TagsDescriptions, FavouriteBeverages and FavouriteDishes have no JsonProperty. Json.NET
		/// still fills them from keys of the same name, ignoring case, and leaves them null when no
		/// such key exists.
		/// </summary>
		public List<string> TagsDescriptions { get; set; }

		public List<string> FavouriteBeverages { get; set; }

		public List<string> FavouriteDishes { get; set; }

		[JsonProperty("deleted")]
		public bool Deleted { get; set; }

		[JsonProperty("client_id")]
		public double ClientId { get; set; }

		[JsonProperty("user_id")]
		public double UserId { get; set; }

		[JsonProperty("middle_name")]
		public string MiddleName { get; set; }

		[JsonProperty("use_sms")]
		public bool UseSms { get; set; }

		[JsonProperty("use_email")]
		public bool UseEmail { get; set; }

		[JsonProperty("use_person_info")]
		public bool UsePersonInfo { get; set; }

		[JsonProperty("client_photo")]
		public string ClientPhoto { get; set; }

		[JsonProperty("login_ind")]
		public bool LoginInd { get; set; }

		[JsonProperty("grade_name")]
		public string GradeName { get; set; }

		[JsonProperty("tickets_grade_id")]
		public double TicketsGradeId { get; set; }

		[JsonProperty("tickets_grade_name")]
		public string TicketsGradeName { get; set; }

		/// <summary>
		/// Time is a non-nullable DateTime: a missing key leaves DateTime.MinValue, and a JSON null
		/// raises an error.
		/// </summary>
		[JsonProperty("time")]
		public System.DateTime Time { get; set; }

		[JsonProperty("num_discount_card")]
		public string NumDiscountCard { get; set; }

		[JsonProperty("to_next_grade")]
		public double ToNextGrade { get; set; }

		[JsonProperty("course_bonus")]
		public double CourseBonus { get; set; }

		[JsonProperty("course_rub")]
		public double CourseRub { get; set; }

		[JsonProperty("bonus_balance")]
		public double BonusBalance { get; set; }
	}

	public class TopDish
	{
		[JsonProperty("id")]
		public int Id { get; set; }

		/// <summary>
		/// This Guid property is a string, so the text is kept as sent and never parsed as a
		/// System.Guid.
		/// </summary>
		[JsonProperty("guid")]
		public string Guid { get; set; }

		[JsonProperty("name")]
		public string Name { get; set; }

		[JsonProperty("category")]
		public string Category { get; set; }

		[JsonProperty("altName")]
		public string AltName { get; set; }
	}

	public class RootDish
	{
		[JsonProperty("status")]
		public string Status { get; set; }

		[JsonProperty("data")]
		public DataDish Data { get; set; }
	}

	public class VizaResult
	{
		[JsonProperty("status")]
		public string Status { get; set; }

		[JsonProperty("data")]
		public DataV Data { get; set; }
	}

	public class RootID
	{
		[JsonProperty("status")]
		public string Status { get; set; }

		[JsonProperty("data")]
		public InfoByTel Data { get; set; }
	}

	public class RootTags
	{
		[JsonProperty("status")]
		public string Status { get; set; }

		[JsonProperty("data")]
		public List<DatumTags> Data { get; set; }
	}

	public class RootTel
	{
		[JsonProperty("status")]
		public string Status { get; set; }

		[JsonProperty("data")]
		public List<InfoByTel> Data { get; set; }
	}

	/// <summary>
	/// Viza carries a single bankPan string for Json.NET.
	/// </summary>
	public class Viza
	{
		[JsonProperty("bankPan")]
		public string BankPan { get; set; }
	}
}
