/*
 * Maps an OutBuf element holding an OutKind number and one TRRESPONSE, which in turn carries the
 * TRANSACTION details.
 */
using System.Xml.Serialization;

namespace LormeDor.Front.Branorex.BranorexApi.Models
{
	[XmlRoot(ElementName = "OutBuf")]
	public class OutBuf
	{
		[XmlElement(ElementName = "TRRESPONSE")]
		public TrResponse TrResponse { get; set; }

		[XmlAttribute(AttributeName = "OutKind")]
		public int OutKind { get; set; }
	}
}
