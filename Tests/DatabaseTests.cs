/*
 * Runs the data layer's own methods against the test database and checks what comes back: account
 * lookup and creation, daily aggregates, gifts, deposits, transaction rollback and the settings
 * cache. Each test works on member ids from NewMemberId, which differ within a run and start from
 * a random point, so rows left by earlier runs rarely clash. No test deletes what it writes;
 * isolation comes from those fresh ids and from fresh settings keys.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.VisualStudio.TestTools.UnitTesting;

namespace PokerGameServer.UnitTests
{
    /// <summary>
    /// The T-SQL forms the files use, run by the files' own methods against the fresh test database.
    /// </summary>
    [TestClass]
    public class DatabaseTests
    {
        /// <summary>
        /// Starts between 700000 and 799999; NewMemberId increments before returning, so the first
        /// id handed out is at least 700001.
        /// </summary>
        private static int _lastId = 700000 + new Random().Next(100000);

        private static int NewMemberId()
        {
            // Interlocked keeps the ids distinct even if tests run in parallel.
            return Interlocked.Increment(ref _lastId);
        }

        [TestMethod]
        public void WaitForSqlReadyReturnsOnTheFileDatabase()
        {
            // Runs on a pool thread so that a database which never becomes ready fails the test
            // after 20 seconds instead of hanging it; Wait returns false on timeout.
            Assert.IsTrue(Task.Run(() => Sql.WaitForSqlReady()).Wait(TimeSpan.FromSeconds(20)));
        }

        [TestMethod]
        public void GetIdAccountDeclareIfBatchInsertsOnceThenFinds()
        {
            int idMember = NewMemberId();
            // The first call creates the account; a second call with the same key must return the
            // same id, and another currency must give a different one.
            int id = Account.GetIdAccount(idMember, Currency.USD, AccountType.Funds);
            Assert.IsTrue(id > 0);
            Assert.AreEqual(id, Account.GetIdAccount(idMember, Currency.USD, AccountType.Funds));
            Assert.AreNotEqual(id, Account.GetIdAccount(idMember, Currency.Euro, AccountType.Funds));

            var account = Account.Select(idMember, Currency.USD, AccountType.Funds, false);
            Assert.AreEqual(id, account.Id);
            Assert.AreEqual(idMember, account.IdMember);
            // A new account starts at a zero balance.
            Assert.AreEqual(0L, account.Amount);
        }

        [TestMethod]
        public void AggregateDataAddUpdatesElseInsertsOnRowcount()
        {
            int idMember = NewMemberId();
            AggregateData.Add(idMember, AggregateType.RingRakeReceive, 100, Currency.USD);
            // Two adds for the same member, type and currency must end up as one row of 100 + 250
            // = 350, so the second add updates rather than inserts.
            AggregateData.Add(idMember, AggregateType.RingRakeReceive, 250, Currency.USD);

            Dictionary<DateTime, long> byDate = null;
            var until = DateTime.UtcNow.AddSeconds(20);
            // Polls every 50 ms for up to 20 seconds, because the sum may not be readable as soon
            // as Add returns.
            while (DateTime.UtcNow < until)
            {
                byDate = AggregateData.GetByDate(AggregateType.RingRakeReceive, idMember, Currency.USD);
                if (byDate.Values.Sum() == 350) break;
                Thread.Sleep(50);
            }

            Assert.AreEqual(1, byDate.Count);
            Assert.AreEqual(350L, byDate.Values.Single());
            // The row's key is a date at midnight, so amounts are grouped per day.
            Assert.AreEqual(TimeSpan.Zero, byDate.Keys.Single().TimeOfDay);
        }

        [TestMethod]
        public void GiftCreateReturnsIdentityAndSelectReadsItBack()
        {
            int idMember = NewMemberId();
            var first = new Gift { IdMember = idMember, Type = GiftType.DepositBonus, Currency = Currency.USD, AmountTotal = 500, Provider = GiftProviderType.House };
            // The second gift leaves Provider unset; only the first gift's provider is checked
            // below.
            var second = new Gift { IdMember = idMember, Type = GiftType.RakeBack, Currency = Currency.Euro, AmountTotal = 700 };
            first.Create();
            second.Create();
            Assert.IsTrue(first.Id > 0);
            // Ids come from the table's identity, so the later gift has the larger one.
            Assert.IsTrue(second.Id > first.Id);

            var read = GiftEx.Select(second.Id);
            Assert.AreEqual(idMember, read.IdMember);
            Assert.AreEqual(GiftType.RakeBack, read.Type);
            Assert.AreEqual(Currency.Euro, read.Currency);
            // A new gift reads back with AmountRemaining equal to its AmountTotal of 700.
            Assert.AreEqual(700L, read.AmountRemaining);
            Assert.AreEqual(GiftProviderType.House, GiftEx.Select(first.Id).Provider);
        }

        [TestMethod]
        public void GiftSelectReadsDataAndExpiration()
        {
            // An expiration with nonzero seconds checks that the round trip keeps the time to the
            // second.
            var expiration = new DateTime(2030, 1, 2, 3, 4, 5);
            var gift = new Gift { IdMember = NewMemberId(), Type = GiftType.ForTournamentSatellite, Data = 42, Currency = Currency.USD, AmountTotal = 900, Expiration = expiration };
            gift.Create();

            var read = GiftEx.Select(gift.Id);
            Assert.AreEqual(42, read.Data);
            Assert.AreEqual(expiration, read.Expiration);
            Assert.AreEqual(expiration, GiftEx.Find(gift.IdMember).Single().Expiration);
        }

        [TestMethod]
        public void DepositFindTopNReturnsNewestFirst()
        {
            int idMember = NewMemberId();
            // Gateway ids include the member id and a counter, so each call inserts a distinct
            // deposit.
            long older = DepositAndWithdraw.Insert(idMember, 1000, Currency.IndianRupee, "g-" + idMember + "-1", "TestGateway");
            long newer = DepositAndWithdraw.Insert(idMember, 2000, Currency.IndianRupee, "g-" + idMember + "-2", "TestGateway");
            Assert.IsTrue(newer > older);

            // Find covers every deposit in the currency, so it is filtered to this member; the
            // order must be newest first, with newer before older.
            var mine = DepositAndWithdraw.Find(Currency.IndianRupee).Where(d => d.IdMember == idMember).ToList();
            CollectionAssert.AreEqual(new[] { newer, older }, mine.Select(d => d.Id).ToArray());
            Assert.AreEqual(2000L, mine[0].Amount);
            Assert.AreEqual("g-" + idMember + "-2", mine[0].GatewayId);
            // The stored date is compared against UtcNow within five minutes.
            Assert.IsTrue(Math.Abs((DateTime.UtcNow - mine[0].Date).TotalMinutes) < 5);
        }

        [TestMethod]
        public void TransactionProcessFailingLineRollsBackTheWholeMovement()
        {
            int idMember = NewMemberId();
            int idAccount = Account.GetIdAccount(idMember, Currency.USD, AccountType.Funds);
            var lines = new List<TransactionLine>
            {
                new TransactionLine { IdAccount = idAccount, Amount = 100, Type = TransactionLineType.Deposit, IdMember = idMember },
                // No such account: its balance is null and the transactions row is refused.
                new TransactionLine { IdAccount = -1, Amount = -100, Type = TransactionLineType.Deposit, IdMember = idMember }
            };
            // The second line's failure must throw InvalidOperationException and undo the first
            // line's +100 as well.
            Assert.ThrowsException<InvalidOperationException>(() => Transaction.Process(lines, Currency.USD, TransactionLineType.Deposit, 0));
            Assert.AreEqual(0L, Account.Select(idAccount).Amount);

            // With a real second account, the same two lines go through and get ids in line order.
            lines[1].IdAccount = Account.GetIdAccount(idMember, Currency.USD, AccountType.CashOnTable);
            Transaction.Process(lines, Currency.USD, TransactionLineType.Deposit, 0);
            Assert.IsTrue(lines[1].Id > lines[0].Id);
            // The +100 lands on the funds account; the -100 went to the CashOnTable account.
            Assert.AreEqual(100L, Account.Select(idAccount).Amount);
        }

        [TestMethod]
        public void SettingsGetReturnsTheValueUpdateWrote()
        {
            // A new key for every call, so earlier runs leave no value behind.
            var key = "_DbTest" + NewMemberId();
            Settings.Update(key, "first");
            Assert.AreEqual("first", Settings.Get(key));
            Settings.Update(key, "second");
            Assert.AreEqual("second", Settings.Get(key));
        }

        [TestMethod]
        public void SettingsCacheRemoveMakesTheNextReadReload()
        {
            var key = "_DbTest" + NewMemberId();
            Settings.Update(key, "old");
            // Passing false writes the value without refreshing the cache, so Get still returns
            // "old" until CacheRemove.
            Settings.Update(key, "new", false);
            Assert.AreEqual("old", Settings.Get(key));
            // What the admin's SettingsCacheRemove message runs.
            Settings.CacheRemove();
            Assert.AreEqual("new", Settings.Get(key));
        }
    }
}
