/*
 * Sets the TDS percentage to 0.1 and the tax-free threshold to 10000 in Settings.All. It then
 * checks ComputeAmountToRetained for zero, for amounts below, at and above the threshold, and for
 * negative amounts.
 */
using Microsoft.VisualStudio.TestTools.UnitTesting;
using PokerGameServer;

namespace PokerGameServer.UnitTests
{
    [TestClass]
    public class TestTDS
    {
        [TestMethod]
        public void TestComputeTDS()
        {
            Settings.All[Settings.TDSTaxPercentageTag] = "0.1";
            Settings.All[Settings.TDSTaxFreeTag] = "10000";

            // For euros, GameRounding brings 1001 down to 1000.
            Assert.AreEqual(1000, Formatting.GameRounding(Currency.EURO, false, 1001));

            Assert.AreEqual(0, TDSTransfer.ComputeAmountToRetained(0));
            Assert.AreEqual(0, TDSTransfer.ComputeAmountToRetained(1000));
            Assert.AreEqual(0, TDSTransfer.ComputeAmountToRetained(9999));
            // From the threshold on, 10% is retained, kept to a multiple of 100 in these cases:
            // 10100 gives 1000 and 19900 gives 1900.
            Assert.AreEqual(1000, TDSTransfer.ComputeAmountToRetained(10000));
            Assert.AreEqual(1000, TDSTransfer.ComputeAmountToRetained(10010));
            Assert.AreEqual(1000, TDSTransfer.ComputeAmountToRetained(10100));
            Assert.AreEqual(1900, TDSTransfer.ComputeAmountToRetained(19900));

            // Negative amounts retain nothing.
            Assert.AreEqual(0, TDSTransfer.ComputeAmountToRetained(-1000));
            Assert.AreEqual(0, TDSTransfer.ComputeAmountToRetained(-10000));
            Assert.AreEqual(0, TDSTransfer.ComputeAmountToRetained(-100000));
        }
    }
}
