/*
 * Exposes SendMessage to the remote side as a JSON-RPC method through its attribute. The text is
 * shown on the front as a notification for four hours, and the method returns "OK". Any other
 * failure is logged and turned into a JsonRpcException with code -27000.
 */
using System;
using AustinHarris.JsonRpc;
using Resto.Front.Api;

namespace LormeDor.Front.Branorex.NotificationLogic {
    public class RpcMethods : JsonRpcService
    {
        [JsonRpcMethod("SendMessage")]
        private string SendMessage(string text)
        {
            try
            {
                PluginContext.Operations.AddNotificationMessage(text, "BRANOREX message", TimeSpan.FromHours(4));
                return "OK";
            }
            catch (JsonRpcException e)
            {
                PluginContext.Log.Error("Got JsonRpcException in SendMessage", e);
                // A JsonRpcException is rethrown unchanged so that the next catch does not wrap it
                // a second time.
                throw;
            }
            catch (Exception e)
            {
                PluginContext.Log.Error("Got Exception in SendMessage", e);
                throw new JsonRpcException(-27000, "Got JsonRpcException in SendMessage " + e.Message, null);
            }
        }
    }
}
