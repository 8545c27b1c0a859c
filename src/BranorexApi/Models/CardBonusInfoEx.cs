/*
 * Wraps the single CardBonusInfoEx child element of a Root element, so XmlSerializer can read the
 * bonus reply into CardBonusInfo.
 */
using System.Xml.Serialization;

namespace LormeDor.Front.Branorex.BranorexApi.Models
{
	[XmlRoot("Root")]
	public class CardBonusInfoEx
	{
		[XmlElement("CardBonusInfoEx")]
		public CardBonusInfo CardBonusInfo { get; set; }
	}
}
