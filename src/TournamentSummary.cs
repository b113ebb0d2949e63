using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace PokerGameServer
{
    /// <summary>
    /// Data of one tournament instance. Most of it is copied from its template by
    /// TableTemplateBase.CopyDataToSummary; the rest is the running state. The Order values are
    /// protobuf field numbers and are stored in RecoveryTournaments: never change or reuse them.
    /// </summary>
    [DataContract]
    [Serializable]
    public class TournamentSummary
    {
        public const int PauseDuration = 5; // in min, a break after about each hour of play
        public const int PlayMinutesBetweenPauses = 60;
        public const long BlindStart = 10; // small blind of level 0, in chips
        public const double BlindGrowth = 1.5; // the small blind grows by half each level
        public const int AnteFromLevel = 4; // antes of a fifth of the small blind from this level on

        /// <summary>
        /// Deleted is not a data member, so it stays local and is never sent.
        /// </summary>
        public bool Deleted { get; set; }

        [DataMember(Order = 1)]
        public int Id { get; set; }

        [DataMember(Order = 2)]
        public int InstanceNumber { get; set; }

        [DataMember(Order = 3)]
        public string Name { get; set; }

        [DataMember(Order = 4)]
        public TableType Type { get; set; }

        [DataMember(Order = 5)]
        public VariantType Variant { get; set; }

        [DataMember(Order = 6)]
        public LimitType Limit { get; set; }

        [DataMember(Order = 7)]
        public Currency Currency { get; set; }

        [DataMember(Order = 8)]
        public bool IsFast { get; set; }

        [DataMember(Order = 9)]
        public int TimeToPlay { get; set; }

        [DataMember(Order = 10)]
        public bool HasPassword { get; set; }

        /// <summary>
        /// The password is not a data member. Only HasPassword is sent.
        /// </summary>
        private string _Password;
        public string Password
        {
            get { return _Password; }
            set
            {
                // A password made only of blanks counts as none.
                HasPassword = !string.IsNullOrWhiteSpace(value);
                _Password = value;
            }
        }

        [DataMember(Order = 11)]
        public bool Private { get; set; }

        [DataMember(Order = 12)]
        public string Description { get; set; }

        [DataMember(Order = 13)]
        public int Color { get; set; }

        [DataMember(Order = 14)]
        public int MinPlayers { get; set; }

        [DataMember(Order = 15)]
        public int MaxPlayers { get; set; }

        [DataMember(Order = 16)]
        public HashSet<int> PreRegisterPlayers { get; set; }

        [DataMember(Order = 17)]
        public bool PlayersWithDepositOnly { get; set; }

        [DataMember(Order = 18)]
        public bool RestrictionOnlyPlayerWhoPaidRake { get; set; }

        [DataMember(Order = 19)]
        public int TournamentStartupChips { get; set; }

        [DataMember(Order = 20)]
        public bool Freeroll { get; set; }

        [DataMember(Order = 21)]
        public bool InitialBuyFree { get; set; }

        /// <summary>
        /// The prize pool part of one entry. It holds the template fee even for a freeroll.
        /// </summary>
        [DataMember(Order = 22)]
        public long EntryFee { get; set; }

        /// <summary>
        /// The house part of one entry, charged on top of EntryFee. Templates have no such column, so it is 0 unless set.
        /// </summary>
        [DataMember(Order = 23)]
        public long HouseFee { get; set; }

        [DataMember(Order = 24)]
        public long PrizeGuaranteed { get; set; }

        [DataMember(Order = 25)]
        public long SatelliteAmount { get; set; }

        [DataMember(Order = 26)]
        public int PeriodDuration { get; set; } // in min

        [DataMember(Order = 27)]
        public int TimeBeforeRegistration { get; set; } // in hours

        [DataMember(Order = 28)]
        public int TimeBeforeShow { get; set; } // in hours

        [DataMember(Order = 29)]
        public int LateRegistrationPeriod { get; set; } // in periods

        [DataMember(Order = 30)]
        public int ReBuyNbLimit { get; set; }

        [DataMember(Order = 31)]
        public int ReBuyPeriod { get; set; }

        [DataMember(Order = 32)]
        public int ReBuyThreshold { get; set; }

        [DataMember(Order = 33)]
        public int AddOnNbLimit { get; set; }

        [DataMember(Order = 34)]
        public int AddOnPeriod { get; set; }

        [DataMember(Order = 35)]
        public TournamentStatus Status { get; set; }

        /// <summary>
        /// Follows Status; the setter does nothing.
        /// </summary>
        [DataMember(Order = 36)]
        public bool Started
        {
            get { return Status == TournamentStatus.Running; }
            set { }
        }

        /// <summary>
        /// UTC. protobuf-net drops the kind, so it is set back here for recovered tournaments.
        /// </summary>
        private DateTime _DateStarting;
        [DataMember(Order = 37)]
        public DateTime DateStarting
        {
            get { return _DateStarting; }
            set { _DateStarting = DateTime.SpecifyKind(value, DateTimeKind.Utc); }
        }

        [DataMember(Order = 38)]
        public int NbPlayerRegistered { get; set; }

        [DataMember(Order = 39)]
        public int NbPlayersActive { get; set; }

        [DataMember(Order = 40)]
        public int NbRebuyUsed { get; set; }

        [DataMember(Order = 41)]
        public int NbAddonUsed { get; set; }

        [DataMember(Order = 42)]
        public byte BlindLevel { get; set; }

        [DataMember(Order = 43)]
        public bool ImSitOnTheTable { get; set; }

        /// <summary>
        /// What a registration charges: nothing for a freeroll or a free first buy-in.
        /// </summary>
        public long EntryFeeWithHouseFee
        {
            get { return Freeroll || InitialBuyFree ? 0 : EntryFee + HouseFee; }
        }

        public long RebuyFeeWithHouseFee
        {
            get { return EntryFee + HouseFee; }
        }

        /// <summary>
        /// Small blind of the current level: BlindStart grown by BlindGrowth each level, rounded to
        /// a multiple of 5 at its second digit (10, 15, 25, 35, 50, 75, 100, 150, 250, 400...).
        /// </summary>
        public long BlindCurrent
        {
            get
            {
                double raw = BlindStart * Math.Pow(BlindGrowth, Math.Min((int)BlindLevel, 60));
                double unit = 5 * Math.Pow(10, Math.Floor(Math.Log10(raw)) - 1);
                return (long)(Math.Round(raw / unit, MidpointRounding.AwayFromZero) * unit);
            }
        }

        public long AnteCurrent
        {
            get { return BlindLevel >= AnteFromLevel ? BlindCurrent / 5 : 0; }
        }

        private int PeriodsBetweenPauses
        {
            get { return Math.Max(1, PlayMinutesBetweenPauses / PeriodDuration); }
        }

        /// <summary>
        /// Minutes of one cycle: PeriodsBetweenPauses periods of play, then a break.
        /// </summary>
        private int CycleMinutes
        {
            get { return PeriodsBetweenPauses * PeriodDuration + PauseDuration; }
        }

        /// <summary>
        /// Index of the blind period at the given time (now by default), counted from
        /// DateStarting with breaks left out. 0 before the start. During a break it is already
        /// the period that follows the break.
        /// </summary>
        public int GetCurrentPeriodTime(DateTime? now = null)
        {
            double elapsed = Math.Max(0, (now ?? DateTime.UtcNow).Subtract(DateStarting).TotalMinutes);
            int cycles = (int)(elapsed / CycleMinutes);
            double play = cycles * PeriodsBetweenPauses * PeriodDuration + Math.Min(elapsed - cycles * CycleMinutes, PeriodsBetweenPauses * PeriodDuration);
            return (int)(play / PeriodDuration);
        }

        /// <summary>
        /// When the given period starts, the breaks before it included.
        /// </summary>
        public DateTime GetDateTimeOfPeriod(int period)
        {
            return DateStarting.AddMinutes(period * PeriodDuration + period / PeriodsBetweenPauses * PauseDuration);
        }

        /// <summary>
        /// The end of the break under way at the given time, else null.
        /// </summary>
        public DateTime? PauseUntil(DateTime now)
        {
            double elapsed = now.Subtract(DateStarting).TotalMinutes;
            if (elapsed < 0)
                return null;
            int cycles = (int)(elapsed / CycleMinutes);
            if (elapsed - cycles * CycleMinutes < PeriodsBetweenPauses * PeriodDuration)
                return null;
            return DateStarting.AddMinutes((cycles + 1) * CycleMinutes);
        }

        public bool IsPause(DateTime now)
        {
            return PauseUntil(now) != null;
        }

        public bool CanPlayerTakeRebuy(Player player)
        {
            return player.NbRebuy < ReBuyNbLimit && player.Money <= ReBuyThreshold && DateTime.UtcNow < GetDateTimeOfPeriod(ReBuyPeriod);
        }

        public bool CanPlayerTakeAddOn(Player player)
        {
            return AddOnNbLimit > 0 && player.NbAddOn < AddOnNbLimit && BlindLevel >= AddOnPeriod;
        }

        /// <summary>
        /// The prize pool: every paid entry, rebuy and add-on brings EntryFee, and it is at least
        /// PrizeGuaranteed. Ticket entries count as paid entries.
        /// </summary>
        private long PrizePool
        {
            get
            {
                int entries = (Freeroll || InitialBuyFree ? 0 : NbPlayerRegistered) + NbRebuyUsed + NbAddonUsed;
                return Math.Max(PrizeGuaranteed, EntryFee * entries);
            }
        }

        /// <summary>
        /// Prize of a finishing place (1 = winner). The prizes of all places add up to the pool.
        /// A satellite (SatelliteAmount > 0) pays SatelliteAmount to each of the first
        /// pool / SatelliteAmount places and the rest of the pool to the next place. Otherwise
        /// the winner takes all up to 5 entrants, 65/35 up to 10, and 50/30/20 beyond; the
        /// rounding remainder goes to the winner.
        /// </summary>
        public long Payout(int position)
        {
            long pool = PrizePool;
            if (position < 1)
                return 0;
            if (SatelliteAmount > 0)
            {
                long seats = pool / SatelliteAmount;
                if (position <= seats)
                    return SatelliteAmount;
                return position == seats + 1 ? pool - seats * SatelliteAmount : 0;
            }
            int[] percents = NbPlayerRegistered <= 5 ? new[] { 100 } : NbPlayerRegistered <= 10 ? new[] { 65, 35 } : new[] { 50, 30, 20 };
            if (position > percents.Length)
                return 0;
            if (position > 1)
                return pool * percents[position - 1] / 100;
            long others = 0;
            for (int i = 1; i < percents.Length; i++)
                others += pool * percents[i] / 100;
            return pool - others;
        }
    }
}
