/*
 * Defines the message object the poker server sends, shaped for data-contract serialization. Every
 * message carries a ServerMsgType plus a small set of generic slots: ids, three long values, a
 * long list, text, cards and nested player or table data. Static factory methods give those slots
 * a fixed meaning for each message type, so a reader must know the type to read Value or Values
 * correctly. Members marked EmitDefaultValue = false are left out of the payload when they are
 * zero or null, which keeps messages small. ToString builds a one-line log form that shows only
 * the slots that are set.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.Serialization;
using System.Text;

namespace PokerGameServer
{
    /// <summary>
    /// One class covers all message types. Which fields are filled depends only on Type, so a zero
    /// or null slot simply means it is unused by that type.
    /// </summary>
    [DataContract]
    public class ServerMsg
    {
        /// <summary>
        /// Leaving this at zero drops it from the payload because of EmitDefaultValue = false.
        /// ToString still prints it, padded to three characters.
        /// </summary>
        [DataMember(Order = 1, EmitDefaultValue = false)]
        public int Id { get; set; }

        [DataMember(Order = 2, EmitDefaultValue = false)]
        public int IdTable { get; set; }

        [DataMember(Order = 3, EmitDefaultValue = false)]
        public int IdTournament { get; set; }

        /// <summary>
        /// The wire form of Type as an integer. It has no EmitDefaultValue = false, so it is
        /// written even when the enum value is zero.
        /// </summary>
        [DataMember(Order = 4)]
        public int MsgType
        {
            get { return (int)Type; }
            set { Type = (ServerMsgType)value; }
        }

        /// <summary>
        /// Carries the same Type as an enum name so logs are readable. The setter parses that name
        /// back into Type, so a name that is not a ServerMsgType member makes Enum.Parse throw.
        /// </summary>
        [DataMember]
        public string MsgTypeLog
        {
            get { return Type.ToString(); }
            set { Type = (ServerMsgType)Enum.Parse(typeof(ServerMsgType), value); }
        }

        /// <summary>
        /// Every Error overload, AskShowCard, PlayStatistics and SendAllCardsToPlayerPrivate set
        /// this to true.
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public bool IsPrivate { get; set; }

        [DataMember(Order = 5, EmitDefaultValue = false)]
        public int IdPlayer { get; set; }

        [DataMember(Order = 6, EmitDefaultValue = false)]
        public long Value { get; set; } // use for value in action and also to send an int like the id of the new created tournament

        [DataMember(Order = 7, EmitDefaultValue = false)]
        public long Value2 { get; set; }

        /// <summary>
        /// Not always used, must be sent with a type and some values
        /// </summary>
        [DataMember(Order = 13, EmitDefaultValue = false)]
        public long Value3 { get; set; }

        [DataMember(Order = 8, EmitDefaultValue = false)]
        [DefaultValue("")]
        public string Text { get; set; }

        [DataMember(Order = 9, EmitDefaultValue = false)]
        public List<long> Values { get; set; }

        [DataMember(Order = 10, EmitDefaultValue = false)]
        public List<Card> Cards { get; set; }

        [DataMember(Order = 11, EmitDefaultValue = false)]
        public Player PlayerData { get; set; }

        [DataMember(Order = 12, EmitDefaultValue = false)]
        public PotResult Pot { get; set; }

        [DataMember(EmitDefaultValue = false, Order = 15)]
        public List<Card> CommunityCardsR2T1;

        [DataMember(EmitDefaultValue = false, Order = 16)]
        public List<Card> CommunityCardsR2T2;

        [DataMember(Order = 14, EmitDefaultValue = false)]
        public TableInfo Info { get; set; }

        [DataMember(Order = 17, EmitDefaultValue = false)]
        [DefaultValue("")]
        public string Text2 { get; set; }

        /// <summary>
        /// Written even when null, since it has no EmitDefaultValue = false. No factory in this
        /// class sets it.
        /// </summary>
        [DataMember]
        public string Date {get;set;}

        [DataMember(EmitDefaultValue = false, Order = 18)]
        public Error ErrorCode { get; set; }


        /// <summary>
        /// The one source for MsgType and MsgTypeLog. It carries no DataMember itself, so it
        /// travels only through those two properties.
        /// </summary>
        public ServerMsgType Type { get; set; }

        public static ServerMsg CardDiscard(int idPlayer)
        {
           return new ServerMsg(ServerMsgType.CardDiscard, idPlayer);
        }

        public static ServerMsg SendCard(int idPlayer, Card card, int fromPlayer, int nbCards)
        {
            // The constructor's parameters place fromPlayer in Value and nbCards in Value2, and
            // the single card is wrapped in a one-item list.
            return new ServerMsg(ServerMsgType.SendCardHidden, idPlayer, fromPlayer, nbCards) { Cards = new List<Card>() { card } };
        }

        public static ServerMsg RevealCard(int idPlayer, List<Card> cards)
        {
            return new ServerMsg(ServerMsgType.RevealCard, idPlayer) { Cards = cards };
        }

        public static ServerMsg GamePause(int idTournament, int idTable, DateTime untilGmt)
        {
            // Sends the pause end twice: as absolute ticks in Value, and as whole seconds left
            // from now in Value3. The cast truncates, so 90.7 seconds ahead becomes 90, and an end
            // time already past gives a negative number.
            return new ServerMsg() { Type = ServerMsgType.GamePause, IdTournament = idTournament, IdTable = idTable, Value = untilGmt.Ticks, Value3 = (int)(untilGmt.Subtract(DateTime.UtcNow).TotalSeconds) };
        }

        /// <summary>
        /// Packs the players into parallel fields. Text holds the names joined by '|', and Values
        /// holds four longs per player in the same order. For example, two players A and B give
        /// Text "A|B" and Values [idA, chipsA, posA, tableA, idB, chipsB, posB, tableB].
        /// </summary>
        public static ServerMsg MTTData(IEnumerable<Player> players, int idTournament=0)
        {
            ServerMsg msg = new ServerMsg() { Type = ServerMsgType.MTTData };
            msg.IdTournament = idTournament;
            msg.Text = string.Join("|", players.Select(p => p.Name));
            msg.Values = new List<long>();
            foreach (var p in players)
            {
                msg.Values.Add(p.Id);
                // Chip count includes money currently bid, so a player with 900 in front and 100
                // bid reports 1000.
                long chips = p.Money + p.MoneyBidTotal + p.MoneyBid;
                msg.Values.Add(chips);
                msg.Values.Add(p.EndingPosition);
                msg.Values.Add(p.IdTable);
            }
            return msg;
        }

        public static ServerMsg PlayStatistics(int idTable, int idPlayer, int nbHandsBet, int nbHandsWon, long amountBet, long amountWon)
        {
            // Values order is fixed: hands bet, hands won, amount bet, amount won.
            return new ServerMsg() { Type = ServerMsgType.PlayerPlayStatistic, IdPlayer = idPlayer, IdTable = idTable, Values = new List<long>() { nbHandsBet, nbHandsWon, amountBet, amountWon }, IsPrivate = true };
        }

        public static ServerMsg MTTTableAssigned(Player player, int idTableOriginal, int idTableNew)
        {
            // IdTable holds the table being left and Value holds the new table id.
            return new ServerMsg() { Type = ServerMsgType.MTTTableAssigned, IdPlayer = player.Id, IdTable = idTableOriginal, Value = idTableNew, PlayerData = player };
        }


        public static ServerMsg MTTPlayerRegister(int idTournament, int idPlayer, string name, long chips)
        {
           return new ServerMsg() { Type = ServerMsgType.MTTPlayerRegister, IdTournament = idTournament, IdPlayer = idPlayer, Text = name, Value = chips };
        }

        public static ServerMsg MTTPlayerChipsBalances(int idTournament, int idTable, List<long> lst)
        {
            return new ServerMsg() { Type = ServerMsgType.MTTPlayerChipsBalance, IdTournament = idTournament, IdTable = idTable, Values = lst };
        }

        public static ServerMsg BlindLevel(int blindlevel)
        {
            return new ServerMsg() { Type = ServerMsgType.BlindLevel, Value = blindlevel };
        }

        public static ServerMsg TournamentEndResult(Player player, int position, long amountWon)
        {
            // Value is the finishing position and Value2 is the amount won.
            return new ServerMsg() { Type = ServerMsgType.TournamentEndResult, IdPlayer = player.Id, Value = position, Value2 = amountWon, PlayerData=player };
        }


        public static ServerMsg StatsPlayerOnlineResponse(int nbPlayer, int nbRing, int nbTournament, int nbIdle)
        {
            // Value holds the total player count. Values holds ring, tournament and idle counts,
            // in that order.
            return new ServerMsg() { Type = ServerMsgType.StatsPlayerOnlineResponse, Value = nbPlayer, Values = new List<long>() { nbRing, nbTournament, nbIdle } };
        }

        public static ServerMsg DepositNetTellerResponse(bool accepted, int errorCode, string msg)
        {
            // Value is 1 for accepted and -1 for refused, and Value2 holds the provider error
            // code.
            return new ServerMsg() { Type = ServerMsgType.DepositNetTellerResponse, Value = (accepted ? 1 : -1), Value2 = errorCode, Text=msg };
        }

        public static ServerMsg PlayerBalance(int idPlayer, long balance, Currency currency, AccountType accountType)
        {
            // Currency travels as an int in Value2. The account type is the only item in Values.
            return new ServerMsg() { Type = ServerMsgType.PlayerBalance, IdPlayer = idPlayer, Value = balance, Value2 = (int)currency, Values=new List<long>() { (int)accountType } };
        }

        public static ServerMsg ReturnBackMoney(int idPlayer, long amount, long balance)
        {
            return new ServerMsg() { Type = ServerMsgType.ReturnBackMoney, IdPlayer = idPlayer, Value = amount, Value2= balance };
        }
    
        /// <summary>
        /// Send an error to the player
        /// </summary>
        /// <param name="code">Error code</param>
        /// <param name="errMessage">A message explaing why this error is happening</param>
        public static ServerMsg Error(PokerGameServer.Error code, string errMessage = null)
        {
            // In every Error overload the error code goes in Value, not in ErrorCode, and the
            // message is marked private.
            return new ServerMsg() { Type = ServerMsgType.Error, Value = (int)code, Text = errMessage, IsPrivate=true };
        }

        /// <summary>
        /// Send an error to the player with value and message
        /// </summary>
        /// <param name="code">Error code</param>
        /// <param name="value">A value for the error</param>
        /// <param name="message">A message explaing why this error is happening</param>
        public static ServerMsg Error(PokerGameServer.Error code, long value, string message = null)
        {
            return new ServerMsg() { Type = ServerMsgType.Error, Value = (int)code, Value2 = value, Text = message, IsPrivate = true };
        }

        /// <summary>
        /// Send an error to the player for a specific table and optionnal value
        /// </summary>
        public static ServerMsg ErrorTable(PokerGameServer.Error code, int idTable, string message = null, long value = 0)
        {
            // A value of 0, the default, is left out of the payload, so a receiver cannot tell it
            // apart from no value.
            return new ServerMsg() { Type = ServerMsgType.Error, Value = (int)code, IdTable = idTable, Text = message, Value2= value, IsPrivate = true };
        }

        public static ServerMsg ErrorTournament(PokerGameServer.Error code, int idTournament)
        {
            return new ServerMsg() { Type = ServerMsgType.Error, Value = (int)code, IdTournament = idTournament, IsPrivate = true };
        }


        /// <summary>
        /// Message send by a client to notity admin server is shutting down
        /// </summary>
        public static ServerMsg ShutDown(string reason)
        {
            return new ServerMsg() { Type = ServerMsgType.AdminShuttingDown, Text = reason };
        }

        public static ServerMsg AskShowCard(int idPlayer, int nbSecondToAnswer)
        {
            // Value is the number of seconds the player has to answer.
            return new ServerMsg() { Type = ServerMsgType.AskShowCard, IdPlayer = idPlayer, Value = nbSecondToAnswer, IsPrivate = true };
        }

        public static ServerMsg UsernameUniqueness(string username, bool isUnique)
        {
            // Uniqueness results use 1 and 0, while AccountSecurityCodeVerified and
            // DepositNetTellerResponse use 1 and -1.
            return new ServerMsg() { Type = ServerMsgType.AccountUsernameUniqueResponse, Text = username, Value = isUnique ? 1 : 0 };
        }

        public static ServerMsg EmailUniqueness(string email, bool isUnique)
        {
            return new ServerMsg() { Type = ServerMsgType.AccountEmailUniqueResponse, Text = email, Value = isUnique ? 1 : 0 };
        }

        public static ServerMsg AccountSecurityCodeVerified(bool result, string reason)
        {
            return new ServerMsg() { Type = ServerMsgType.AccountSecurityCodeVerified, Value= result ? 1:-1, Text=reason};
        }

        public static ServerMsg AccountUpdateResponse(bool success, string reason)
        {
            return new ServerMsg() { Type = ServerMsgType.AccountUpdateResponse, Value= success?1:0, Text=reason };
        }


        public static ServerMsg AccountChangePasswordResponse(bool success)
        {
            return new ServerMsg() { Type = ServerMsgType.AccountPasswordChangeResponse, Value = success ? 1 : 0 };
        }

        public static ServerMsg SendAllCardsToPlayerPrivate(int idPlayer,long money, List<Card> cards)
        {
            // Value holds the player's money alongside the cards.
            return new ServerMsg() { Type = ServerMsgType.SendAllCardsToPlayer, IdPlayer = idPlayer, Cards = cards, Value=money , IsPrivate=true};
        }

        public ServerMsg()
        {

        }

        /// <summary>
        /// Used by the short factories: CardDiscard, SendCard and RevealCard. The optional value
        /// and value2 fill Value and Value2 by position.
        /// </summary>
        public ServerMsg(ServerMsgType type, int idPlayer = 0, long value = 0, long value2 = 0)
        {
            this.Type = type;
            this.IdPlayer = idPlayer;
            this.Value = value;
            this.Value2 = value2;
        }

        public override string ToString()
        {
            // The Id is padded to three characters, so Id 7 with type Error starts as "#7
            // Type:Error ". Each later part is added only when it is non-zero or non-null.
            StringBuilder sb = new StringBuilder(string.Format("#{1} Type:{0} ", Type, Id.ToString().PadRight(3)));
            if (IdPlayer != 0)
                sb.AppendFormat("idPlayer: {0} ", IdPlayer);
            if (IdTable != 0)
                sb.AppendFormat("IdTable: {0} ", IdTable);
            if (IdTournament != 0)
                sb.AppendFormat("IdTournament: {0} ", IdTournament);
            if (PlayerData != null)
                sb.AppendFormat("Name: {0} ", PlayerData.Name);
            if (Value != 0)
                sb.AppendFormat("Value: {0} ", Value);
            if (Value2 != 0)
                sb.AppendFormat("Value2: {0} ", Value2);
            if (Value3 != 0)
                sb.AppendFormat("Value3: {0} ", Value3);
            if (Values != null)
                sb.AppendFormat("Values: {0} ", String.Join(",",Values));
            // Cards are joined with spaces using each Card's ToString.
            if (Cards != null)
                sb.AppendFormat(" {0}", String.Join(" ", Cards));
            return sb.ToString();
        }
    }
}
