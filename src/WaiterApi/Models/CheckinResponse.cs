/*
 * Checkin reply: Client is set on success, and WaiterMessage on failure, omitted from the JSON
 * when null.
 */
using Newtonsoft.Json;

namespace LormeDor.Front.Branorex.WaiterApi.Models
{
    public class CheckinResponse
    {
        [JsonProperty("WaiterMessage", NullValueHandling = NullValueHandling.Ignore)]
        public string WaiterMessage { get; set; }

        [JsonProperty("Client")]
        public Client Client { get; set; }
    }
}
