using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Microsoft.VisualStudio.TestTools.UnitTesting;

namespace PokerGameServer.UnitTests
{
    /// <summary>
    /// Money jobs through PokerEngine.ProcessClientMessage (test mode archives what each member is
    /// sent) or the library calls the web site makes.
    /// </summary>
    [TestClass]
    public class MoneyTests
    {
        [TestInitialize]
        public void Init()
        {
            PokerEngine.TestMode = true;
        }

        static MemberConnection NewMember(string ip = "127.0.0.1")
        {
            string name = "money" + Guid.NewGuid().ToString("N").Substring(0, 10);
            string error;
            Member m = Member.CreateAccount(new MemberProfile { Username = name, Email = name + "@example.com", Password = "pw" }, ip, out error);
            Assert.IsNotNull(m, error);
            MemberConnection member = MemberConnection.Select(m.Id, new CommunicationProtocol());
            PokerEngine.Current.Members[m.Id] = member;
            return member;
        }

        static void Fund(Member member, long amount, Currency currency)
        {
            Transaction.Deposit(member.Id, amount, currency, Guid.NewGuid().ToString("N"), "test");
        }

        static ServerMsg Process(MemberConnection member, ClientMsg msg, ServerMsgType replyType)
        {
            member._TestMsgArchive?.Clear();
            PokerEngine.Current.ProcessClientMessage(member, msg);
            return member._TestMsgArchive?.ToArray().OfType<ServerMsg>().LastOrDefault(m => m.Type == replyType);
        }

        /// <summary>Waits (at most 10 s) until the condition holds: aggregates and file moves run on other threads.</summary>
        static bool WaitFor(Func<bool> condition)
        {
            for (int i = 0; i < 200 && !condition(); i++)
                Thread.Sleep(50);
            return condition();
        }

        [TestMethod]
        public void SendMoneyToAnotherPlayer()
        {
            Settings.All["_TransferP2PDailyLimit"] = "500000";
            MemberConnection from = NewMember(), to = NewMember();
            Fund(from, 300000, Currency.USD);
            Func<string, long, ServerMsg> send = (user, amount) => Process(from, new ClientMsg
            {
                Type = ClientMsgType.PlayerSendMoney, Str1 = user, Value = amount, Value2 = (int)Currency.USD, Str2 = "thanks"
            }, ServerMsgType.TransferError);

            Assert.AreEqual(0, send(to.Profile.Username, 100000).Value);
            Assert.AreEqual(200000, from.Balance(Currency.USD));
            Assert.AreEqual(100000, to.Balance(Currency.USD));
            Assert.AreEqual("thanks", Transfer.Find(Currency.USD, to.Id).Single().Note);

            Assert.AreEqual("Cannot transfer to yourself", send(from.Profile.Username, 1000).Text);
            Assert.AreEqual("Insuficient funds", send(to.Profile.Username, 250000).Text);
            Assert.IsNull(send(to.Profile.Username, 450000), "over the daily limit: no transfer reply");
            Assert.AreEqual((long)Error.TransferDailyLimit, from._TestMsgArchive.OfType<ServerMsg>().Single(m => m.Type == ServerMsgType.Error).Value);
            Assert.AreEqual(200000, from.Balance(Currency.USD));
            Assert.AreEqual(1, Transfer.Find(Currency.USD, from.Id).Count);
        }

        [TestMethod]
        public void TdsTransferAndPreview()
        {
            Settings.All["_TDSTaxPercentageTag"] = "0.1";
            Settings.All["_TDSTaxFreeTag"] = "10000";
            MemberConnection member = NewMember();
            Fund(member, 50000, Currency.TDSFunds);

            ServerMsg preview = Process(member, new ClientMsg { Type = ClientMsgType.PlayerTransferCalc, Value = 20000 }, ServerMsgType.PlayerTransferCalc);
            Assert.AreEqual(2000, preview.Value2);
            ServerMsg done = Process(member, new ClientMsg { Type = ClientMsgType.PlayerTransferError, Value = 20000 }, ServerMsgType.PlayerTransferError);
            Assert.AreEqual(Error.NoError, done.ErrorCode);
            Assert.AreEqual(30000, member.Balance(Currency.TDSFunds));
            Assert.AreEqual(18000, member.Balance(Currency.TDSCashout));
            Assert.AreEqual(2000, TDSTransfer.Find(DateTime.UtcNow.AddDays(-1), DateTime.UtcNow.AddDays(1)).Single(t => t.IdMember == member.Id).AmountRetained);
            Assert.AreEqual(Error.TDSAccountInsuficient, Process(member, new ClientMsg { Type = ClientMsgType.PlayerTransferError, Value = 40000 }, ServerMsgType.PlayerTransferError).ErrorCode);
        }

        [TestMethod]
        public void BitcoinWithdrawalBooksTheAddress()
        {
            MemberConnection member = NewMember();
            Fund(member, 5000000, Currency.Bitcoin);
            ServerMsg reply = Process(member, new ClientMsg
            {
                Type = ClientMsgType.PlayerRequestWithdraw, Value = 2000000, Value2 = (int)Currency.Bitcoin, Str1 = "1BoatSLRHtKNngkdXEeobR76b53LETtpyT"
            }, ServerMsgType.WithdrawCompleted);

            Assert.IsTrue(reply.Value > 0, reply.Text);
            Assert.IsNull(reply.Text);
            Assert.AreEqual(3000000, member.Balance(Currency.Bitcoin));
            DepositAndWithdraw row = DepositAndWithdraw.Find(member.Id, DateTime.UtcNow.AddDays(-1), DateTime.UtcNow.AddDays(1), Currency.Bitcoin).Single(d => d.Id == reply.Value);
            Assert.AreEqual(-2000000, row.Amount);
            Assert.AreEqual("1BoatSLRHtKNngkdXEeobR76b53LETtpyT", row.GatewayId);

            reply = Process(member, new ClientMsg { Type = ClientMsgType.PlayerRequestWithdraw, Value = Settings.BitcoinFee, Value2 = (int)Currency.Bitcoin, Str1 = "x" }, ServerMsgType.WithdrawCompleted);
            Assert.AreEqual(0, reply.Value);
            Assert.AreEqual("Currency not supported for withdraw", Process(member, new ClientMsg { Type = ClientMsgType.PlayerRequestWithdraw, Value = 2000000, Value2 = (int)Currency.USD }, ServerMsgType.WithdrawCompleted).Text);
        }
    }
}
