using Microsoft.VisualStudio.TestTools.UnitTesting;
using PocketCommon;
using PocketCommon.Server.Rules.RulesDefinition;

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
                PublicCards = { new Card(3, CardSuit.DIAMOND), new Card(5, CardSuit.DIAMOND), new Card(9, CardSuit.CLUB) },
                PlayerCards = { new Card(10, CardSuit.DIAMOND), new Card(5, CardSuit.HEART) }
            };
            hand.Analyse();
            Assert.AreEqual(HandType.Pair, hand.Type);
        }
    }
}
