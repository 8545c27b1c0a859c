/*
 * Payment type as JSON: a Guid id, an integer Kind and a display name.
 */
using System;
using Newtonsoft.Json;

namespace LormeDor.Front.Branorex.WaiterApi.Models
{
    public class PaymentType
    {
        [JsonProperty("Id")]
        public Guid Id { get; set; }

        [JsonProperty("Kind")]
        public int Kind { get; set; }

        [JsonProperty("Name")]
        public string Name { get; set; }
    }
}
