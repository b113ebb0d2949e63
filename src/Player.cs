namespace PokerGameServer
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Runtime.Serialization;
    using System.Text;

    /// <summary>
    /// Wire record for a seated player; only members with DataMember are sent, and
    /// EmitDefaultValue=false leaves out zero, null and false values.
    /// </summary>
    [DataContract]
    [Serializable]
    public class Player
    {
        #region Constant

        // Number of player needed to start a Pro-Heads Up50 game.
        public const int ProPlayer = 1;
        #endregion

        private long _Money;

        public bool HasRevealCard { get; set; }

        #region DataMember
        // ------------------------------------  Server and Client Members  ---------------------

        [DataMember(Order = 1, EmitDefaultValue = false)]
        // Identifier of the player.
        public int Id { get; set; }

        [DataMember(Order = 2, EmitDefaultValue = false)]
        // Nickname of the player seen by the rest of the world.
        public string Name { get; set; }

        [DataMember(Order = 13, EmitDefaultValue = false)]
        // Country of the player seen by the rest of the world.
        public string Country { get; set; }

        [DataMember(Order = 14, EmitDefaultValue = false)]
        // City of the player seen by the rest of the world.
        public string City { get; set; }

        [DataMember(Order = 3, EmitDefaultValue = false)]
        // Link to the avatar image to be displayed.
        public string Avatar { get; set; }

        [DataMember(Order = 4, EmitDefaultValue = false)]
        // Hand containing the cards of the player.
        public List<Card> Cards { get; set; }

        public int CardsFromTable { get; set; }

        /// <summary>
        /// Zero when no cards have been dealt, so callers need not check for null.
        /// </summary>
        public int NbCards => this.Cards?.Count ?? 0;
        [DataMember(Order = 5, EmitDefaultValue = false)]
        // Money of the player at the table
        public long Money
        {
            get
            {
                return this._Money;
            }

            set
            {
                this._Money = value;
            }
        }

        [DataMember(Order = 6, EmitDefaultValue = false)]
        // Value used by a computer player to evaluate its type of play. The higher is better.
        // A monkey will have a small value near 0 and a tweener will have a highest. We chose a byte
        // here because we think we will never have more than 255 levels of playing.
        public byte Rank { get; set; }

        [DataMember(Order = 7, EmitDefaultValue = false)]
        // Current status of the player. His user has join the poker table, but has not enough money.
        // He can also be standing, left the game, or sitting out. These are only exemples of status.
        public PlayerStatus Status { get; set; }

        /// <summary>
        /// Indicates whether the player has folded in the current hand
        /// </summary>
        [DataMember(Order = 8, EmitDefaultValue = false)]
        public bool HasFold { get; set; }

        [DataMember(Order = 9, EmitDefaultValue = false)]
        /// <summary>
        /// Indicates how much player has bid in the current round
        /// </summary>
        public long MoneyBid { get; set; }

        [DataMember(Order = 10, EmitDefaultValue = false)]
        /// <summary>
        /// Is player dealer this turn
        /// </summary>
        public bool IsDealer { get; set; }

        /// <summary>
        /// A player with no chips left who has not folded is treated as all-in, including one who
        /// never had chips.
        /// </summary>
        public bool IsAllIn => !this.HasFold && this.Money == 0;

        /// <summary>
        /// Players set to leave or sit out after the current hand still count as playing in it.
        /// </summary>
        public bool IsPlaying => this.Status == PlayerStatus.Ready
                                 || this.Status == PlayerStatus.LeftNextHand
                                 || this.Status == PlayerStatus.SitoutNextHand;

        /// <summary>
        /// Gets the money bid since start of hand
        /// ? Money from previous round if applicable (collected money)
        /// </summary>
        /// <value>
        /// Money bid in Tourney game and previous paid money has been accumulated
        /// </value>
        [DataMember(Order = 11, EmitDefaultValue = false)]
        public long MoneyBidTotal { get; set; }

        /// <summary>
        /// Gets or sets the ending position in MTT
        /// </summary>
        [DataMember(Order = 12, EmitDefaultValue = false)]
        public int EndingPosition { get; set; }

        /// <summary>
        /// Payment for rebuy. Set to zero to guaranty unique time if promotions activated
        /// </summary>
        [DataMember(Order = 20, EmitDefaultValue = false)]
        public int EntryWithTokenId { get; set; }

        [DataMember(Order = 21, EmitDefaultValue = false)]
        /// <summary>
        /// Reentry of this users
        /// </summary>
        public int NbRebuy { get; set; }

        [DataMember(Order = 22, EmitDefaultValue = false)]
        public int NbAddOn { get; set; }

        [DataMember(Order = 23, EmitDefaultValue = false)]
        /// <summary>
        /// Date out of tournament
        /// </summary>
        public DateTime DateOut { get; set; }


        [DataMember(Order = 30, EmitDefaultValue = false)]
        public int TimeBank { get; set; }

        [DataMember(Order = 31)]
        /// <summary>
        /// Allow run it two on All In
        /// </summary>
        public bool RunItTwice { get; set; }

        [DataMember(Order = 32)]
        /// <summary>
        /// Bit mask indicating if user banned from chat
        /// </summary>
        public int Mark { get; set; }
        #endregion

        #region Properties

        /// <summary>
        /// _Money from winning hand after split between Main and side pot
        /// </summary>
        public long EndingPrize { get; set; }

        /// <summary>
        /// In Cash game, the current table may load more money automatically from the players account
        /// </summary>
        public long ReloadBy { get; set; }

        public bool PlayLastRound { get; set; }

        public bool HasBidThisRound { get; set; }

        public bool SitOutNextBb { get; set; }

        public bool AgreeToPayBBToPlayNow { get; set; }

        public string ComputerName { get; set; }

        public System.Net.IPAddress IP { get; set; }

        public int IdTable { get; set; }

        public int HandsSkipped { get; set; }

        public int HandsPlayeds { get; set; }

        /// <summary>
        /// Allow auto reload by computer and set by user
        /// </summary>
        public bool AutoReload { get; set; }


        public long RakePaidThisHand { get; set; }

        // Index on the table
        public int Index { get; set; }

        public int MttMoveCollapse { get; set; }

        public bool HasMoveBalance { get; set; }

        public long MoneyWon { get; set; }

        public DateTime LastAction { get; set; }

        public bool HasTimeout { get; set; }

        public TimeSpan IdleTime
        {
            get
            {
                if (this.LastAction == DateTime.MinValue)
                {
                    return TimeSpan.Zero;
                }

                // LastAction must be set in UTC, since it is compared with UtcNow; the default
                // value means no action yet and gives zero idle time.
                return DateTime.UtcNow.Subtract(this.LastAction);
            }
        }

        /// <summary>
        /// Number paid entry
        /// </summary>
        public int NbEntryCostPaid(TournamentSummary summary, bool includeToken)
        {
            int nb = 0;

            // The first entry costs something only in paid tournaments, and token entries count
            // only when includeToken is set.
            if (!summary.Freeroll
                && !summary.InitialBuyFree
                && (this.EntryWithTokenId == 0 || (includeToken && this.EntryWithTokenId != 0)))
            {
                nb++;
            }

            // Every add-on and rebuy counts as a separate paid entry.
            nb += this.NbAddOn;
            nb += this.NbRebuy;
            return nb;
        }
        #endregion

        #region ToString

        public override string ToString()
        {
            var retValue = new StringBuilder("Player ");
            if (this.Id != 0)
            {
                retValue.AppendFormat("#{0} ", this.Id);
            }

            retValue.Append(this.Name);

            if (this.IdTable != 0)
            {
                retValue.AppendFormat(" (table #{0})", this.IdTable);
            }

            return retValue.ToString();
        }
        #endregion
    }
}
