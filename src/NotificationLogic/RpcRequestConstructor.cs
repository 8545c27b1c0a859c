/*
 * Builds the text of an outgoing JSON-RPC 2.0 request. The constructor fills a JsonRpcStruct with
 * the method, the params and this instance's Guid as the id, then serializes it at once into
 * JsonRequest. The caller keeps Id to match the reply that carries the same id.
 */
using System;
using Newtonsoft.Json;

namespace LormeDor.Front.Branorex.NotificationLogic {
    public class RpcRequestConstructor<T>
    {
        public string JsonRequest { get; set; }
        /// <summary>
        /// Generated once per instance, so each request gets its own id, and the serialized id is
        /// the same value.
        /// </summary>
        public Guid Id { get; } = Guid.NewGuid();

        public RpcRequestConstructor(string method, T @params)
        {
            var request = new JsonRpcStruct<T>()
            {
                Jsonrpc = "2.0",
                Method = method,
                Params = @params,
                Id = Id.ToString()
            };
            JsonRequest = JsonConvert.SerializeObject(request);
        }
    }
   
    /// <summary>
    /// Its properties are internal, so only their JsonProperty attributes make Newtonsoft.Json
    /// include them, under the lowercase JSON-RPC member names.
    /// </summary>
    internal class JsonRpcStruct<T> 
    {
        [JsonProperty(PropertyName = "jsonrpc")]
        internal string Jsonrpc { get; set; }

        [JsonProperty(PropertyName = "method")]
        internal string Method { get; set; }

        [JsonProperty(PropertyName = "params")]
        internal T Params { get; set; }

        [JsonProperty(PropertyName = "id")]
        internal string Id { get; set; }
    }
}
