/*
 * Describes one transaction entry, with the card, account, kind, integer sum, restaurant and date
 * as attributes.
 */
using System;
using System.Xml.Serialization;

namespace LormeDor.Front.Branorex.BranorexApi.Models
{
	[XmlRoot(ElementName = "TransactionsEx")]
	public class TransactionsEx
	{
		[XmlAttribute(AttributeName = "Card")]
		public Double Card { get; set; }

		[XmlAttribute(AttributeName = "Account")]
		public int Account { get; set; }

		[XmlAttribute(AttributeName = "Kind")]
		public int Kind { get; set; }

		/// <summary>
		/// Summa is an int here, while CardInfo keeps its Summa as a decimal, so a fractional value
		/// fails to parse in this class.
		/// </summary>
		[XmlAttribute(AttributeName = "Summa")]
		public int Summa { get; set; }

		[XmlAttribute(AttributeName = "Restaurant")]
		public string Restaurant { get; set; }

		/// <summary>
		/// RKDate is written and read in xs:dateTime form by XmlSerializer.
		/// </summary>
		[XmlAttribute(AttributeName = "RKDate")]
		public DateTime RKDate { get; set; }
	}
}
