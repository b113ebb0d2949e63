using Microsoft.VisualStudio.TestTools.UnitTesting;

namespace PokerGameServer.UnitTests
{
    [TestClass]
    public class TestAutoBlocking
    {
        [TestMethod]
        public void TestAutoBlocking1()
        {
            var ip1 = "IpAddress1";
            // Settings are loaded before the flag is forced on, so the load cannot switch blocking
            // off again.
            Settings.LoadAndParse();
            Settings.AutoBlockingIpWebEnable = true;

            // For ip1 the first five reports stay unblocked; the sixth, whatever its text, returns
            // true and later ones stay blocked.
            Assert.IsFalse(AutoBlocking.ReportEntry(AutoBlocking.Vault.IpWeb, ip1, "a"));
            Assert.IsFalse(AutoBlocking.ReportEntry(AutoBlocking.Vault.IpWeb, ip1, "a"));
            Assert.IsFalse(AutoBlocking.ReportEntry(AutoBlocking.Vault.IpWeb, ip1, "a"));
            Assert.IsFalse(AutoBlocking.ReportEntry(AutoBlocking.Vault.IpWeb, ip1, "b"));
            Assert.IsFalse(AutoBlocking.ReportEntry(AutoBlocking.Vault.IpWeb, ip1, "b"));
            Assert.IsTrue (AutoBlocking.ReportEntry(AutoBlocking.Vault.IpWeb, ip1, "b"));
            Assert.IsTrue (AutoBlocking.ReportEntry(AutoBlocking.Vault.IpWeb, ip1, "c"));
            Assert.IsTrue (AutoBlocking.ReportEntry(AutoBlocking.Vault.IpWeb, ip1, "a"));
            // The IpGame vault keeps its own count, so the same address is not blocked there.
            Assert.IsFalse(AutoBlocking.ReportEntry(AutoBlocking.Vault.IpGame, ip1, "a"));

            var ip2 = "IpAddress2";
            // Nine reports here end blocked only on the ninth, while ip1 was blocked at its sixth,
            // so the threshold is not a plain count of reports.
            Assert.IsFalse(AutoBlocking.ReportEntry(AutoBlocking.Vault.IpWeb, ip2, "a"));
            Assert.IsFalse(AutoBlocking.ReportEntry(AutoBlocking.Vault.IpWeb, ip2, "b"));
            Assert.IsFalse(AutoBlocking.ReportEntry(AutoBlocking.Vault.IpWeb, ip2, "c"));
            Assert.IsFalse(AutoBlocking.ReportEntry(AutoBlocking.Vault.IpWeb, ip2, "d"));
            Assert.IsFalse(AutoBlocking.ReportEntry(AutoBlocking.Vault.IpWeb, ip2, "d"));
            Assert.IsFalse(AutoBlocking.ReportEntry(AutoBlocking.Vault.IpWeb, ip2, "d"));
            Assert.IsFalse(AutoBlocking.ReportEntry(AutoBlocking.Vault.IpWeb, ip2, "c"));
            Assert.IsFalse(AutoBlocking.ReportEntry(AutoBlocking.Vault.IpWeb, ip2, "b"));
            Assert.IsTrue (AutoBlocking.ReportEntry(AutoBlocking.Vault.IpWeb, ip2, "b"));
        }
    }
}
