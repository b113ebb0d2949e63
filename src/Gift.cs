/*
 * Describes a gift or bonus given to a member; CommunicationProtocol decodes Gifts frames as a
 * list of these. Only the DataMember properties, with protobuf-net field numbers 1 and 3 to 7, are
 * serialized. The member id, the dates, the provider and CanBeUnlocked are not part of the
 * message.
 */
namespace PokerGameServer
{
    using System.Diagnostics.CodeAnalysis;
    using System.Runtime.Serialization;

    using System;

    [SuppressMessage("StyleCop.CSharp.LayoutRules", "SA1513:ClosingCurlyBracketMustBeFollowedByBlankLine", Justification = "Reviewed. Suppression is OK here.")]
    [SuppressMessage("StyleCop.CSharp.DocumentationRules", "SA1649:FileHeaderFileNameDocumentationMustMatchTypeName", Justification = "Reviewed. Suppression is OK here.")]
    [SuppressMessage("StyleCop.CSharp.DocumentationRules", "SA1636:FileHeaderCopyrightTextMustMatch", Justification = "Reviewed. Suppression is OK here.")]
    [DataContract]
    public class Gift
    {
        #region Properties

        [DataMember(Order = 1)]
        public int Id { get; set; }

        [DataMember(Order = 3)]
        public GiftType Type { get; set; }

        [DataMember(Order = 4)]
        public int Data { get; set; }

        [DataMember(Order = 5)]
        public Currency Currency { get; set; }

        [DataMember(Order = 6)]
        public long AmountTotal { get; set; }

        [DataMember(Order = 7)]
        public long AmountRemaining { get; set; }

        /// <summary>
        /// True only for deposit bonuses, signup bonuses and rake back.
        /// </summary>
        public bool CanBeUnlocked
        {
            get
            {
                return this.Type == GiftType.DepositBonus || this.Type == GiftType.SignupBonus || this.Type == GiftType.RakeBack;
            }
        }

        #endregion

        public int IdMember { get; set; }

        public DateTime Expiration { get; set; }

        public DateTime Date { get; set; }

        /// <summary>
        /// String form of Provider. The setter uses a case-sensitive Enum.TryParse, so an unknown
        /// name sets Provider to the enum's zero value instead of throwing.
        /// </summary>
        public string ProvidersStr
        {
            get { return this.Provider.ToString(); }
            set
            {
                GiftProviderType x;
                Enum.TryParse(value, out x);
                this.Provider = x;
            }
        }

        public GiftProviderType Provider { get; set; }

        /// <summary>
        /// Summary for logs; it leaves out Id, the dates and the remaining amount.
        /// </summary>
        public override string ToString()
        {
            return string.Format("Gift AmountTotal:{0} IdMember:{1} Type:{2} Currency:{3}", AmountTotal, IdMember, Type, Currency);
        }
    }
}
