// Base of the small HTTP stand-ins under stubs/ (NetTeller, WebSite, Blockchain): one listener, each request answered by Answer.
using System;
using System.Net;
using System.Text;

namespace Stubs
{
    public abstract class HttpStandIn : IDisposable
    {
        readonly HttpListener _listener = new HttpListener();

        /// <summary>Listens on prefix, e.g. "http://127.0.0.1:8091/".</summary>
        protected HttpStandIn(string prefix)
        {
            _listener.Prefixes.Add(prefix);
            _listener.Start();
            _listener.BeginGetContext(OnRequest, null);
        }

        /// <summary>The body of the reply to the request, and its content type.</summary>
        protected abstract string Answer(HttpListenerContext context, out string contentType);

        void OnRequest(IAsyncResult ar)
        {
            HttpListenerContext context;
            try { context = _listener.EndGetContext(ar); }
            catch (Exception) { return; }
            _listener.BeginGetContext(OnRequest, null);
            string contentType;
            byte[] body = Encoding.UTF8.GetBytes(Answer(context, out contentType));
            context.Response.ContentType = contentType;
            context.Response.OutputStream.Write(body, 0, body.Length);
            context.Response.Close();
        }

        public void Dispose()
        {
            _listener.Close();
        }
    }
}
