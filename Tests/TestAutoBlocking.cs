/*
 * Feeds AutoBlocking.ReportEntry fixed sequences of reports for two addresses in the IpWeb vault
 * and checks on which call it starts returning true. Blocking for IpWeb is switched on through the
 * stored settings at the start and off again at the end.
 */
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
            // The flag is stored as a setting: blocking saves the list with Settings.Update, which
            // reloads every setting and would switch a flag set only in memory off again.
            Settings.Update(Settings.AutoBlockingIpWebEnableTag, "True");

            // For ip1, three "a" reports and then two "b" reports return false, and the sixth
            // report (a third "b") is the first to return true. The two reports after it, with "c"
            // and "a", also return true.
            Assert.IsFalse(AutoBlocking.ReportEntry(AutoBlocking.Vault.IpWeb, ip1, "a"));
            Assert.IsFalse(AutoBlocking.ReportEntry(AutoBlocking.Vault.IpWeb, ip1, "a"));
            Assert.IsFalse(AutoBlocking.ReportEntry(AutoBlocking.Vault.IpWeb, ip1, "a"));
            Assert.IsFalse(AutoBlocking.ReportEntry(AutoBlocking.Vault.IpWeb, ip1, "b"));
            Assert.IsFalse(AutoBlocking.ReportEntry(AutoBlocking.Vault.IpWeb, ip1, "b"));
            Assert.IsTrue (AutoBlocking.ReportEntry(AutoBlocking.Vault.IpWeb, ip1, "b"));
            Assert.IsTrue (AutoBlocking.ReportEntry(AutoBlocking.Vault.IpWeb, ip1, "c"));
            Assert.IsTrue (AutoBlocking.ReportEntry(AutoBlocking.Vault.IpWeb, ip1, "a"));
            // The same address reported in the IpGame vault returns false, so its IpWeb history
            // does not carry over to another vault.
            Assert.IsFalse(AutoBlocking.ReportEntry(AutoBlocking.Vault.IpGame, ip1, "a"));

            var ip2 = "IpAddress2";
            // For ip2, eight reports mixing four values (a, b, c, d, d, d, c, b) all return false,
            // even with "d" sent three times in a row. The ninth report, a third "b", is the first
            // true.
            Assert.IsFalse(AutoBlocking.ReportEntry(AutoBlocking.Vault.IpWeb, ip2, "a"));
            Assert.IsFalse(AutoBlocking.ReportEntry(AutoBlocking.Vault.IpWeb, ip2, "b"));
            Assert.IsFalse(AutoBlocking.ReportEntry(AutoBlocking.Vault.IpWeb, ip2, "c"));
            Assert.IsFalse(AutoBlocking.ReportEntry(AutoBlocking.Vault.IpWeb, ip2, "d"));
            Assert.IsFalse(AutoBlocking.ReportEntry(AutoBlocking.Vault.IpWeb, ip2, "d"));
            Assert.IsFalse(AutoBlocking.ReportEntry(AutoBlocking.Vault.IpWeb, ip2, "d"));
            Assert.IsFalse(AutoBlocking.ReportEntry(AutoBlocking.Vault.IpWeb, ip2, "c"));
            Assert.IsFalse(AutoBlocking.ReportEntry(AutoBlocking.Vault.IpWeb, ip2, "b"));
            Assert.IsTrue (AutoBlocking.ReportEntry(AutoBlocking.Vault.IpWeb, ip2, "b"));
            // The flag is stored as False again, so later tests do not start with IpWeb blocking
            // on.
            Settings.Update(Settings.AutoBlockingIpWebEnableTag, "False");
        }
    }
}
