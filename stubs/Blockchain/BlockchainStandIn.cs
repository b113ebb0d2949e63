// Stand-in for the blockchain query service: answers /q/txresult/{hash}/{address} from the transactions it is given.
using System;
using System.Collections.Concurrent;
using System.Net;

namespace Blockchain
{
    /// <summary>
    /// Listens on prefix (e.g. "http://127.0.0.1:8091/"); GET q/txresult/{hash}/{address} answers the
    /// satoshi that the added transactions of that hash paid to that address, as a plain integer
    /// (0 when none), like the real service.
    /// </summary>
    public class BlockchainStandIn : Stubs.HttpStandIn
    {
        readonly ConcurrentDictionary<string, long> _received = new ConcurrentDictionary<string, long>();

        public BlockchainStandIn(string prefix) : base(prefix)
        {
        }

        /// <summary>Records that transaction hash paid satoshi to address.</summary>
        public void AddTransaction(string hash, string address, long satoshi)
        {
            _received.AddOrUpdate(hash + "/" + address, satoshi, (key, old) => old + satoshi);
        }

        protected override string Answer(HttpListenerContext context, out string contentType)
        {
            string path = context.Request.Url.AbsolutePath;
            int start = path.IndexOf("/q/txresult/", StringComparison.Ordinal);
            long satoshi = 0;
            if (start < 0)
                context.Response.StatusCode = 404;
            else
                _received.TryGetValue(Uri.UnescapeDataString(path.Substring(start + "/q/txresult/".Length)), out satoshi);
            contentType = "text/plain";
            return satoshi.ToString();
        }
    }
}
