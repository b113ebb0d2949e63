/*
 * Defines the request a client sends to the server, a data contract whose meaning depends on Type
 * and on a shared set of generic slots: Str1 to Str3, Value to Value3, IdTable, IdTournement and
 * HandNumber. Static factory methods fill these slots for each request, so what a slot means is
 * fixed only there. For example, JoinTable puts a password in Str1 while Connect puts it in Str2.
 * Str2 is also exposed in compressed form through Str2Serialized.
 */
using System;
using System.Runtime.Serialization;
using System.Text;


namespace PokerGameServer
{
    [DataContract]
    public class ClientMsg
    {
        /// <summary>
        /// Cached enum type handed to Enum.Parse when MsgTypeLog is set.
        /// </summary>
        public static Type TypeClientMsgType = typeof(ClientMsgType);

        public ClientMsg()
        {
        }

        /// <summary>
        /// Private, so outside code builds typed messages through the factories below or by setting
        /// Type after the public constructor.
        /// </summary>
        ClientMsg(ClientMsgType type)
        {
            Type = type;
        }

        [DataMember(Order = 1)]
        public ClientMsgType Type { get; set; }

        /// <summary>
        /// Exposes Type by name, and setting it parses the name back; Enum.Parse throws on a name
        /// that is not a ClientMsgType member. Having no Order, this member and Str2 are written by
        /// DataContractSerializer ahead of the ordered members.
        /// </summary>
        [DataMember]
        public string MsgTypeLog
        {
            get { return Type.ToString(); }
            set { Type = (ClientMsgType)Enum.Parse(TypeClientMsgType, value); }
        }

        [DataMember(EmitDefaultValue = false, Order = 2)]
        public string Str1 { get; set; }

        [DataMember]
        public string Str2 { get; set; }

        /// <summary>
        /// Reading compresses Str2 through Utility.Compress and writing sets Str2 through
        /// Utility.Decompress, so both members carry the same text.
        /// </summary>
        [DataMember(EmitDefaultValue = false, Order = 3)]
        public byte[] Str2Serialized
        {
            get { return Utility.Compress(Str2); }
            set { Str2 = Utility.Decompress(value); }
        }

        /// <summary>
        /// EmitDefaultValue false, here and on the other numeric slots, drops zero values from
        /// output, so a reader sees a missing member as zero.
        /// </summary>
        [DataMember(EmitDefaultValue = false, Order = 4)]
        public int IdTable { get; set; }

        [DataMember(EmitDefaultValue = false, Order = 5)]
        public int IdTournement { get; set; }

        [DataMember(EmitDefaultValue = false, Order = 6)]
        public long Value { get; set; }

        [DataMember(EmitDefaultValue = false, Order = 7)]
        public long Value2 { get; set; }

        /// <summary>
        /// Order 10 writes Value3 after Str3 and HandNumber, even though it is declared before
        /// them.
        /// </summary>
        [DataMember(EmitDefaultValue = false, Order = 10)]
        public long Value3 { get; set; }

        [DataMember(EmitDefaultValue = false, Order = 8)]
        public string Str3 { get; set; }

        [DataMember(EmitDefaultValue = false, Order = 9)]
        public long HandNumber { get; set; }

        public static ClientMsg RequestGiftUnlock(int idGift, long amount)
        {
            return new ClientMsg { Type = ClientMsgType.GiftUnlock, Value = idGift, Value2 = amount };
        }

        public static ClientMsg GetTableSummary(int idTable)
        {
            return new ClientMsg { Type = ClientMsgType.GetTableSummary, IdTable = idTable };
        }

        public static ClientMsg GetTournamentSummary(int idTournament)
        {
            return new ClientMsg { Type = ClientMsgType.GetTournamentSummary, IdTournement = idTournament };
        }

        public static ClientMsg MTTView(int idTournament, bool view, string password = null)
        {
            // Flags are sent as 1 or 0 in Value2, as MTTRegister, SetAutoReload and ShowCard also
            // do.
            return new ClientMsg { Type = ClientMsgType.MTTView, IdTournement = idTournament, Value2 = view ? 1 : 0, Str1 = password };
        }

        public static ClientMsg MTTRegister(int idTournament, bool register)
        {
            return new ClientMsg { Type = ClientMsgType.MTTRegister, IdTournement = idTournament, Value2 = register ? 1 : 0 };
        }

        public static ClientMsg PayBBOnNextHand(int idTable, bool agree)
        {
            // Unlike the other flags, agreement is sent as 0 in Value and refusal as -1; since
            // zero is not emitted, an agreeing message carries no Value member at all.
            return new ClientMsg { Type = ClientMsgType.PayBBOnNextHand, IdTable = idTable, Value = agree ? 0 : (-1) };
        }

        public static ClientMsg SetAutoReload(int idTable, bool autoReload)
        {
            return new ClientMsg { Type = ClientMsgType.SetAutoReload, IdTable = idTable, Value2 = autoReload ? 1 : 0 };
        }

        public static ClientMsg StatsPlayerOnline()
        {
            return new ClientMsg(ClientMsgType.StatsPlayerOnline);
        }

        public static ClientMsg DepositNetTeller(int amount, int secureID, long accountID, string comment)
        {
            // The account id travels as text in Str1, while the amount and secure id use the
            // numeric slots.
            return new ClientMsg(ClientMsgType.DepositNetTeller) { Value = amount, Value2 = secureID, Str1 = accountID.ToString(), Str2 = comment };
        }

        public static ClientMsg Connect(string usernameOrEmail, string password, string computername)
        {
            return new ClientMsg(ClientMsgType.Connect) { Str1 = usernameOrEmail, Str2 = password, Str3 = computername };
        }

        public static ClientMsg Disconnect()
        {
            return new ClientMsg(ClientMsgType.Disconnect);
        }

        public static ClientMsg GetTables(Currency currency, RefreshTableOption filter, NumberOfSeats filterSeats)
        {
            // Each filter enum is cast to its number: currency in Value, table option in Value2,
            // seat count in Value3.
            return new ClientMsg(ClientMsgType.GetTables) { Value = (int)currency, Value2 = (int)filter, Value3 = (int)filterSeats };
        }

        public static ClientMsg GetTableDetail(int idTable)
        {
            return new ClientMsg(ClientMsgType.GetTableDetail) { IdTable = idTable };
        }

        public static ClientMsg Chat(int idTable, string text)
        {
            return new ClientMsg(ClientMsgType.Chat) { IdTable = idTable, Str1 = text };
        }

        public static ClientMsg JoinTable(int idTable, string password = null)
        {
            return new ClientMsg(ClientMsgType.JoinTable) { IdTable = idTable, Str1 = password };
        }

        public static ClientMsg LeaveTable(int idTable)
        {
            return new ClientMsg(ClientMsgType.LeaveTable) { IdTable = idTable };
        }

        public static ClientMsg TakeSeat(int idTable, int position)
        {
            return new ClientMsg(ClientMsgType.TakeSeat) { IdTable = idTable, Value2 = position };
        }

        public static ClientMsg ChangeStatus(int idTable, PlayerStatus status)
        {
            return new ClientMsg(ClientMsgType.ChangeStatus) { IdTable = idTable, Value2 = (int)status };
        }

        public static ClientMsg BuyChips(int idTable, long amount, int idTournament = 0)
        {
            return new ClientMsg(ClientMsgType.BuyChips) { IdTable = idTable, Value2 = amount, IdTournement = idTournament };
        }

        public static ClientMsg Bid(int idTable, long handNumber, long amount)
        {
            // The hand number travels with the amount, so the request names the hand the bid
            // belongs to.
            return new ClientMsg(ClientMsgType.Bid) { IdTable = idTable, Value2 = amount, HandNumber = handNumber };
        }

        public static ClientMsg ShowCard(int idTable, long handNumber, bool showCard)
        {
            // Sent with type Muck; Value2 is 1 to show the cards and 0 to keep them hidden.
            return new ClientMsg(ClientMsgType.Muck) { IdTable = idTable, Value2 = showCard ? 1 : 0, HandNumber = handNumber };
        }

        public static ClientMsg VerifyUsernameUnique(string username)
        {
            return new ClientMsg(ClientMsgType.AccountVerifyUsernameUnique) { Str1 = username };
        }

        public static ClientMsg VerifyEmailUnique(string email)
        {
            return new ClientMsg(ClientMsgType.AccountVerifyEmailUnique) { Str1 = email };
        }

        public static ClientMsg AccountRequestSecurityCode(string email)
        {
            return new ClientMsg(ClientMsgType.AccountRequestSecurityCode) { Str1 = email };
        }

        public static ClientMsg AccountChangePassword(string password, string oldPassword)
        {
            return new ClientMsg(ClientMsgType.AccountChangePassword) { Str1 = password, Str2 = oldPassword };
        }

        public static ClientMsg RequestPlayMoney()
        {
            return new ClientMsg(ClientMsgType.RequestPlayMoney);
        }

        public static ClientMsg RequestWithdrawal(long amount, string bitcoinAddress)
        {
            // Value2 carries the withdrawal method, always Bitcoin here, and Str1 carries the
            // address.
            return new ClientMsg(ClientMsgType.RequestWithdrawal) { Str1 = bitcoinAddress, Value = amount, Value2 = (long)WithdrawalMethod.Bitcoin };
        }

        /// <summary>
        /// Lists only non-zero or non-null fields among those shown. Value, Value3, Str3 and
        /// HandNumber never appear, and the password fields of a connect or change-password
        /// message show as ***.
        /// </summary>
        public override string ToString()
        {
            // Every appended part ends with a space, so the result always has a trailing space.
            StringBuilder sb = new StringBuilder(string.Format("{0} ", Type));

            if (IdTable != 0)
                sb.AppendFormat("IdTable: {0} ", IdTable);

            if (IdTournement != 0)
                sb.AppendFormat("IdTournement: {0} ", IdTournement);

            if (Value2 != 0)
                sb.AppendFormat("Value2: {0} ", Value2);

            if (Str1 != null)
                sb.AppendFormat("Str1: {0} ", Type == ClientMsgType.AccountChangePassword ? "***" : Str1);

            if (Str2 != null)
                sb.AppendFormat("Str2: {0} ", Type == ClientMsgType.Connect || Type == ClientMsgType.AccountChangePassword ? "***" : Str2);

            return sb.ToString();
        }
    }
}
