/*
 * Checks that an Omaha hand, with three diamonds on the board and two in the player's cards, is
 * analysed as a flush.
 */
using Microsoft.VisualStudio.TestTools.UnitTesting;

namespace PokerGameServer.UnitTests
{
    [TestClass]
    public class TestHand
    {
        [TestMethod]
        public void TestHandType()
        {
            var hand = new Hand(VariantType.OMAHA)
            {
                PublicCards = { new Card(3, CardSuit.Diamond), new Card(5, CardSuit.Diamond), new Card(9, CardSuit.Diamond) },
                PlayerCards = { new Card(10, CardSuit.Diamond), new Card(7, CardSuit.Diamond) }
            };
            // Type is read only after Analyse has run on the cards.
            hand.Analyse();
            Assert.AreEqual(HandType.Flush, hand.Type);
        }
    }
}
