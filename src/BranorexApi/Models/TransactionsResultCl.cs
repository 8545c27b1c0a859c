/*
 * Reads a Root reply that may hold a TransactionsEx result, a message text element and an OutBuf.
 * Any element that is absent leaves its property null.
 */
using System.Xml.Serialization;

namespace LormeDor.Front.Branorex.BranorexApi.Models
{
	[XmlRoot(ElementName = "Root")]
	public class TransactionsResultCl
	{
		[XmlElement(ElementName = "TransactionsEx")]
		public TransactionsResult TransactionsEx { get; set; }

		[XmlElement(ElementName = "message")]
		public string Message { get; set; }

		[XmlElement(ElementName = "OutBuf")]
		public OutBuf OutBuf { get; set; }
	}
}
