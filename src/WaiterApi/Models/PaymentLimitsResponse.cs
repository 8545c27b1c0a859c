/*
 * paymentLimits reply; the controller sets only BonusSum, so DepositSum serializes as 0.
 */
using Newtonsoft.Json;

namespace LormeDor.Front.Branorex.WaiterApi.Models
{
    public class PaymentLimitsResponse
    {
        [JsonProperty("BonusSum")]
        public decimal BonusSum { get; set; }

        [JsonProperty("DepositSum")]
        public decimal DepositSum { get; set; }

    }
}
