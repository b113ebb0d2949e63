using System;
using System.Collections.Generic;
using System.Linq;

namespace PokerGameServer
{
    /// <summary>
    /// One pot of a hand: index 0 is the main pot, the next ones the side pots. TotalAmount is
    /// what is left after rake.
    /// </summary>
    public class Pot
    {
        private readonly List<Player> _players = new List<Player>();
        private readonly Dictionary<Player, long> _parts = new Dictionary<Player, long>();

        public Pot(int index)
        {
            Index = index;
        }

        public int Index { get; }

        /// <summary>Everyone who put chips in, folded players included.</summary>
        public IEnumerable<Player> Players => _players;

        public long TotalAmount { get; private set; }

        /// <summary>Set once paid, so run it twice never pays a pot twice.</summary>
        public bool IsProcessed { get; set; }

        /// <summary>
        /// Moves up to maxPerPlayer of each player's bid into the pot. With takeRake, each player
        /// pays the schedule's rate on what he moved (rounded down), and the rate is lowered so
        /// that the hand's rake never passes the cap. The schedule is chosen by the number of
        /// players in the hand (those passed). Returns the rate applied.
        /// </summary>
        public double MoveToPot(IEnumerable<Player> players, bool takeRake, long maxPerPlayer, long blind)
        {
            List<Player> all = players.ToList();
            double rate = 0;
            long cap = 0;
            if (takeRake) rate = Settings.Rakes.GetRakePercentage(blind, all.Count, out cap);

            long total = all.Sum(p => Math.Max(0, Math.Min(p.MoneyBid, maxPerPlayer)));
            long room = 0;
            bool capped = false;
            if (rate > 0 && total > 0)
            {
                room = Math.Max(0, cap - all.Sum(p => p.RakePaidThisHand));
                if ((decimal)total * (decimal)rate > room)
                {
                    capped = true;
                    rate = (double)room / total;
                }
            }

            foreach (Player p in all)
            {
                long x = Math.Min(p.MoneyBid, maxPerPlayer);
                if (x <= 0) continue;
                long rake = 0;
                if (capped) rake = (long)((decimal)x * room / total);
                else if (rate > 0) rake = (long)Math.Floor((decimal)x * (decimal)rate);
                p.MoneyBid -= x;
                p.MoneyBidTotal += x;
                p.RakePaidThisHand += rake;
                TotalAmount += x - rake;
                if (!_players.Contains(p)) _players.Add(p);
                _parts[p] = (_parts.TryGetValue(p, out long part) ? part : 0) + x - rake;
            }
            return rate;
        }

        /// <summary>
        /// Run it twice: each player's part of the pot is halved; this pot keeps the lower half
        /// and a new pot with the next index and the same players gets the rest, so an odd part
        /// gives its extra unit to the new pot.
        /// </summary>
        public Pot SplitIn2()
        {
            var pot = new Pot(Index + 1);
            pot._players.AddRange(_players);
            foreach (Player p in _players)
            {
                pot._parts[p] = _parts[p] - _parts[p] / 2;
                _parts[p] /= 2;
                pot.TotalAmount += pot._parts[p];
            }
            TotalAmount -= pot.TotalAmount;
            return pot;
        }
    }
}
