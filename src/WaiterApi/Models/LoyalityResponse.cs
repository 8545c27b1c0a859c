/*
 * Loyalty reply; the controller puts zero or one wallet in UserWallets and never sets ProductSKUs,
 * which is dropped from the JSON when null.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace LormeDor.Front.Branorex.WaiterApi.Models
{
    public class LoyalityResponse
    {
        [JsonProperty("ProductSKUs", NullValueHandling = NullValueHandling.Ignore)]
        public IList<string> ProductSKUs { get; set; }

        [JsonProperty("UserWallets")]
        public IList<UserWallet> UserWallets { get; set; }
    }
}
