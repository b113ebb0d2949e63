/*
 * Queues feedback messages in the session under "MessageBarControl" and renders them as HTML divs.
 * AddMessage appends to the list, creating it on first use, and does nothing when there is no
 * session. Write renders every queued message and then clears the list, so each message is shown
 * once. Write returns null when nothing is queued.
 */
namespace PokerGameServer
{
    using System;
    using System.Collections.Generic;
    using System.Text;
    using System.Linq;
    using System.Web;

    public class UserMessage
    {
        public string Text { get; set; }

        public string Title { get; set; }

        public string Link { get; set; }

        public string LinkText { get; set; }

        public MsgCategory Category { get; set; }

        public UserMessage() { }

        public UserMessage(MsgCategory cat, string text, string title = null)
        {
            this.Category = cat;
            this.Text = text;
            this.Title = title;
        }

        public static void AddMessage(MsgCategory viCategory,
            string vsMessage, string vsMessageTitle = null, string link = null, string linkText = null)
        {
            if (HttpContext.Current.Session == null) return;

            List<UserMessage> messages = ((List<UserMessage>)HttpContext.Current.Session["MessageBarControl"]);
            if (messages == null)
            {
                messages = new List<UserMessage>();
                HttpContext.Current.Session["MessageBarControl"] = messages;
            }
            UserMessage message = new UserMessage();
            message.Category = viCategory;
            message.Text = vsMessage;
            message.Title = vsMessageTitle;
            message.Link = link;
            message.LinkText = linkText;
            messages.Add(message);
        }


        public static string Write()
        {
            List<UserMessage> messages = (List<UserMessage>)HttpContext.Current.Session["MessageBarControl"];
            if (messages != null)
            {
                StringBuilder sb = new StringBuilder();
                foreach (var message in messages)
                {
                    sb.Append(UserMessage.WriteSingleMessage(message));
                }
                ClearMessage();
                return sb.ToString();
            }

            return null;
        }
        public static string WriteSingleMessage(UserMessage msg)
        {
            StringBuilder sb = new StringBuilder();
            // The category's enum name, lower-cased, becomes the div's CSS class.
            sb.AppendFormat(@"<div class=""{0}"">", msg.Category.ToString().ToLower());
            if (msg.Title != null)
            {
                sb.AppendFormat("<b>{0}</b><br>", msg.Title);
            }
            sb.Append(msg.Text);
            if (msg.Link != null)
            {
                // Without LinkText, the URL itself is shown as the link text.
                sb.AppendFormat("<br><a href=\"{1}\">{0}</a>", msg.LinkText ?? msg.Link, msg.Link);
            }
            sb.Append("</div>");
            return sb.ToString();
        }

        public static void ClearMessage()
        {
            // Called by Write after rendering, so the next request starts with an empty queue.
            HttpContext.Current.Session.Remove("MessageBarControl");
        }
    }
}
