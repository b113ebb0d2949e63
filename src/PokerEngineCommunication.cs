/*
 * Sends typed JSON commands to the game engine over one shared WebSocket admin connection, either
 * fire-and-forget or as a blocking request that waits for its matching reply. Each outgoing
 * message carries the command type and, unless the caller supplies a Username, the admin
 * credentials from app settings. Synchronous calls are tagged with a GUID request id and parked in
 * _rpcPending. The MessageReceived handler looks that id up in each reply, stores the parsed JSON
 * and signals the waiting thread. The socket is created lazily and recreated when found closed.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using WebSocket4Net;
using ErrorEventArgs = SuperSocket.ClientEngine.ErrorEventArgs;
using System.Configuration;
using System.Threading;
using System.Collections.Concurrent;
using System.Diagnostics;

namespace PokerGameServer
{
    public class PokerEngineCommunication
    {
        /// <summary>
        /// Milliseconds a synchronous call waits for its reply before giving up and returning null.
        /// </summary>
        public const int TimeoutRPC = 10000;

        public const string ReqIdTag = "ReqId";
        public const string DataTag = "Data";

        private class RpcResult
        {
            public JObject Result { get; set; }
            public string Error { get; set; }
            /// <summary>
            /// The reply handler's Set releases the one thread blocked on this request in
            /// _SendQuery.
            /// </summary>
            public readonly EventWaitHandle Waiter = new AutoResetEvent(false);
        }
 

        private static PokerEngineCommunication _current;

        public static PokerEngineCommunication Current
        {
            get
            {
                if (_current == null)
                    _current = new PokerEngineCommunication();
                return _current;
            }
        }

        private WebSocket4Net.WebSocket _ws;
        /// <summary>
        /// Returns -1 before any socket exists, otherwise the numeric WebSocketState.
        /// </summary>
        public int WsState { get { return _ws == null?-1: (int)_ws.State; } }
        private readonly ConcurrentDictionary<string, RpcResult> _rpcPending = new ConcurrentDictionary<string, RpcResult>();
        private readonly object _wsLock = new object();

        public string LastError;

        public PokerEngineCommunication()
        {
        }

        public JObject Send(WebSocketMessagesType type, Dictionary<string,object> parameters = null, bool sync = false)
        {
            return _SendQuery(type, parameters, sync);
        }

        public JObject Send(WebSocketMessagesType type, string parameterName, object parameterValue, bool sync = false)
        {
            var parameters = new Dictionary<string,object>();
            parameters.Add(parameterName, parameterValue);
            return _SendQuery(type, parameters, sync);
        }

        private JObject _SendQuery(WebSocketMessagesType type, Dictionary<string, object> parameters, bool sync)
        {
            if (parameters == null)
                parameters = new Dictionary<string, object>();
            // The server takes a command from a member of its admins setting only.
            if (!parameters.ContainsKey("Username"))
            {
                parameters.Add("Username", ConfigurationManager.AppSettings["GameWebSocketUsername"]);
                parameters.Add("Password", ConfigurationManager.AppSettings["GameWebSocketPassword"]);
            }

            // The caller's dictionary is changed in place; if it already holds type or ReqId, Add
            // throws.
            parameters.Add("type", type.ToString());
            RpcResult rpcResult = null;
            string reqId = null;
            if (sync)
            {
                reqId = Guid.NewGuid().ToString();
                parameters.Add(ReqIdTag, reqId);
                rpcResult = new RpcResult();
                // Registered before sending so a fast reply can still find its waiter; removed
                // once the reply came or the wait ended.
                _rpcPending.TryAdd(reqId, rpcResult);
            }

            lock (_wsLock)
            {
                // Held under the lock so concurrent senders create at most one socket; a socket in
                // any state other than Closed is reused as is.
                if (_ws == null || _ws.State == WebSocketState.Closed)
                {
                    var url = ConfigurationManager.AppSettings["GameWebSocket"] + ":" + Settings.PortWebSocketAdmin;
                    _ws = new WebSocket4Net.WebSocket(url);
                    _ws.MessageReceived += _ws_MessageReceived;
                    _ws.Error += _ws_Error;
                    _ws.Open();
                }
            }

            var sw = new Stopwatch();
            sw.Start();
            // Spins for up to 3000 ms while the socket connects; if it is still not Open, the
            // request is unregistered and null returned without sending.
            while (_ws.State != WebSocketState.Open && sw.ElapsedMilliseconds < 3000)
            {
            }
            if (_ws.State == WebSocketState.Open)
            {
                _ws.Send(JsonConvert.SerializeObject(parameters));
            }
            else
            {
                if (sync)
                    _rpcPending.TryRemove(reqId, out rpcResult);
                return null;
            }
            // Async calls skip the wait and always return null; a sync call that times out also
            // returns null, and a late reply then finds no entry.
            bool replied = sync && rpcResult.Waiter.WaitOne(TimeoutRPC);
            if (sync)
                _rpcPending.TryRemove(reqId, out rpcResult);
            if (replied)
            {
                if (rpcResult.Error != null)
                    throw new Exception(string.Format("RPC Error for {0}. {1}. Websocket State {2}", type, rpcResult.Error, _ws.State));
                return rpcResult.Result;
            }
            return null;
        }

        private void _ws_Error(object sender, ErrorEventArgs e)
        {
            // Only the last error message is kept; the socket and any pending requests are left as
            // they are.
            if (e.Exception != null)
                LastError = e.Exception.Message;
        }

        void _ws_MessageReceived(object sender, MessageReceivedEventArgs e)
        {
            var result = JObject.Parse(e.Message);
            // The id key is matched case-insensitively; messages without it are ignored, and a
            // reply whose request already timed out is only logged.
            if (result.TryGetValue(ReqIdTag, StringComparison.CurrentCultureIgnoreCase, out JToken reqId))
            {
                if (_rpcPending.TryGetValue(reqId.Value<string>(), out RpcResult request))
                {
                    request.Result = result;
                    request.Waiter.Set();
                }
                else
                    ExceptionLog.Log(string.Format("Got a RPC reply  but can't find the request {0}", e.Message), new Exception(), false);
            }
        }
    }
}
