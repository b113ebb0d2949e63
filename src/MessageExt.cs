using System;
using System.IO;
using System.Net.Mail;

namespace PokerGameServer
{
  public static class MessageExt
  {
    /// <summary>Keeps the mail as an .eml file in the "mails" folder beside the program instead of sending it.</summary>
    public static void Save(MailMessage message)
    {
      string folder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "mails");
      Directory.CreateDirectory(folder);
      using (SmtpClient client = new SmtpClient { DeliveryMethod = SmtpDeliveryMethod.SpecifiedPickupDirectory, PickupDirectoryLocation = folder })
        client.Send(message);
    }
  }
}
