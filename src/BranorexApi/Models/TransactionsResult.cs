/*
 * Reads only the Result attribute of a TransactionsEx element. It shares the element name with
 * TransactionsEx but none of its other fields.
 */
using System.Xml.Serialization;

namespace LormeDor.Front.Branorex.BranorexApi.Models
{
	[XmlRoot(ElementName = "TransactionsEx")]
	public class TransactionsResult
	{
		[XmlAttribute(AttributeName = "Result")]
		public int Result { get; set; }
	}
}
