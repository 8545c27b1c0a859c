/*
 * Keeps one WebSocket connection to the configured URL and speaks JSON-RPC over it in both
 * directions. GetInstance creates the single client; its constructor starts a reconnect timer and
 * connects, and each open sends an "Authentication" request. Incoming text containing "method" is
 * handed to JsonRpcProcessor and the reply is sent back; any other text is treated as a reply and
 * its result is stored in CallBackDataList under its id. Send returns the request id, and
 * GetCallBackDataAsync polls that dictionary until the matching reply appears or about five
 * seconds pass.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using AustinHarris.JsonRpc;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Resto.Front.Api;
using WebSocketSharp;
using LormeDor.Front.Branorex.NotificationLogic.Dto_s;

// ReSharper disable InconsistentNaming

namespace LormeDor.Front.Branorex.NotificationLogic {
    public class WebSocketClient
    {
        /// <summary>
        /// Set only inside GetInstance, and read by ConnectionCheck to reach the socket.
        /// </summary>
        private static WebSocketClient Instance;
        private readonly WebSocket WebSocket;
        private static Timer _checkConnection;
        private readonly string _url = Settings.Default.WebSocketUrl;
        private static readonly object _locker = new object();
        /// <summary>
        /// Replies waiting to be collected, keyed by request id. The WebSocket message handler and
        /// the waiting callers share it, so every access takes a lock on it.
        /// </summary>
        private static readonly Dictionary<Guid, string> CallBackDataList = new Dictionary<Guid, string>();

        private WebSocketClient()
        {
            // The first check runs after 60 seconds, then every 30. ConnectionCheck reads
            // Instance, which is assigned only after this constructor returns.
            _checkConnection = new Timer(ConnectionCheck, null, TimeSpan.FromSeconds(60), TimeSpan.FromSeconds(30));

            WebSocket = new WebSocket(_url);

            StartWs();
            PluginContext.Log.Info("WebSocket instance constructed!"); 
        }
        
        /// <summary>
        /// метод создаёт единичный экземпляр вебсокета для подключения
        /// <see cref="GetInstance()"/>
        /// </summary>
        public static WebSocketClient GetInstance()
        {
            // The outer check skips the lock once the client exists. The inner check, under the
            // lock, stops two threads that both saw null from building two clients.
            if (Instance == null)
            {
                lock (_locker)
                {
                    if (Instance == null)
                    {
                        Instance = new WebSocketClient();
                    }
                }
            }

            return Instance;
        }

        private void StartWs()
        {
            try
            {
                
                // The server certificate is accepted only when .NET reports no SSL policy errors
                // for it.
                WebSocket.SslConfiguration.ServerCertificateValidationCallback =
                    delegate (Object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors) {
                        return sslPolicyErrors == SslPolicyErrors.None; 
                    };

                // The handlers are attached before Connect, so the first open already triggers
                // Authorize.
                WebSocket.OnOpen += (sender, args) =>  Authorize();

                WebSocket.OnMessage += (sender, e) => OnMessage(e);

                WebSocket.OnError += (sender, e) => PluginContext.Log.Error("WebSocket error " + e.Message);
                
                WebSocket.Connect();

                if (WebSocket.IsAlive)
                {
                    PluginContext.Log.Info("Connection successful!");
                }
                else
                {
                    PluginContext.Log.Error("Couldn't connect to socket " + _url + "!");
                }
            }
            catch (Exception e)
            {
                // Connection failures are only logged; the timer in the constructor keeps trying
                // to reconnect later.
                PluginContext.Log.Error("Got exception in StartWs", e);
            }
        }
        
        private void OnMessage(MessageEventArgs e)
        {
            var guid = Guid.NewGuid();
            // Requests are told apart from replies only by whether the raw text contains "method"
            // anywhere.
            if (e.Data.Contains("method")) //запрос на iiko
            {
                PluginContext.Log.Info("\n ************************************** \n " + "BRANOREX => IIKO : " + 
                                       "\n ************************************** \n " + e.Data + 
                                       "\n ************************************** \n ");
                // Blocks this event handler on .Result until the JSON-RPC call has produced its
                // reply text.
                var resultCallBack = JsonRpcProcessor.Process(e.Data, guid, null).Result;//результат вызова метода
                byte[] byteData = Encoding.UTF8.GetBytes(resultCallBack); //кодируем для вебсокета
                PluginContext.Log.Info("\n ************************************** \n " + "IIKO => BRANOREX : " + 
                                       "\n ************************************** \n " + resultCallBack +
                                       "\n ************************************** \n ");
                // The reply is dropped without an error if the socket is no longer open.
                if (WebSocket.ReadyState == WebSocketState.Open)
                {
                    WebSocket.Send(byteData); //отправляем
                }
            }
            else //callback от branorex на iiko
            {
                PluginContext.Log.Info("\n ************************************** \n " + "BRANOREX => IIKO : " + 
                                       "\n ************************************** \n " + e.Data +
                                       "\n ************************************** \n ");
                var res = JObject.Parse(e.Data);
                // A reply without "result" stores null; a JSON object result is stored as its JSON
                // text, which Authorize parses again.
                var result = res["result"]?.Value<object>();
                var callbackGuid = res["id"].Value<string>();

                // Only the first reply for an id is kept; later duplicates are ignored.
                lock (CallBackDataList)
                if (!CallBackDataList.ContainsKey(Guid.Parse(callbackGuid)))
                {
                    CallBackDataList.Add(Guid.Parse(callbackGuid), result?.ToString()); //сохраняем результат по ключу guid
                }
            }
        }
        
        private void ConnectionCheck(object obj)
        {
            try
            {
                // The timer callback reconnects the same WebSocket object, so the handlers from
                // StartWs stay attached and a reopen authorizes again.
                var socket = Instance.WebSocket;

                if (!socket.IsAlive)
                {
                    PluginContext.Log.Info("Connection status to websocket: '" + _url + "' => LOST:(");
                    PluginContext.Log.Info("Trying to reconnect...");
                    
                    socket.Connect();
                    if (socket.IsAlive)
                    {
                        PluginContext.Log.Info("Connection restored:)");
                    }
                }
                else
                {
                    PluginContext.Log.Info("Connection status to websocket: '" + _url + "' => OK");
                }
            }
            catch (Exception e)
            {
                PluginContext.Log.Error("Got exception in ConnectionCheck", e);
            }
        }

        private void Authorize()
        {
            var terminalGroup = PluginContext.Operations.GetHostTerminalsGroup();
            var terminal = PluginContext.Operations.GetHostTerminal();

            PluginContext.Log.Info($"Host Group: {terminalGroup.Name}({terminalGroup.Id})");
            PluginContext.Log.Info($"Host Terminal: {terminal.Name}({terminal.Id})");
            PluginContext.Log.Info("Try authorizing in web socket...");

            var requestGuid = Send("Authentication", new Dto_s.Authorization(terminalGroup.Id, new Terminal(terminal.Id, terminal.Name)));
            // Blocks until the reply arrives or the wait runs out. If Send failed, the id is
            // Guid.Empty, the wait simply times out and result is null.
            var result = GetCallBackDataAsync(requestGuid).Result;
            
            if (!string.IsNullOrEmpty(result))
            {
                var doc = JsonConvert.DeserializeObject<Response>(result);
                var res = doc.Result;
                // Success is logged only when "result" equals "OK", ignoring case; any other
                // outcome logs nothing.
                if(!string.IsNullOrEmpty(res) && res.Equals("OK", StringComparison.OrdinalIgnoreCase))
                    PluginContext.Log.Info("Authorized successful!");
            }
        }

        ///<summary>
        ///<param name="method">метод в API BRANOREX , например - NotifyCommodityItems</param>
        ///<param name="objToSend">модель с параметрами, которые должны быть посланы в запросе</param>
        /// </summary>
        private Guid Send<T>(string method, T objToSend)
        {
            try
            {
                var socket = WebSocket;
                // Returns Guid.Empty without sending when the socket is not alive, and also on any
                // exception, so no reply will ever match that id.
                if (!WebSocket.IsAlive)
                {
                    return Guid.Empty;
                }

                var rpcRequest = new RpcRequestConstructor<T>(method, objToSend);

                PluginContext.Log.Info("\n ************************************** \n " + $"IIKO => BRANOREX {method}, requestId: {rpcRequest.Id}" + 
                                       "\n ************************************** \n ");
                    
                socket.Send(rpcRequest.JsonRequest);

                return rpcRequest.Id;
            }
            catch (Exception e)
            {
                PluginContext.Log.Error("Got exception in Send:", e);
                return Guid.Empty;
            }
            
        }

        private async Task<string> GetCallBackDataAsync(Guid guid)
        {
            // Example: the checks run at about 1, 2, 3, 4 and 5 seconds. After the fifth check the
            // time test fails, so null is returned if nothing came.
            var startRequestTime = DateTime.Now; 
            string callBackData;
            do
            {
                await Task.Delay(TimeSpan.FromSeconds(1));
                lock (CallBackDataList)
                if (CallBackDataList.TryGetValue(guid, out callBackData))
                {
                    PluginContext.Log.Info($"Callback {guid} received");
                    // An entry is removed once read, so collected replies do not pile up in the
                    // dictionary.
                    CallBackDataList.Remove(guid);
                    break;
                }
            } while (string.IsNullOrEmpty(callBackData) && startRequestTime.AddSeconds(5) > DateTime.Now); //исключаем вечное ожидание в случае плохого ответа

            return callBackData;
        }
    }
}
