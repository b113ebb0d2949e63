// Stand-in for the Fleck WebSocket server over websocket-sharp (WebSocketSharp-netstandard).
using System;
using System.Security.Cryptography.X509Certificates;
using WebSocketSharp;
using WebSocketSharp.Server;

namespace Fleck
{
    public class WebSocketServer
    {
        readonly WebSocketSharp.Server.WebSocketServer _server;

        /// <summary>location is ws://address:port or wss://address:port; clients connect on "/".</summary>
        public WebSocketServer(string location)
        {
            _server = new WebSocketSharp.Server.WebSocketServer(location);
        }

        public X509Certificate2 Certificate { get; set; }

        /// <summary>config is called for each new connection, before it opens.</summary>
        public void Start(Action<IWebSocketConnection> config)
        {
            if (Certificate != null)
                _server.SslConfiguration.ServerCertificate = Certificate;
            _server.AddWebSocketService<WebSocketConnection.Behavior>("/", behavior => config(behavior.Connection));
            _server.Start();
        }
    }

    class WebSocketConnection : IWebSocketConnection, IWebSocketConnectionInfo
    {
        Behavior _behavior;

        public Action OnOpen { get; set; } = () => { };
        public Action OnClose { get; set; } = () => { };
        public Action<string> OnMessage { get; set; } = message => { };
        public bool IsAvailable => _behavior.State == WebSocketState.Open;
        public IWebSocketConnectionInfo ConnectionInfo => this;
        public string ClientIpAddress => _behavior.Context.UserEndPoint.Address.ToString();
        public void Send(string message) => _behavior.SendText(message);
        public void Close() => _behavior.Context.WebSocket.CloseAsync();

        internal class Behavior : WebSocketBehavior
        {
            internal readonly WebSocketConnection Connection = new WebSocketConnection();

            public Behavior()
            {
                Connection._behavior = this;
            }

            protected override void OnOpen() => Connection.OnOpen();
            protected override void OnClose(CloseEventArgs e) => Connection.OnClose();

            protected override void OnMessage(MessageEventArgs e)
            {
                // Binary messages are dropped here, while Fleck passes them to an OnBinary
                // handler, which this stub does not offer.
                if (e.IsText)
                    Connection.OnMessage(e.Data);
            }

            // Fleck ignores a send on a closed connection; websocket-sharp throws.
            internal void SendText(string message)
            {
                try { Send(message); }
                catch (InvalidOperationException) { }
            }
        }
    }
}
