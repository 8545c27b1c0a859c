/*
 * JSON body sent with checkin calls; the controller passes Value to the card lookup.
 */
using Newtonsoft.Json;

namespace LormeDor.Front.Branorex.WaiterApi.Models
{
    public class CheckInRequest
    {
        [JsonProperty("Value")]
        public string Value { get; set; }
        [JsonProperty("WaiterPin")]
        public string WaiterPin { get; set; }
    }
}
