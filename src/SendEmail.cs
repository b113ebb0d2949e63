/*
 * Builds and sends emails from HTML templates fetched over the web. SendToMember resolves the
 * member's skin. GetMessage downloads the template and derives the sender, subject, reply-to,
 * blind copies and a cancel flag from its title and meta tags. The core Send then delivers the
 * message. It tries LumiSoft's smart-host client when the server setting is localhost, and falls
 * back to System.Net.Mail on failure codes; after a success, the remaining recipients get a second
 * send. On machines named DEV-PC messages are only saved, never sent.
 */
using System;
using System.Net;
using System.Net.Mail;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;
using System.Configuration;
using LumiSoft.Net.SMTP.Client;

namespace PokerGameServer
{
  public static class SendEmail
  {
    /// <summary>
    /// Reads "_SmtpServer" from Settings on every access and returns "localhost" when the value is
    /// blank.
    /// </summary>
    public static string SmtpServer
    {
      get
      {
        string smtp = Settings.Get("_SmtpServer");
        return !string.IsNullOrWhiteSpace(smtp) ? smtp : "localhost";
      }
    }

    public static SendMailStatus SendToMember(string url, Member member, out string error, bool bccAdmin = false)
    {
      Skin skin = Skin.Cache(member.IdSkin);
      return Send(url, new MailAddress(member.Profile.Email, member.Profile.NameOrUsername), skin, out error, bccAdmin);
    }

    /// <summary>
    /// Any exception thrown while building or sending is reported as ErrorWeb, with the exception
    /// text in error. Otherwise error carries the text from the inner Send.
    /// </summary>
    static SendMailStatus Send(string url, MailAddress to, Skin skin, out string error, bool bccAdmin = false)
    {
      error = "Internal Error";
      try
      {
        MailMessage message = GetMessage(url, skin);
        message.To.Add(to);
        if (bccAdmin)
          message.Bcc.Add(ConfigurationManager.AppSettings["AdminEmail"]);
        return Send(message, out error);
      }
      catch (Exception ex)
      {
        error = "Cannot download email content: " + ex.Message;
        ExceptionLog.Log(String.Format("Error while download email template {0}", url), ex);
        return SendMailStatus.ErrorWeb;
      }
    }

    static SendMailStatus Send(MailMessage message)
    {
      string msgForLog;
      return Send(message, out msgForLog);
    }

    public static SendMailStatus Send(MailMessage message, out string msgReturned)
    {
      if (message == null)
      {
        msgReturned = "Mail message is empty [Internal Error]";
        return SendMailStatus.ErrorWeb;
      }

      // GetMessage adds this header when the template carries a cancel meta tag.
      if (message.Headers["cancel"] != null)
      {
        msgReturned = "Message has been marked as canceled";
        return SendMailStatus.ErrorCancel;
      }

      msgReturned = string.Empty;
      SendMailStatus result = SendMailStatus.ErrorInternal;

      // development machine: just save in cache
      if (Environment.MachineName.StartsWith("DEV-PC"))
      {
        MessageExt.Save(message);
        return SendMailStatus.Ok;
      }

      if (SmtpServer == "localhost")
      {
        try
        {
          // The smart host's integer reply is cast straight to SendMailStatus, and the check below
          // reads it as an SMTP-style reply code.
          result = (SendMailStatus)SmtpClientEx.QuickSendSmartHost(ConfigurationManager.AppSettings["DomainEmailHello"] ?? Settings.DomainName, message, ref msgReturned);
        }
        catch (Exception ex)
        {
          result = SendMailStatus.Exception;
          ExceptionLog.Log(String.Format("Error while sending email {0}: {1}", message.To[0].Address, msgReturned), ex);
          Console.WriteLine(ex.Message);
        }
      }

      int resultCode = (int)result;
      // Negative codes, any 4xx code and 500 to 503 count as failures and trigger one retry
      // through System.Net.Mail. The status then becomes Ok or ErrorSystemMailFailedToSend.
      if (resultCode < 0 || (resultCode >= 400 && resultCode <= 499) || (resultCode >= 500 && resultCode <= 503))
      {
        try
        {
          using (SmtpClient client = new SmtpClient(SmtpServer))
            client.Send(message);
          result = SendMailStatus.Ok;
        }
        catch (Exception ex)
        {
          result = SendMailStatus.ErrorSystemMailFailedToSend;
          Console.WriteLine(ex.Message);
          ExceptionLog.Log(String.Format("Failed to send email with original code: {0}. SMTP: {1}", resultCode, SmtpServer), ex);
        }
      }
      else
      {
        // Removes the first To address so the second send reaches only the remaining To, CC and
        // Bcc recipients. The message is changed in place, and a failure here is only logged and
        // leaves the result as it is.
        message.To.RemoveAt(0);
        if (message.To.Count + message.CC.Count + message.Bcc.Count > 0)
        {
          try
          {
            using (SmtpClient client = new SmtpClient(SmtpServer))
              client.Send(message);
          }
          catch (Exception ex)
          {
            ExceptionLog.Log(String.Format("Failed to send email to the other recipients. SMTP: {0}", SmtpServer), ex);
          }
        }
      }

      return result;
    }

    public static void SendToAdmin(string title, string body)
    {
      try
      {
        MailMessage message = new MailMessage();
        MemberProfile p = Member.Select(Settings.DefaultAffiliate).Profile;
        message.From = new MailAddress(p.Email, p.NameOrUsername);
        message.Subject = title;
        message.To.Add(ConfigurationManager.AppSettings["AdminEmail"]);
        message.Body = body;
        // Any '<' in the body marks it as HTML. Every exception is logged and swallowed, so
        // callers get no status.
        message.IsBodyHtml = body.Contains("<");
        Send(message);
      }
      catch (Exception ex)
      {
        ExceptionLog.Log(String.Format("Failed to send email to admin {0}", title), ex);
      }
    }

    /// <summary>
    /// A relative url is resolved under Settings.EmailTemplates, and every request carries
    /// SkinName. The sender address is the skin's email, or the default affiliate's when that is
    /// blank. Its display name comes from the EmailFrom meta tag, or else the skin name.
    /// </summary>
    static MailMessage GetMessage(string url, Skin skin)
    {
      MailMessage message = new MailMessage();
      WebClient client = new WebClient();

      if (!url.StartsWith("http://", StringComparison.CurrentCultureIgnoreCase) && !url.StartsWith("https://", StringComparison.CurrentCultureIgnoreCase))
      {
        url = Settings.EmailTemplates + "/" + url.TrimStart('/');
      }

      Uri uri = new Uri(url);
      uri = UrlUtil.AppendQueryString(uri, "SkinName", skin.Name);

      message.Body = Encoding.UTF8.GetString(client.DownloadData(uri)).Trim();

      string fromEmail = skin.Email;
      if (string.IsNullOrWhiteSpace(fromEmail))
        fromEmail = Member.Select(Settings.DefaultAffiliate).Profile.Email;
      message.From = new MailAddress(fromEmail, GetMeta(message.Body, "EmailFrom") ?? skin.Name);

      message.Subject = GetSubject(message.Body);
      string replyTo = GetReplyTo(message.Body);
      if (!string.IsNullOrEmpty(replyTo))
        message.ReplyToList.Add(replyTo);
      message.Body = ReplaceBodyUrl(message.Body);

      message.BodyEncoding = Encoding.UTF8;
      message.SubjectEncoding = Encoding.UTF8;
      message.IsBodyHtml = true;

      if (GetMeta(message.Body, "cancel") != null)
      {
        message.Headers.Add("cancel", "true");
      }

      string cc = GetMeta(message.Body, "CC");
      if (!string.IsNullOrEmpty(cc))
      {
        // Each comma-separated address in the CC meta tag is added as a blind copy, not as a
        // visible CC.
        foreach (string email in cc.Split(','))
        {
          message.Bcc.Add(email.Trim());
        }
      }

      // Runs last because the meta tags read above sit in the head that this call strips.
      message.Body = RemoveHtmlHead(message.Body);

      return message;
    }

    /// <summary>
    /// Keeps everything from the first "&lt;body" (case-sensitive) and prefixes "&lt;html&gt;". For
    /// example, "&lt;html&gt;&lt;head&gt;..&lt;/head&gt;&lt;body&gt;Hi&lt;/body&gt;&lt;/html&gt;"
    /// becomes "&lt;html&gt;&lt;body&gt;Hi&lt;/body&gt;&lt;/html&gt;". Input without a body tag is
    /// returned unchanged.
    /// </summary>
    public static string RemoveHtmlHead(string html)
    {
      int bodyPos = html.IndexOf("<body");
      if (bodyPos != -1)
      {
        return "<html>" + html.Substring(bodyPos);
      }

      return html;
    }

    /// <summary>
    /// Puts Settings.WebSite in front of src attribute values that do not start with http or //,
    /// with no separator added. For example, src="/img/a.png" becomes the WebSite value followed by
    /// /img/a.png.
    /// </summary>
    static string ReplaceBodyUrl(string body)
    {
      body = System.Text.RegularExpressions.Regex.Replace(
        body,
      @"(src*?[\s]?=[\s\""\'])+((?!http|//).*?)([\""\'])",
        String.Format("$1{0}$2$3", Settings.WebSite),
        RegexOptions.Multiline | RegexOptions.IgnoreCase);
      return body;
    }

    /// <summary>
    /// Returns the text between the first &lt;title&gt; and &lt;/title&gt;, trimmed and
    /// HTML-decoded, with line breaks removed. For example, "&lt;title&gt; Win &amp;amp; Play
    /// &lt;/title&gt;" gives "Win &amp; Play". Without both tags it falls back to Settings.WebSite.
    /// </summary>
    static string GetSubject(string body)
    {
      int iStartSub = body.IndexOf("<title>", StringComparison.CurrentCultureIgnoreCase);
      int iEndSub = body.IndexOf("</title>", StringComparison.CurrentCultureIgnoreCase);
      if (iStartSub != -1 && iEndSub != -1)
      {
        int start = "<title>".Length;
        return HttpUtility.HtmlDecode(body.Substring(iStartSub + start, iEndSub - iStartSub - start).Trim()).Replace("\r", "").Replace("\n", "");
      }

      return Settings.WebSite;
    }

    static string GetReplyTo(string body)
    {
      return GetMeta(body, "reply-to");
    }

    /// <summary>
    /// Matches only the exact form &lt;meta name="X" content=", ignoring case, and returns the
    /// HTML-decoded text up to the next double quote. It returns null when the tag is absent.
    /// </summary>
    static string GetMeta(string body, string metaName)
    {
      string metaPre = string.Format("<meta name=\"{0}\" content=\"", metaName);
      int index = body.IndexOf(metaPre, StringComparison.CurrentCultureIgnoreCase);
      if (index != -1)
      {
        index += metaPre.Length;
        return HttpUtility.HtmlDecode(body.Substring(index, body.IndexOf('\"', index) - index));
      }

      return null;
    }
  }
}
