/*
 * Checks Table's seat-order helpers on tables filled from seat 0 upward. Also provides extension
 * helpers that find the occupied seats and start a hand at every table of a tournament, with the
 * lowest occupied seat as dealer.
 */
using System.Collections.Generic;
using System.Linq;
using Microsoft.VisualStudio.TestTools.UnitTesting;

namespace PokerGameServer.UnitTests
{
    [TestClass]
    public class TestBalanceTable
    {
        [TestMethod]
        public void TestFindPlayerBeforeDealer()
        {
            var table = new Table();
            table.Seats[0] = new Player() { Name = "A" };//0
            table.Seats[1] = new Player() { Name = "B" };//1
            table.Seats[2] = new Player() { Name = "C" };//2
            table.Seats[3] = new Player() { Name = "D" };//3

            // With seats 0 to 3 occupied, the player found is the one in the seat just below the
            // dealer. Dealer 0 wraps to seat 3 (D), so the search goes around the table.
            table.SeatDealer = 1;
            Assert.AreEqual("A",table.FindPlayerBeforeDealer().Name);
            table.SeatDealer = 2;
            Assert.AreEqual("B",table.FindPlayerBeforeDealer().Name);
            table.SeatDealer = 3;
            Assert.AreEqual("C",table.FindPlayerBeforeDealer().Name);
            table.SeatDealer = 0;
            Assert.AreEqual("D",table.FindPlayerBeforeDealer().Name);


        }

        [TestMethod]
        public void TestIsPlayerBeforeDealerByAtMax()
        {
            var table = new Table();
            table.Seats[0] = new Player() { Name = "A" };//0
            table.Seats[1] = new Player() { Name = "B" };//1
            table.Seats[2] = new Player() { Name = "C" };//2
            table.Seats[3] = new Player() { Name = "D" };//3
            table.Seats[4] = new Player() { Name = "E" };//4
            table.Seats[5] = new Player() { Name = "F" };//5

            // Counting backward from dealer seat 1 across six seats: seat 0 is 1 seat before, seat
            // 5 is 2, seat 4 is 3, seat 3 is 4, and seat 2 is 5.
            table.SeatDealer = 1;

            // C in seat 2 is 5 seats before the dealer, so only a maximum of 5 returns true.
            Assert.IsFalse(table.IsPlayerBeforeDealerByAtMax(table.Seats[2],1));
            Assert.IsFalse(table.IsPlayerBeforeDealerByAtMax(table.Seats[2],2));
            Assert.IsFalse(table.IsPlayerBeforeDealerByAtMax(table.Seats[2],3));
            Assert.IsFalse(table.IsPlayerBeforeDealerByAtMax(table.Seats[2],4));
            Assert.IsTrue (table.IsPlayerBeforeDealerByAtMax(table.Seats[2],5));

            Assert.IsTrue(table.IsPlayerBeforeDealerByAtMax(table.Seats[0],1));
            Assert.IsTrue(table.IsPlayerBeforeDealerByAtMax(table.Seats[0],2));
            Assert.IsTrue(table.IsPlayerBeforeDealerByAtMax(table.Seats[0],3));

            // The dealer's own seat is not counted as before the dealer.
            Assert.IsFalse(table.IsPlayerBeforeDealerByAtMax(table.Seats[1],1));

            // F in seat 5 is 2 seats before the dealer: false with a maximum of 1, true with 2 or
            // 3.
            Assert.IsFalse(table.IsPlayerBeforeDealerByAtMax(table.Seats[5],1));
            Assert.IsTrue(table.IsPlayerBeforeDealerByAtMax(table.Seats[5],2));
            Assert.IsTrue(table.IsPlayerBeforeDealerByAtMax(table.Seats[5],3));
        }
    }

    public static class TableExtention
    {
        public static Player FirstNonEmptySeat(this Table t)
        {
            // First throws InvalidOperationException when every seat is null.
            return t.Seats.First(s => s != null);
        }
        public static List<Player> NonEmptySeats(this Table t)
        {
            // Builds a new list in seat-index order on each call, skipping null seats.
            return t.Seats.Where(s => s != null).ToList();
        }

        public static void SetDealer(this Tournament tour)
        {
            // This single list is passed to StartHandWithDealer for every table and is not used
            // afterward.
            var l = new List<ServerMsg>();

            // for each table
            foreach (var table in tour.GetTables())
            {
                // put first seated player as dealer
                table.PlayersPlaying = new ConcurrentList<Player>(table.NonEmptySeats());
                table.StartHandWithDealer(table.FirstNonEmptySeat(),l);
            }
        }
    }
}
