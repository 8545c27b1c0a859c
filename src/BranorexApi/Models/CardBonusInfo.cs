/*
 * Holds the card bonus result that XmlSerializer reads from the attributes of a CardBonusInfoEx
 * element: the card code, holder, result code, internal and external bonus and currency. Every
 * value is an attribute, and none is a child element.
 */
using System;
using System.Xml.Serialization;

namespace LormeDor.Front.Branorex.BranorexApi.Models
{
	/// <summary>
	/// When this class sits inside CardBonusInfoEx, the XmlElement name on that property decides
	/// the element name and this XmlRoot is not used.
	/// </summary>
	[XmlRoot(ElementName = "CardBonusInfoEx")]
	public class CardBonusInfo
	{

		[XmlAttribute(AttributeName = "CardCode")]
		public Double CardCode { get; set; }

		[XmlAttribute(AttributeName = "Holder")]
		public string Holder { get; set; }

		[XmlAttribute(AttributeName = "Result")]
		public int Result { get; set; }

		[XmlAttribute(AttributeName = "InternalBonus")]
		public int InternalBonus { get; set; }

		[XmlAttribute(AttributeName = "ExternalBonus")]
		public int ExternalBonus { get; set; }

		[XmlAttribute(AttributeName = "Currency")]
		public string Currency { get; set; }
	}
}
