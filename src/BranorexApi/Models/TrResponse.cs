/*
 * Maps a TRRESPONSE element holding one TRANSACTION child, which is read into Transaction.
 */
using System.Xml.Serialization;

namespace LormeDor.Front.Branorex.BranorexApi.Models
{
	[XmlRoot(ElementName = "TRRESPONSE")]
	public class TrResponse
	{
		[XmlElement(ElementName = "TRANSACTION")]
		public Transaction Transaction { get; set; }
	}
}
