/*
 * Describes one CATEG element of a check's category list: a Guid id, a numeric code, a name and an
 * integer sum, all held in attributes.
 */
using System;
using System.Xml.Serialization;

namespace LormeDor.Front.Branorex.BranorexApi.Models
{
	[XmlRoot(ElementName = "CATEG")]
	public class Categ
	{
		/// <summary>
		/// The id attribute must hold valid Guid text, or deserialisation fails.
		/// </summary>
		[XmlAttribute(AttributeName = "id")]
		public Guid Id { get; set; }

		[XmlAttribute(AttributeName = "code")]
		public int Code { get; set; }

		[XmlAttribute(AttributeName = "name")]
		public string Name { get; set; }

		[XmlAttribute(AttributeName = "sum")]
		public int Sum { get; set; }
	}
}
