// Start of the HTTP stand-ins (NetTeller, WebSite, Blockchain) for a try by hand, on the local addresses that the
// server's settings point at; the NetTeller stand-in stays unpaid.
using System;
using PokerGameServer;

namespace Stubs
{
    static class Program
    {
        /// <summary>
        /// Each line of standard input, "HASH ADDRESS SATOSHI", is a transaction that the blockchain stand-in
        /// knows; the end of standard input (or Ctrl+C) stops the stand-ins.
        /// </summary>
        static void Main()
        {
            using (new NetTeller.NetTellerStandIn(Prefix(Gateway.NetTellerUrl)))
            using (new WebSite.WebSiteStandIn(Prefix(Settings.EmailTemplates)))
            using (var blockchain = new Blockchain.BlockchainStandIn(Prefix(Settings.Get("_BlockchainUrl"))))
            {
                Console.WriteLine("Stand-ins started");
                string line;
                while ((line = Console.ReadLine()) != null)
                {
                    string[] tx = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                    if (tx.Length == 3)
                        blockchain.AddTransaction(tx[0], tx[1], long.Parse(tx[2]));
                }
            }
        }

        static string Prefix(string url)
        {
            return url.TrimEnd('/') + "/";
        }
    }
}
