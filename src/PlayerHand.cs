namespace PokerGameServer
{
    using System.Collections.Generic;
    using System.Runtime.Serialization;

    /// <summary>
    /// Structure that hold result of player view in total results
    /// </summary>
    [DataContract]
    public class PlayerHand
    {
        /// <summary>
        /// Parameterless constructor kept for deserialization.
        /// </summary>
        private PlayerHand()
        {

        }

        /// <summary>
        /// Initializes a new instance of the <see cref="PlayerHand"/> class.
        /// </summary>
        /// <param name="h">The h.</param>
        public PlayerHand(Hand h)
        {
            // A null hand leaves every field at its default, so IdPlayer stays 0.
            if (h == null)
            {
                return;
            }

            // The hand's lists are shared, not copied, so a later Analyse of the hand clears these
            // too.
            this.Cards = h.Best;
            this.Breakers = h.Breaker;
            this.HandResult = h.Type;
            // The hand must have a Player set, or this line throws.
            this.IdPlayer = h.Player.Id;
        }

        [DataMember(Order = 1)]
        /// <summary>
        /// Gets or sets the player id.
        /// </summary>
        /// <value>The player id.</value>
        public int IdPlayer { get; set; }

        [DataMember(Order = 2, EmitDefaultValue = false)]
        /// <summary>
        /// Gets or sets the _Money won.
        /// </summary>
        /// <value>The _Money won.</value>
        public long MoneyWin { get; set; }

        [DataMember(Order = 3, EmitDefaultValue = false)]
        /// <summary>
        /// Gets the winning cards.
        /// </summary>
        /// <value>The Best cards.</value>
        public List<Card> Cards { get; set; }

        [DataMember(Order = 4, EmitDefaultValue = false)]
        /// <summary>
        /// Contains cards that opp need to beat and served as highest kicker when
        /// 2 players has the same paired hands (eg. Q9842 on board and AA both players have)
        /// </summary>
        public List<Card> Breakers { get; set; }

        [DataMember(Order = 5)]
        /// <summary>
        /// Type of the hand
        /// </summary>
        public HandType HandResult { get; set; }
    }
}
