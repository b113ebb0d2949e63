// Stand-in for the Fleck WebSocket server over websocket-sharp: the connection seen by the callers.
using System;

namespace Fleck
{
    public interface IWebSocketConnection
    {
        Action OnOpen { get; set; }
        Action OnClose { get; set; }
        Action<string> OnMessage { get; set; }
        bool IsAvailable { get; }
        IWebSocketConnectionInfo ConnectionInfo { get; }
        void Send(string message);
        void Close();
    }

    public interface IWebSocketConnectionInfo
    {
        string ClientIpAddress { get; }
    }
}
