/*
 * Wraps the single GetCardInfoEx element under Root, so XmlSerializer reads the card details into
 * CardInfo.
 */
using System.Xml.Serialization;

namespace LormeDor.Front.Branorex.BranorexApi.Models
{
	[XmlRoot(ElementName = "Root")]
	public class GetCardInfoExRoot
	{
		[XmlElement(ElementName = "GetCardInfoEx")]
		public CardInfo GetCardInfoEx { get; set; }
	}
}
