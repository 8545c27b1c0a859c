/*
 * Pairs a payment type with a sum, as one element of PaymentLimitsExternal.PaymentItems.
 */
using Newtonsoft.Json;

namespace LormeDor.Front.Branorex.WaiterApi.Models
{
    public class PaymentItem
    {
        [JsonProperty("PaymentType")]
        public PaymentType PaymentType { get; set; }

        [JsonProperty("Sum")]
        public double Sum { get; set; }

    }
}
