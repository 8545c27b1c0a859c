/*
 * Reads the holder, the slip text and the integer value of a TRANSACTION element; a value with a
 * fractional part fails to parse as an int.
 */
using System.Xml.Serialization;

namespace LormeDor.Front.Branorex.BranorexApi.Models
{
	[XmlRoot(ElementName = "TRANSACTION")]
	public class Transaction
	{
		[XmlAttribute(AttributeName = "holder")]
		public string Holder { get; set; }

		[XmlAttribute(AttributeName = "slip")]
		public string Slip { get; set; }

		[XmlAttribute(AttributeName = "value")]
		public int Value { get; set; }
	}
}
