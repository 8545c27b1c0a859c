/*
 * Describes one PAYMENT element of a check. Id is plain text here, unlike the Guid ids of lines,
 * categories and discounts, and Sum is a decimal rather than an int.
 */
using System.Xml.Serialization;

namespace LormeDor.Front.Branorex.BranorexApi.Models
{
	[XmlRoot(ElementName = "PAYMENT")]
	public class Payment
	{
		[XmlAttribute(AttributeName = "id")]
		public string Id { get; set; }

		[XmlAttribute(AttributeName = "code")]
		public int Code { get; set; }

		[XmlAttribute(AttributeName = "name")]
		public string Name { get; set; }

		[XmlAttribute(AttributeName = "sum")]
		public decimal Sum { get; set; }
	}
}
