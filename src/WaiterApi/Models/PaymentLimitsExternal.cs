/*
 * JSON shape holding a client id as text and a list of payment items, each a payment type with a
 * sum.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace LormeDor.Front.Branorex.WaiterApi.Models
{
    public class PaymentLimitsExternal
    {
        [JsonProperty("ClientId")]
        public string ClientId { get; set; }

        [JsonProperty("PaymentItems")]
        public IList<PaymentItem> PaymentItems { get; set; }

    }
}
