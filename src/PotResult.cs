namespace PokerGameServer
{
    using System.Collections.Generic;
    using System.Runtime.Serialization;

    /// <summary>
    /// Describes result of given pot (left or right split)
    /// </summary>
    [DataContract]
    public class PotResult
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="PotResult"/> class.
        /// </summary>
        public PotResult()
        {
            // The lists start empty rather than null, so callers can add to them without checking.
            this.Winners = new List<PlayerHand>();
            this.Loosers = new List<PlayerHand>();
        }

        /// <summary>
        /// Gets or sets the index pot. 0 is main pot. 
        /// </summary>
        /// <value>
        /// The index pot.
        /// </value>
        [DataMember(Order = 1)]
        public byte IndexPot { get; set; }

        /// <summary>
        /// Gets the winners.
        /// </summary>
        /// <value>
        /// The winners.
        /// </value>
        [DataMember(Order = 2)]
        public List<PlayerHand> Winners { get; set; }

        /// <summary>
        /// Gets the loosers.
        /// </summary>
        /// <value>
        /// The loosers.
        /// </value>
        [DataMember(Order = 3)]
        public List<PlayerHand> Loosers { get; set; }

        /// <summary>
        /// Gets or sets the total number aof players on this table arec they scored or not to the pot.
        /// </summary>
        [DataMember(Order = 4)]
        public byte NbPlayer { get; set; }

        /// <summary>
        /// Flag indicating this pot was split
        /// </summary>
        [DataMember(Order = 5)]
        public bool IsR2T { get; set; }
    }
}
