/*
 * Message kinds that Json.NET writes as their names rather than numbers, with the request kinds
 * numbered 1 and 2 and the others above 1000.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

// ReSharper disable CheckNamespace

namespace PokerGameServer
{
	[JsonConverter(typeof(StringEnumConverter))]
	public enum MessageType
	{
		RequestIdentification = 1,

		RequestAuthentication = 2,

		Indentification = 1001,

		Login = 1002
	}
}
