using Microsoft.VisualStudio.TestTools.UnitTesting;

namespace PokerGameServer.UnitTests
{
    [TestClass]
    public class TestHand
    {
        [TestMethod]
        public void TestHandType()
        {
            // Omaha hand with three board cards and two hole cards: only three diamonds, so the best
            // hand is the pair of fives, not a flush.
            var hand = new Hand(VariantType.OMAHA)
            {
                PublicCards = { new Card(3, CardSuit.Diamond), new Card(5, CardSuit.Diamond), new Card(9, CardSuit.Club) },
                PlayerCards = { new Card(10, CardSuit.Diamond), new Card(5, CardSuit.Heart) }
            };
            hand.Analyse();
            Assert.AreEqual(HandType.Pair, hand.Type);
        }
    }
}
