// Stand-in for LumiSoft.Net's SMTP client: sends by SMTP through the smart host named by the "_SmtpSmartHost" setting.
using System;
using System.Linq;
using System.Net.Mail;
using PokerGameServer;

namespace LumiSoft.Net.SMTP.Client
{
    public static class SmtpClientEx
    {
        /// <summary>
        /// Delivers msg to its first To address only (the caller sends to the others itself) through
        /// "_SmtpSmartHost" ("host" or "host:port", default localhost). Returns 250, the SMTP status
        /// code of the failure, or -1, with message set on failure. helo is not used.
        /// </summary>
        public static int QuickSendSmartHost(string helo, MailMessage msg, ref string message)
        {
            string[] host = Settings.Get("_SmtpSmartHost", "localhost").Split(':');
            var to = msg.To.Skip(1).ToList();
            var cc = msg.CC.ToList();
            var bcc = msg.Bcc.ToList();
            while (msg.To.Count > 1)
                msg.To.RemoveAt(1);
            msg.CC.Clear();
            msg.Bcc.Clear();
            try
            {
                using (var client = new SmtpClient(host[0], host.Length > 1 ? int.Parse(host[1]) : 25))
                    client.Send(msg);
                return (int)SmtpStatusCode.Ok;
            }
            catch (SmtpException ex)
            {
                message = ex.Message;
                // Mono reports a refused recipient as GeneralFailure with the server's code inside.
                return (int)((ex as SmtpFailedRecipientsException)?.InnerExceptions.FirstOrDefault() ?? ex).StatusCode;
            }
            catch (Exception ex)
            {
                message = ex.Message;
                return -1;
            }
            finally
            {
                to.ForEach(msg.To.Add);
                cc.ForEach(msg.CC.Add);
                bcc.ForEach(msg.Bcc.Add);
            }
        }
    }
}
