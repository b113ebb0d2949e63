using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Text;
using Newtonsoft.Json;

namespace PokerGameServer
{
    /// <summary>
    ///     Class used to compute a score in terms of the probability
    ///     that the hand has players being dishonest
    /// </summary>
    public class CheatingAnalysis
    {
        /// <summary>
        /// Written into the email body.
        /// </summary>
        public static Version version = new Version(1, 0);

        public CheatingAnalysis(CheatingAnalysisSetting setting)
        {
            Setting = setting;
        }

        [JsonIgnore]
        public CheatingAnalysisSetting Setting { get; set; }

        [JsonIgnore]
        public long HandNumber { get; set; }

        // a score between 0 and 100, 100 for the highest probability that cheating occur
        public int Score { get; set; }
        // The player placed a first BID which was very high. This criterion uses the absolute amount of money. 
        public bool FirstBidHigh { get; set; }
        // The player first 'Raise' is too high. This criterion uses the absolute amount of money and the blind value
        public bool FirstRaiseTooHigh { get; set; }
        // The player did not play the 'Flop'
        public bool NoFlop { get; set; }
        // The player did not go to showdown
        public bool NoShowdown { get; set; }
        // At some place the player raise and bet almost its entire amount of money like if he knew the best hand
        public bool RaiseAndFold { get; set; }
        // the number of player in the hand when starting
        public int NbPlayers { get; set; }
        // An indication about the amount of money lost, between 0 (nothing) and 3 (a lot)
        public int LostLevel { get; set; }

        /// <summary>
        /// Scales stored amounts down by 10000, e.g. 50000 becomes 5.0.
        /// </summary>
        private double ConvertValue(long amount)
        {
            return amount/10000.0;
        }

        /// <summary>
        ///     From the log of cards, analyse for various criteria to evaluate how much
        ///     the hand has doubt about cheating. The result is a score between 0 and 100.
        /// </summary>
        /// <param name="handNumber"></param>
        public void Compute(long handNumber)
        {
            HandNumber = handNumber;
            Score = 0;
            NbPlayers = 0;
            NoFlop = true;
            NoShowdown = true;
            FirstBidHigh = false;
            FirstRaiseTooHigh = false;
            RaiseAndFold = false;
            // Read the log files
            var logFile = Util.GetLogHand(handNumber);
            // A missing or unopenable log leaves the score at 0 and saves nothing.
            if (!File.Exists(logFile))
                return;
            IEnumerable<string> lines;
            try
            {
                lines = File.ReadLines(logFile, Encoding.UTF8);
            }
            catch (IOException)
            {
                return;
            }
            // and store them into ServerMsg structure
            var serverMsgs = new List<ServerMsg>();
            var players = new Dictionary<int, Player>();
            var firstBid = 0L;
            foreach (var line in lines)
            {
                if (string.IsNullOrWhiteSpace(line))
                    continue;
                var msg = JsonConvert.DeserializeObject<ServerMsg>(line);
                serverMsgs.Add(msg);
                Player player;
                // player stays null for an id not announced yet. Bid and blind messages below need
                // an earlier NewPlayer message for that id.
                players.TryGetValue(msg.IdPlayer, out player);
                switch (msg.Type)
                {
                    case ServerMsgType.PlayerNumber:
                        // Any count other than two returns here without scoring or saving.
                        NbPlayers = (int) msg.Value2;
                        // the results are clear if the starting hand is only two players heads up
                        if (NbPlayers != 2)
                            return;
                        break;
                    case ServerMsgType.CommunityCard:
                        // note when cards are played on the table
                        if (msg.Value == (int) GameStatus.Flop)
                            NoFlop = false;
                        break;
                    case ServerMsgType.Showdown:
                    case ServerMsgType.MoveMoneyToStake:
                    case ServerMsgType.MoveMoneyToStakeShared:
                        // note when the hand arrives at 'showdown'
                        NoShowdown = false;
                        break;
                    case ServerMsgType.NewMiniGame:
                        // start a new 'mini-game'
                        foreach (var p in players.Values)
                        {
                            p.MoneyBidTotal += p.MoneyBid;
                            p.MoneyBid = 0;
                        }
                        break;
                    case ServerMsgType.PlayerBid:
                        // note of the largest 'bids'
                        var money = player.MoneyBid + player.MoneyBidTotal;
                        // when the bid is superior to a threshold, compare it to the money the player has
                        var minMoney = (decimal) players.Values.Min(p => p.Money);
                        // With a smallest stack of 1000 and the default 0.7, a total above 700
                        // sets the flag.
                        if (money > minMoney*(decimal) Setting.ThresholdRaiseAndFoldPercentageofMoney)
                            RaiseAndFold = true;
                        break;
                    case ServerMsgType.PlayerBidCall:
                    case ServerMsgType.PlayerBidCheck:
                    case ServerMsgType.PlayerBidRaise:
                    case ServerMsgType.PlayerBet:
                    case ServerMsgType.PlayerAllIn:
                        // On the first round of betting and if no money is placed until then, check
                        // the amount of the current bid
                        if (player.MoneyBidTotal == 0 && player.MoneyBid <= firstBid)
                        {
                            // if the bid is superior to threshold, note it
                            if (msg.Value > firstBid*Setting.ThreadholdRaiseTooHighNumberOfBb)
                                FirstRaiseTooHigh = true;
                            // Checked only while no player has a running total. With the default
                            // 0.4, a raw bid above 4000 (0.4 after conversion) sets FirstBidHigh.
                            if (
                                players.Values.All(
                                    p => p.MoneyBidTotal == 0 &&
                                         ConvertValue(msg.Value) > Setting.ThreadholdFirstBidTooHighAmount))
                                FirstBidHigh = true;
                        }
                        player.MoneyBid = msg.Value;
                        // The log holds no PlayerBid message: each bid is written under its own type.
                        goto case ServerMsgType.PlayerBid;
                    case ServerMsgType.SmallBlind:
                    case ServerMsgType.PlayerBidFold:
                        player.MoneyBid = msg.Value;
                        break;
                    case ServerMsgType.BigBlind:
                        // The big blind is the reference for first-round raises. With 200 and the
                        // default 10, a first bid above 2000 sets FirstRaiseTooHigh. Before this
                        // message firstBid is 0.
                        firstBid = msg.Value;
                        player.MoneyBid = msg.Value;
                        break;
                    case ServerMsgType.PlayerAmountLost:
                    case ServerMsgType.PlayerAmountWon:
                        // The level comes from the last lost or won message, after conversion: 0
                        // for nothing, 1 up to 10, 2 up to 100, 3 above. For example, 250000 gives
                        // 25, which is level 2.
                        if (msg.Value == 0)
                            LostLevel = 0;
                        else
                        {
                            var value = ConvertValue(msg.Value);
                            if (value <= 10)
                                LostLevel = 1;
                            else if (value <= 100)
                                LostLevel = 2;
                            else
                                LostLevel = 3;
                        }
                        break;
                    case ServerMsgType.NewPlayer:
                        // Throws if the same id is announced twice.
                        players.Add(msg.PlayerData.Id, msg.PlayerData);
                        break;
                }
            }
            // The weights total 100 when every flag is set. NbPlayers and LostLevel are stored but
            // add nothing to the score.
            if (NoShowdown)
                Score += 20;
            if (NoFlop)
                Score += 20;
            if (RaiseAndFold)
                Score += 40;
            if (FirstBidHigh)
                Score += 10;
            if (FirstRaiseTooHigh)
                Score += 10;
            // save the result to the database
            Save();
        }

        private void Save()
        {
            using (var conn = Sql.GetConnection())
            {
                // The JSON holds Score, the flags, NbPlayers and LostLevel; JsonIgnore keeps
                // Setting and HandNumber out. Score is also written to its own column.
                var cmdUpdate = new SqlCommand("update hand set cheat = @pCheat, cheatScore = @pCheatScore where id = @pId",
                        conn);
                cmdUpdate.Parameters.Add("@pId", SqlDbType.BigInt).Value = HandNumber;
                cmdUpdate.Parameters.Add("@pCheat", SqlDbType.VarChar).Value = JsonConvert.SerializeObject(this);
                cmdUpdate.Parameters.Add("@pCheatScore", SqlDbType.Int).Value = Score;
                cmdUpdate.ExecuteNonQuery();
            }
        }

        /// <summary>
        ///     Send the result of the analysis by email to the configured addresses
        /// </summary>
        public void SendEmails()
        {
            // Failures, including the send, are logged and not rethrown. No score threshold is
            // checked here; mail goes out whenever at least one address is set.
            try
            {
                if (Setting.Emails != null && Setting.Emails.Count > 0)
                {
                    var msg = new System.Net.Mail.MailMessage();
                    // The sender is the default affiliate's profile.
                    var from = Member.Select(Settings.DefaultAffiliate).Profile;
                    msg.From = new System.Net.Mail.MailAddress(from.Email, from.NameOrUsername);
                    msg.Subject = string.Format("Cheat detection hand #{0} scored {1}", HandNumber, Score);
                    foreach (var email in Setting.Emails)
                        msg.To.Add(email);
                    var sb = new StringBuilder();
                    sb.AppendFormat("Cheat detection system " + version);
                    sb.AppendLine();
                    sb.AppendFormat("Hand #" + HandNumber);
                    sb.AppendLine();
                    sb.AppendFormat("Score " + Score);
                    msg.Body = sb.ToString();
                    using (var smtp = new System.Net.Mail.SmtpClient(SendEmail.SmtpServer))
                    using (msg)
                        smtp.Send(msg);
                }
            }
            catch (Exception ex)
            {
                ExceptionLog.Log("Cheat analysis email", ex);
            }
        }
    }
}
