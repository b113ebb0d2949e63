namespace PokerGameServer
{
    using System.Web;

    public class Email
    {
        /// <summary>
        /// The e-mail address and the name go into the query string URL encoded; the security code
        /// is digits only.
        /// </summary>
        public static SendMailStatus SendMailActivation(Member member, string securityCode, out string err)
        {
            return SendEmail.SendToMember(string.Format(@"/emails/EmailConfirmationLink.aspx?e={0}&c={1}&n={2}", HttpUtility.UrlEncode(member.Profile.Email), securityCode, HttpUtility.UrlEncode(member.Profile.NameOrUsername)), member, out err, false);
        }

        /// <summary>
        /// Builds the same kind of link as the activation mail, but points at the password reset
        /// page.
        /// </summary>
        public static SendMailStatus SendMailLostPassword(Member member, string securityCode, out string err)
        {
            return SendEmail.SendToMember(string.Format(@"/emails/EmailPasswordReset.aspx?e={0}&c={1}&n={2}", HttpUtility.UrlEncode(member.Profile.Email), securityCode, HttpUtility.UrlEncode(member.Profile.NameOrUsername)), member, out err, false);
        }
    }
}
