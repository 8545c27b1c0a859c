/*
 * Builds a ROOT element that can carry a Transactions list and an INPBUF with a check.
 * XmlSerializer leaves out either one when its property is null.
 */
using System.Xml.Serialization;

namespace LormeDor.Front.Branorex.BranorexApi.Models
{
	[XmlRoot(ElementName = "ROOT")]
	public class TransactionCl
	{
		[XmlElement(ElementName = "Transactions")]
		public Transactions Transactions { get; set; }

		[XmlElement(ElementName = "INPBUF")]
		public InpBuf InpBuf { get; set; }
	}
}
