/*
 * Body returned by checkout only when it fails, carrying the error message.
 */
using Newtonsoft.Json;

namespace LormeDor.Front.Branorex.WaiterApi.Models
{
    public class CheckOut
    {
        [JsonProperty("WaiterMessage")]
        public string WaiterMessage { get; set; }
    }
}
