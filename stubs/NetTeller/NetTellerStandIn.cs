// Stand-in for the NETeller payment service: answers unpaid unless the test sets Paid.
using System;
using System.IO;
using System.Net;
using System.Text;
using Newtonsoft.Json.Linq;

namespace NetTeller
{
    /// <summary>
    /// Listens on prefix (e.g. "http://127.0.0.1:8090/netteller/"); each POSTed payment request
    /// (kept in LastRequest) gets {"Paid":false,"Error":1,"Message":...}, or {"Paid":true,"Id":...} when Paid.
    /// </summary>
    public class NetTellerStandIn : IDisposable
    {
        readonly HttpListener _listener = new HttpListener();
        int _lastId;

        public bool Paid { get; set; }
        public JObject LastRequest { get; private set; }

        public NetTellerStandIn(string prefix)
        {
            _listener.Prefixes.Add(prefix);
            _listener.Start();
            _listener.BeginGetContext(OnRequest, null);
        }

        void OnRequest(IAsyncResult ar)
        {
            HttpListenerContext context;
            try { context = _listener.EndGetContext(ar); }
            catch (Exception) { return; }
            _listener.BeginGetContext(OnRequest, null);
            using (StreamReader reader = new StreamReader(context.Request.InputStream))
                LastRequest = JObject.Parse(reader.ReadToEnd());
            JObject reply = Paid
                ? new JObject { ["Paid"] = true, ["Id"] = "NT" + ++_lastId }
                : new JObject { ["Paid"] = false, ["Error"] = 1, ["Message"] = "Payment refused" };
            byte[] body = Encoding.UTF8.GetBytes(reply.ToString());
            context.Response.ContentType = "application/json";
            context.Response.OutputStream.Write(body, 0, body.Length);
            context.Response.Close();
        }

        public void Dispose()
        {
            _listener.Close();
        }
    }
}
