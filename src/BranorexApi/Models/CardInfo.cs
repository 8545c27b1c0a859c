/*
 * Maps the attributes of a GetCardInfoEx element: the card's account, flags, limits, sum, holder,
 * printer text and bonuses. XmlSerializer reads it through GetCardInfoExRoot.
 */
using System.Xml.Serialization;

namespace LormeDor.Front.Branorex.BranorexApi.Models
{
	[XmlRoot(ElementName = "GetCardInfoEx")]
	public class CardInfo
	{
		[XmlAttribute(AttributeName = "CardCode")]
		public double CardCode { get; set; }

		[XmlAttribute(AttributeName = "Account")]
		public int Account { get; set; }

		/// <summary>
		/// Deleted, Locked and CanPay are ints rather than bools, so the XML must hold numbers
		/// there; text such as "true" fails to parse.
		/// </summary>
		[XmlAttribute(AttributeName = "Deleted")]
		public int Deleted { get; set; }

		[XmlAttribute(AttributeName = "Locked")]
		public int Locked { get; set; }

		[XmlAttribute(AttributeName = "Discount")]
		public int Discount { get; set; }

		[XmlAttribute(AttributeName = "CanPay")]
		public int CanPay { get; set; }

		[XmlAttribute(AttributeName = "Summa")]
		public decimal Summa { get; set; }

		[XmlAttribute(AttributeName = "DiscLimit")]
		public int DiscLimit { get; set; }

		[XmlAttribute(AttributeName = "BonusLimit")]
		public int BonusLimit { get; set; }

		[XmlAttribute(AttributeName = "Holder")]
		public string Holder { get; set; }

		[XmlAttribute(AttributeName = "Result")]
		public int Result { get; set; }

		/// <summary>
		/// VizaCode has no XML attribute, so XmlSerializer treats it as a child element named
		/// VizaCode; because it is nullable, it stays null when that element is absent.
		/// </summary>
		public int? VizaCode { get; set; }

		[XmlAttribute(AttributeName = "PrinterInfo")]
		public string PrinterInfo { get; set; }

		[XmlAttribute(AttributeName = "InternalBonus")]
		public int InternalBonus { get; set; }

		[XmlAttribute(AttributeName = "ExternalBonus")]
		public int ExternalBonus { get; set; }
	}
}
