using System;
using System.Collections.Generic;
using System.Linq;

namespace PokerGameServer.UnitTests
{
    /// <summary>
    /// Reads what test mode archives for a member (MemberConnection._TestMsgArchive, a plain list)
    /// while table and tournament threads add to it.
    /// </summary>
    public static class TestArchive
    {
        /// <summary>The server messages archived so far. A copy cut short by an add is taken again.</summary>
        public static List<ServerMsg> ServerMessages(MemberConnection member)
        {
            while (true)
            {
                try
                {
                    return member._TestMsgArchive.ToArray().OfType<ServerMsg>().ToList();
                }
                catch (ArgumentException)
                {
                }
            }
        }
    }
}
