/*
 * Builds server messages: a shutdown notice with its reason and an admin message with given text.
 */
namespace PokerGameServer
{
    public static class ServerMsgUtil
    {
        public static ServerMsg ShutDown(string reason)
        {
            return ServerMsg.ShutDown(reason);
        }

        public static ServerMsg AdminMsg(string text)
        {
            return new ServerMsg() { Type = ServerMsgType.AdminMsg, Text = text };
        }
    }
}
