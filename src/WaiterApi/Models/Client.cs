/*
 * Guest returned after checkin: the client id, the card holder name, and the card balance as text
 * in Comment.
 */
using Newtonsoft.Json;
using System;

namespace LormeDor.Front.Branorex.WaiterApi.Models
{
    public class Client
    {
        [JsonProperty("Id")]
        public Guid Id { get; set; }

        [JsonProperty("Name")]
        public string Name { get; set; }

        [JsonProperty("Comment")]
        public string Comment { get; set; }

        
    }
}
