using System.Collections.Generic;
using System.Runtime.Serialization;

namespace PokerGameServer
{
    /// <summary>
    ///     Parameters of a cheating run. Data is stored serialized into the database
    /// </summary>
    [DataContract]
    public class CheatingAnalysisSetting
    {
        /// <summary>
        /// Defaults for a new instance. The first-bid amount is compared after division by 10000.
        /// The raise threshold is a multiple of the big blind, and the raise-and-fold threshold is
        /// a fraction of the smallest stack.
        /// </summary>
        public CheatingAnalysisSetting()
        {
            ThreadholdFirstBidTooHighAmount = 0.4;
            ThreadholdRaiseTooHighNumberOfBb = 10;
            ThresholdRaiseAndFoldPercentageofMoney = 0.7;
            MinScoreDisplay = 40;
            MinScoreEmail = 60;
        }

        /// <summary>
        ///     The first bid is too high. Defined as an absolute amount of money.
        /// </summary>
        [DataMember(Order = 1)]
        public double ThreadholdFirstBidTooHighAmount { get; set; }

        [DataMember(Order = 2)]
        public double ThreadholdRaiseTooHighNumberOfBb { get; set; }

        [DataMember(Order = 3)]
        public double ThresholdRaiseAndFoldPercentageofMoney { get; set; }

        [DataMember(Order = 4)]
        public List<string> Emails { get; set; }

        /// <summary>
        /// On the same 0 to 100 scale as CheatingAnalysis.Score.
        /// </summary>
        [DataMember(Order = 5)]
        public int MinScoreDisplay { get; set; }

        [DataMember(Order = 6)]
        public int MinScoreEmail { get; set; }
    }
}
