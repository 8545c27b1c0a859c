// Stand-in for AustinHarris.JsonRpc: a JSON-RPC 2.0 service registry and processor, written from the
// plug-in's calls (JsonRpcService, JsonRpcMethodAttribute, JsonRpcException, JsonRpcProcessor.Process).
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace AustinHarris.JsonRpc
{
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class JsonRpcMethodAttribute : Attribute
    {
        public JsonRpcMethodAttribute(string jsonMethodName = "") => JsonMethodName = jsonMethodName;

        public string JsonMethodName { get; }
    }

    public class JsonRpcException : Exception
    {
        public JsonRpcException(int code, string message, object data) : base(message)
        {
            Code = code;
            Data2 = data;
        }

        public int Code { get; }

        public object Data2 { get; }
    }

    /// <summary>Constructing a subclass registers its [JsonRpcMethod] methods, private ones too.</summary>
    public abstract class JsonRpcService
    {
        internal static readonly ConcurrentDictionary<string, (object target, MethodInfo method)> Handlers = new ConcurrentDictionary<string, (object, MethodInfo)>();

        protected JsonRpcService()
        {
            foreach (var method in GetType().GetMethods(BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
            {
                var attribute = method.GetCustomAttribute<JsonRpcMethodAttribute>();
                if (attribute != null)
                    Handlers[string.IsNullOrEmpty(attribute.JsonMethodName) ? method.Name : attribute.JsonMethodName] = (method.IsStatic ? null : this, method);
            }
        }
    }

    public static class JsonRpcProcessor
    {
        /// <summary>Runs one JSON-RPC 2.0 request and gives its response.</summary>
        public static Task<string> Process(string jsonRpc, Guid sessionId, object context)
        {
            JToken id = null;
            try
            {
                JObject request;
                try { request = JObject.Parse(jsonRpc); }
                catch (JsonException) { throw new JsonRpcException(-32700, "Parse error", null); }
                id = request["id"];
                var name = (string)request["method"];
                if (name == null || !JsonRpcService.Handlers.TryGetValue(name, out var handler))
                    throw new JsonRpcException(-32601, "Method not found", name);

                var parameters = handler.method.GetParameters();
                var given = request["params"];
                var args = new object[parameters.Length];
                for (var i = 0; i < parameters.Length; i++)
                {
                    var value = given is JArray array ? (i < array.Count ? array[i] : null) : given?[parameters[i].Name];
                    if (value == null && !parameters[i].HasDefaultValue)
                        throw new JsonRpcException(-32602, "Invalid params", parameters[i].Name);
                    args[i] = value == null ? parameters[i].DefaultValue : value.ToObject(parameters[i].ParameterType);
                }

                object result;
                try { result = handler.method.Invoke(handler.target, args); }
                catch (TargetInvocationException e) { throw e.InnerException; }
                return Task.FromResult(Respond(id, "result", result == null ? JValue.CreateNull() : JToken.FromObject(result)));
            }
            catch (JsonRpcException e)
            {
                return Task.FromResult(Respond(id, "error", Error(e.Code, e.Message, e.Data2)));
            }
            catch (Exception e)
            {
                return Task.FromResult(Respond(id, "error", Error(-32603, e.Message, null)));
            }
        }

        private static JObject Error(int code, string message, object data) =>
            new JObject { ["code"] = code, ["message"] = message, ["data"] = data == null ? JValue.CreateNull() : JToken.FromObject(data) };

        private static string Respond(JToken id, string key, JToken value) =>
            new JObject { ["jsonrpc"] = "2.0", [key] = value, ["id"] = id ?? JValue.CreateNull() }.ToString(Formatting.None);
    }
}
