/*
 * Plain data record of one connected member: id, name, last action and login times, IP, unique
 * key, hand count, client version and gain, with no behavior.
 */
using System;

namespace PokerGameServer
{
    /// <summary>One connected member in the admin WhosOn reply.</summary>
    public class WhoOnInfo
    {
        public int IdPlayer { get; set; }
        public string PlayerName { get; set; }
        public DateTime LastAction { get; set; }
        public DateTime LastLogin { get; set; }
        public string IP { get; set; }
        public string UniqueKey { get; set; }
        public int NbHands { get; set; }
        public string Version { get; set; }
        public long Gain { get; set; }
    }
}
