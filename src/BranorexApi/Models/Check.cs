/*
 * Defines the XML tree of a check carried inside an INPBUF element. InpBuf holds a Check, which
 * carries station, restaurant and server attributes and one CHECKDATA. CheckData groups the lines,
 * categories, discounts and payments. Each group is a wrapper with a count attribute and a list of
 * repeated child elements. Because the list properties carry XmlElement, their items sit directly
 * inside the wrapper with no extra container. The count attributes are separate values that
 * XmlSerializer never compares with the list lengths.
 */
using System;
using System.Xml.Serialization;

namespace LormeDor.Front.Branorex.BranorexApi.Models
{
	[XmlRoot(ElementName = "CHECK")]
	public class Check
	{
		[XmlElement(ElementName = "CHECKDATA")]
		public CheckData CheckData { get; set; }

		[XmlAttribute(AttributeName = "stationcode")]
		public Guid Stationcode { get; set; }

		[XmlAttribute(AttributeName = "restaurantcode")]
		public string Restaurantcode { get; set; }

		[XmlAttribute(AttributeName = "cashservername")]
		public string Cashservername { get; set; }

		/// <summary>
		/// As a DateTime, this value is written and expected in xs:dateTime form; other date text
		/// fails to parse.
		/// </summary>
		[XmlAttribute(AttributeName = "generateddatetime")]
		public DateTime Generateddatetime { get; set; }
	}

	[XmlRoot(ElementName = "CHECKCATEGS")]
	public class CheckCategs
	{
		[XmlElement(ElementName = "CATEG")]
		public System.Collections.Generic.List<Categ> Categ { get; set; }

		[XmlAttribute(AttributeName = "count")]
		public int Count { get; set; }
	}

	[XmlRoot(ElementName = "CHECKDATA")]
	public class CheckData
	{
		[XmlElement(ElementName = "CHECKLINES")]
		public CheckLines CheckLines { get; set; }

		[XmlElement(ElementName = "CHECKCATEGS")]
		public CheckCategs CheckCategs { get; set; }

		[XmlElement(ElementName = "CHECKDISCOUNTS")]
		public CheckDiscounts CheckDiscounts { get; set; }

		[XmlElement(ElementName = "CHECKPAYMENTS")]
		public CheckPayments CheckPayments { get; set; }

		[XmlAttribute(AttributeName = "checknum")]
		public int Checknum { get; set; }

		/// <summary>
		/// Tablename is an int, so a non-numeric table name in the XML fails to parse.
		/// </summary>
		[XmlAttribute(AttributeName = "tablename")]
		public int Tablename { get; set; }

		[XmlAttribute(AttributeName = "startservice")]
		public DateTime Startservice { get; set; }

		[XmlAttribute(AttributeName = "closedatetime")]
		public DateTime Closedatetime { get; set; }

		/// <summary>
		/// OrderGuid needs valid Guid text in the orderguid attribute.
		/// </summary>
		[XmlAttribute(AttributeName = "orderguid")]
		public Guid OrderGuid { get; set; }

		[XmlAttribute(AttributeName = "ordernum")]
		public int Ordernum { get; set; }

		[XmlAttribute(AttributeName = "guests")]
		public int Guests { get; set; }
	}

	[XmlRoot(ElementName = "CHECKDISCOUNTS")]
	public class CheckDiscounts
	{
		[XmlElement(ElementName = "DISCOUNT")]
		public System.Collections.Generic.List<Discount> Discount { get; set; }

		[XmlAttribute(AttributeName = "count")]
		public int Count { get; set; }
	}

	[XmlRoot(ElementName = "CHECKLINES")]
	public class CheckLines
	{
		[XmlElement(ElementName = "LINE")]
		public System.Collections.Generic.List<Line> Line { get; set; }

		[XmlAttribute(AttributeName = "count")]
		public int Count { get; set; }
	}

	[XmlRoot(ElementName = "CHECKPAYMENTS")]
	public class CheckPayments
	{
		[XmlElement(ElementName = "PAYMENT")]
		public System.Collections.Generic.List<Payment> Payment { get; set; }

		[XmlAttribute(AttributeName = "count")]
		public int Count { get; set; }
	}

	[XmlRoot(ElementName = "DISCOUNT")]
	public class Discount
	{
		[XmlAttribute(AttributeName = "id")]
		public Guid Id { get; set; }

		[XmlAttribute(AttributeName = "code")]
		public int Code { get; set; }

		[XmlAttribute(AttributeName = "name")]
		public string Name { get; set; }

		[XmlAttribute(AttributeName = "sum")]
		public int Sum { get; set; }

		/// <summary>
		/// Cardcode is a double, matching the CardCode type used in CardInfo and CardBonusInfo.
		/// </summary>
		[XmlAttribute(AttributeName = "cardcode")]
		public double Cardcode { get; set; }

		[XmlAttribute(AttributeName = "account")]
		public int Account { get; set; }
	}

	/// <summary>
	/// INPBUF is the element that TransactionCl nests under ROOT, next to the Transactions list.
	/// </summary>
	[XmlRoot(ElementName = "INPBUF")]
	public class InpBuf
	{
		[XmlElement(ElementName = "CHECK")]
		public Check Check { get; set; }
	}

	[XmlRoot(ElementName = "LINE")]
	public class Line
	{
		[XmlAttribute(AttributeName = "id")]
		public Guid Id { get; set; }

		/// <summary>
		/// The line code is a string here, unlike the integer codes of Categ and Discount.
		/// </summary>
		[XmlAttribute(AttributeName = "code")]
		public string Code { get; set; }

		[XmlAttribute(AttributeName = "type")]
		public string Type { get; set; }

		[XmlAttribute(AttributeName = "price")]
		public int Price { get; set; }

		[XmlAttribute(AttributeName = "servprint_id")]
		public Guid ServprintId { get; set; }

		[XmlAttribute(AttributeName = "servprint")]
		public string Servprint { get; set; }

		/// <summary>
		/// Quantity is a decimal, so fractional amounts are allowed, while price and sum stay
		/// integers.
		/// </summary>
		[XmlAttribute(AttributeName = "quantity")]
		public decimal Quantity { get; set; }

		[XmlAttribute(AttributeName = "sum")]
		public int Sum { get; set; }
	}
}
