// Stand-in for the NETeller payment service: answers unpaid unless the test sets Paid.
using System;
using System.IO;
using System.Net;
using Newtonsoft.Json.Linq;

namespace NetTeller
{
    /// <summary>
    /// Listens on prefix (e.g. "http://127.0.0.1:8090/netteller/"); each POSTed payment request
    /// (kept in LastRequest) gets {"Paid":false,"Error":1,"Message":...}, or {"Paid":true,"Id":...} when Paid.
    /// </summary>
    public class NetTellerStandIn : Stubs.HttpStandIn
    {
        int _lastId;

        public bool Paid { get; set; }
        public JObject LastRequest { get; private set; }

        public NetTellerStandIn(string prefix) : base(prefix)
        {
        }

        protected override string Answer(HttpListenerContext context, out string contentType)
        {
            using (StreamReader reader = new StreamReader(context.Request.InputStream))
                LastRequest = JObject.Parse(reader.ReadToEnd());
            JObject reply = Paid
                ? new JObject { ["Paid"] = true, ["Id"] = "NT" + ++_lastId }
                : new JObject { ["Paid"] = false, ["Error"] = 1, ["Message"] = "Payment refused" };
            contentType = "application/json";
            return reply.ToString();
        }
    }
}
