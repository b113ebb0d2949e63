// Stand-in for the web site's e-mail templates (/emails/*.aspx): builds each page from the query it gets.
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Web;

namespace WebSite
{
    /// <summary>
    /// Listens on prefix (e.g. "http://127.0.0.1:8091/"); a GET of /emails/Name.aspx?k=v... returns an HTML
    /// page titled "Name", with meta EmailFrom = SkinName, one line "k: v" per query value in the body,
    /// and an &lt;img src="v"&gt; for the "img" value.
    /// </summary>
    public class WebSiteStandIn : Stubs.HttpStandIn
    {

        public WebSiteStandIn(string prefix) : base(prefix)
        {
        }

        protected override string Answer(HttpListenerContext context, out string contentType)
        {
            var query = context.Request.QueryString;
            var page = new StringBuilder();
            page.AppendFormat("<html><head><title>{0}</title>", HttpUtility.HtmlEncode(Path.GetFileNameWithoutExtension(context.Request.Url.AbsolutePath)));
            page.AppendFormat("<meta name=\"EmailFrom\" content=\"{0}\" /></head><body>", HttpUtility.HtmlEncode(query["SkinName"]));
            foreach (string key in query.AllKeys)
                page.AppendFormat("<p>{0}: {1}</p>", HttpUtility.HtmlEncode(key), HttpUtility.HtmlEncode(query[key]));
            if (query["img"] != null)
                page.AppendFormat("<img src=\"{0}\" />", HttpUtility.HtmlEncode(query["img"]));
            page.Append("</body></html>");
            contentType = "text/html; charset=utf-8";
            return page.ToString();
        }
    }
}
