/*
 * Deserialization target for a reply whose "result" field is a string.
 */
using Newtonsoft.Json;

namespace LormeDor.Front.Branorex.NotificationLogic.Dto_s {
    public class Response
    {
        [JsonProperty(PropertyName = "result")]
        public string Result { get; set; }
    }
}
