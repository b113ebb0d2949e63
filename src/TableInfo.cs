using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace PokerGameServer
{
    [DataContract]
    [Serializable]
    public class TableInfo
    {
        [DataMember(EmitDefaultValue = false, Order = 1)]
        public long HandNumber { get; set; }

        [DataMember(EmitDefaultValue = false, Order = 2)]
        public int Id { get; set; }

        [DataMember(EmitDefaultValue = false, Order = 3)]
        public int IdTournament{get;set;}
        
        [DataMember(EmitDefaultValue = false, Order = 4)]
        public List<Player> Players { get; set; } // array with 10 items null for missings player       
        
        [DataMember(EmitDefaultValue = false, Order = 5)]
        public int CurrentPlayerTurn { get; set; }
        
        [DataMember(EmitDefaultValue = false, Order = 6)]
        public List<Card> PublicCards { get; set; }
        
        [DataMember(EmitDefaultValue = false, Order = 7)]
        public List<long> Pots { get; set; } // list of pot values
        
        [DataMember(EmitDefaultValue = false, Order = 8)]
        public GameStatus Status { get; set; }
        
        [DataMember(EmitDefaultValue = false, Order = 9)]
        public long MinimunBid { get; set; }

        [DataMember(EmitDefaultValue = false, Order = 10)]
        public long MinimunRaise { get; set; }
        
        [DataMember(EmitDefaultValue = false, Order = 12)]
        public long MaximumBid { get; set; }

        [DataMember(EmitDefaultValue = false, Order = 16)]
        public long PotBet { get; set; }

        [DataMember(EmitDefaultValue = false, Order = 17)]
        public long HighestBet { get; set; }
        
        
        [DataMember(EmitDefaultValue = false, Order = 11)]
        public List<int> IdPlayersWaiting { get; set; }

        /// <summary>
        /// The end of the pause, and 0 when there is none.
        /// </summary>
        [DataMember(EmitDefaultValue = false, Order = 13)]
        public long PauseUntil { get; set; }

        [DataMember(EmitDefaultValue = false, Order = 14)]
        public List<Card> CommunityCardsR2T1;

        [DataMember(EmitDefaultValue = false, Order = 15)]
        public List<Card> CommunityCardsR2T2;

        public override string ToString()
        {
            return String.Format("TableInfo #{0} hand #{1}", Id, HandNumber);
        }

        /// <summary>
        /// Rebuilds Players as ten slots and places each player at the index given by Rank. Empty
        /// slots and players with Id 0 are dropped. A rank outside 0–9 throws, and two players with the same rank
        /// leave only the later one. Null Pots and PublicCards become empty lists, so readers need
        /// not check for null.
        /// </summary>
        public void FixMe()
        {
            var p = Players;
            Players = new List<Player>(10);
            while (Players.Count<10)
                Players.Add(null);
            if (p != null)
                foreach (var pa in p)
                    if (pa != null && pa.Id != 0)
                        Players[pa.Rank] = pa;
            if (Pots == null)
                Pots = new List<long>();
            if (PublicCards == null)
                PublicCards = new List<Card>();
        }
    }
}
