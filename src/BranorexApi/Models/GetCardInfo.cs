/*
 * Builds the ROOT element of a card request that wraps one QRY element.
 */
using System.Xml.Serialization;

namespace LormeDor.Front.Branorex.BranorexApi.Models
{
	[XmlRoot(ElementName = "ROOT")]
	public class GetCardInfo
	{
		[XmlElement(ElementName = "QRY")]
		public Qry Qry { get; set; }
	}
}
