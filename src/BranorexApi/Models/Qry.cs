/*
 * Carries the card and restaurant of a card query as string attributes of the QRY element inside
 * GetCardInfo's ROOT.
 */
using System.Xml.Serialization;

namespace LormeDor.Front.Branorex.BranorexApi.Models
{
	[XmlRoot(ElementName = "QRY")]
	public class Qry
	{
		[XmlAttribute(AttributeName = "Card")]
		public string Card { get; set; }

		[XmlAttribute(AttributeName = "Restaurant")]
		public string Restaurant { get; set; }
	}
}
