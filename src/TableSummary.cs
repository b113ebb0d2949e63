/*
 * Holds the lobby's summary of one table. It is serialized for transfer and raises property-change
 * notifications so a bound list can refresh. Some properties store a backing field and notify only
 * when the value actually changes, and a few of them also notify a derived display property. The
 * read-only string properties format raw values for display through Formatting and the
 * PokerGame.Dic text lookup. CopyDataFrom refreshes an existing instance in place from a newer
 * summary, so bindings keep pointing at the same object.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.ComponentModel;

namespace PokerGameServer
{
    /// <summary>
    /// Both [DataContract] and [Serializable] apply. Only members with DataMember are in the data
    /// contract, while binary serialization uses fields.
    /// </summary>
    [DataContract]
    [Serializable]
    public class TableSummary:INotifyPropertyChanged
    {
        public const int MaxPlayerRingTable = 10;

        /// <summary>
        /// Has no DataMember, so it is not part of the data contract.
        /// </summary>
        public bool Deleted { get; set; }

        [DataMember(Order = 1)]
        public int Id { get; set; }

        [DataMember(Order = 2)]
        public bool Started { get; set; }

        [DataMember(Order = 3)]
        public string Name { get; set; }

        [DataMember(Order = 4)]
        public Currency Currency { get; set; }

        [DataMember(Order = 5)]
        public long Blind { get; set; }

        [DataMember(Order = 6)]
        public LimitType Limit { get; set; }

        [DataMember(Order = 7)]
        public TableType Type { get; set; }

        [DataMember(Order = 15)]
        public VariantType Variant { get; set; }

        [Obsolete("Use the IsFast property")]
        [DataMember(Order = 8)]
        public int TimeToPlay { get; set; }

        [DataMember(Order = 14)]
        public bool HasPassword { get; set; }

        /// <summary>
        /// Password has no DataMember. Only the HasPassword flag is in the data contract.
        /// </summary>
        private string _Password;
        public string Password 
        { 
            get
            {
                return _Password;
            }
            set
            {
                // A null, empty or whitespace-only password sets HasPassword to false. Any other
                // string sets it to true.
                HasPassword = !string.IsNullOrWhiteSpace(value);
                _Password = value;
            }
        }

        [DataMember(Order = 18)]
        public int MaxPlayers { get; set; }

        [DataMember(Order = 20)]
        public bool IsPrivate { get; set; }

        [DataMember(Order = 21)]
        public int Color { get; set; } // use to show a different backgroudn color on a table (for example for private table)

        private bool _imSitOnTheTable;
        [DataMember(Order = 22)]
        public bool ImSitOnTheTable 
        {
            get { return _imSitOnTheTable; }
            // Notifies only on a real change, so setting the same value again raises nothing.
            set { if (_imSitOnTheTable != value) { _imSitOnTheTable = value; OnPropertyChanged("ImSitOnTheTable"); } }
        }

        [DataMember(Order = 37)]
        public bool IsFast { get; set; }

        [DataMember(Order = 38)]
        public bool IsAnonymous { get; set; }


        [DataMember(Order = 9)]
        public int PlayerCount 
        {
            get
            {
                return _PlayerCount;
            }
            set
            {
                if (_PlayerCount != value)
                {
                    _PlayerCount = value;
                    // PlayerCountLobby is computed from PlayerCount, so listeners are told it
                    // changed as well.
                    OnPropertyChanged("PlayerCount");
                    OnPropertyChanged("PlayerCountLobby");
                }
            }
        }
        private int _PlayerCount;

        [DataMember(Order = 10)]
        public long AveragePot
        {
            get
            {
                return _AveragePot;
            }
            set
            {
                if (_AveragePot != value)
                {
                    _AveragePot = value;
                    // AveragePotStr is formatted from AveragePot, so its binding refreshes too.
                    OnPropertyChanged("AveragePot");
                    OnPropertyChanged("AveragePotStr");
                }
            }
        }
        private long _AveragePot;

        [DataMember(Order = 11)]
        public int PlayerFlop
        {
            get
            {
                return _PlayerFlop;
            }
            set
            {
                if (_PlayerFlop != value)
                {
                    _PlayerFlop = value;
                    OnPropertyChanged("PlayerFlop");
                }
            }
        }
        private int _PlayerFlop;

        /// <summary>
        /// Unlike its neighbours, this is an auto-property and raises no change notification.
        /// </summary>
        [DataMember(Order = 12)]
        public int HandPerHour { get; set; }

        [DataMember(Order = 13)]
        public int WaitingList
        {
            get
            {
                return _WaitingList;
            }
            set
            {
                if (_WaitingList != value)
                {
                    _WaitingList = value;
                    OnPropertyChanged("WaitingList");
                }
            }
        }
        private int _WaitingList;

        [DataMember(Order = 16)]
        public List<string> WaitingListName { get; set; }


        /// <summary>
        /// Keeps subscribers out of binary serialization, since the event's backing field is marked
        /// NonSerialized.
        /// </summary>
        [field: NonSerialized]
        public event PropertyChangedEventHandler PropertyChanged;
  
        protected void OnPropertyChanged(string name)
        {
            // Copying to a local means a handler removed after the null check is not invoked
            // through a now-null field.
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(name));
            }
        }

        public long BB
        {
            // Twice the Blind value, so a Blind of 50 gives 100.
            get { return Blind * 2; }
        }

        public string LimitStr
        {
            get
            {
                // Any limit other than NoLimit is shown as "PL".
                if (Limit == LimitType.NoLimit)
                    return "NL";
                else
                    return "PL";
            }
        }

        public string SpeedLobby
        {
            get
            {
                if (IsFast)
                    return PokerGame.Dic.Get("GlobalSpeedFast");
                else
                    return PokerGame.Dic.Get("GlobalSpeedNormal");
            }
        }

        public string VariantName
        {
            get
            {
                if (Variant == VariantType.HoldEm)
                    return "Hold 'em";
                else if (Variant == VariantType.SevenStud)
                    return "7 Stud";
                else
                    return Variant.ToString();
            }
        }

        public string PlayerCountLobby
        {
            get
            {

                // For example, 3 players at a 10-seat table shows "3/10".
                return PlayerCount + "/" + MaxPlayers;
            }
        }


        public string BlindStr
        {
            get { return Formatting.FormatNumberWithUnit(Blind, Currency, FormatingMode.RoundBigNumber); }
                
        }

        public string BlindsStr
        {
            // Blind and twice Blind are each formatted with the table currency and joined by "/",
            // with decimals skipped when zero.
            get { return Formatting.FormatNumberWithUnit(Blind, Currency, FormatingMode.SkipDecimalIfZero) + "/" + Formatting.FormatNumberWithUnit(Blind * 2, Currency, FormatingMode.SkipDecimalIfZero); }
        }

        public string AveragePotStr
        {
            get { return Formatting.FormatNumberWithUnit(AveragePot, Currency, FormatingMode.RoundBigNumber); }
        }

        public int SortingCategory
        {
            get
            {
                // The checks run in order, so the empty-table check wins even when MaxPlayers is
                // also 0. Examples: full table gives -1, two to nine of ten seats gives 1, one
                // player gives 2, empty gives 4.
                if (PlayerCount == 0)
                    return 4;
                else if (PlayerCount == MaxPlayers)
                    return -1;
                else if (PlayerCount == 1)
                    return 2;
                else
                    return 1;
            }
        }

        public override string ToString()
        {
            return string.Format("{0} #{1}", Name, Id);
        }

        public void CopyDataFrom(TableSummary summary)
        {
            // Does not copy Id, Currency, Blind, Type, TimeToPlay, Password or Deleted. It does
            // copy HasPassword, so the target may flag a password it does not hold.
            Name = summary.Name;
            Variant = summary.Variant;
            // Goes through the setters, so notifying properties fire change events only when the
            // incoming value differs.
            PlayerCount = summary.PlayerCount;
            AveragePot = summary.AveragePot;
            PlayerFlop = summary.PlayerFlop;
            HandPerHour = summary.HandPerHour;
            IsFast = summary.IsFast;
            Started = summary.Started;
            WaitingList = summary.WaitingList;
            // Copies the list reference, so both summaries then share the same waiting-name list.
            WaitingListName = summary.WaitingListName;
            Limit = summary.Limit;
            HasPassword = summary.HasPassword;
            MaxPlayers = summary.MaxPlayers;
            IsPrivate = summary.IsPrivate;
            Color = summary.Color;
            ImSitOnTheTable = summary.ImSitOnTheTable;
            IsAnonymous = summary.IsAnonymous;
        }
    }
}
