/*
 * Lists repeated TransactionsEx elements directly under Transactions. Each element becomes one
 * item, kept in document order.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace LormeDor.Front.Branorex.BranorexApi.Models
{
	[XmlRoot(ElementName = "Transactions")]
	public class Transactions
	{
		[XmlElement(ElementName = "TransactionsEx")]
		public List<TransactionsEx> TransactionsEx { get; set; }

	}
}
