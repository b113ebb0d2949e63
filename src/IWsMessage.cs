/*
 * A contract for messages that expose a MessageType that can be read and set.
 */
namespace PokerGameServer
{
	interface IWsMessage
	{
		MessageType MessageType { get; set; }
	}
}
