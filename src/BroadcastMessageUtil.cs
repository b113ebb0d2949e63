/*
 * Sends scheduled broadcast messages. A background thread takes the active message with the
 * earliest date, waits on a shared monitor until that date and sends the message through Send. It
 * then moves the date forward or retires the message, and saves it. Pulse wakes the waiting thread
 * so that it reads the schedule again after messages change.
 */
using System;
using System.Linq;
using System.Threading;

namespace PokerGameServer
{
  public static class BroadcastMessageUtil
  {
    static readonly object Wait = new object();

    public static void Send(this BroadcastMessage msg)
    {
      // The count returned by the engine's broadcast is stored as the number of recipients.
      msg.NbRecipients = PokerEngine.Current.BroadcastMessage(new ServerMsg()
      {
        Type = ServerMsgType.Message,
        Text = msg.Message,
        Value = (long) msg.TimeVisible,
        Value2 = msg.IdTournamentTemplate,
        Value3 = msg.Priority
      });
    }

    public static void StartThread()
    {
      new Thread(() =>
      {
        while (true)
        {
          try
          {
            // Get the message to be sent next
            var msg =
              BroadcastMessage.Find()
                .Where(m => m.Active && m.Date != DateTime.MinValue)
                .OrderBy(m => m.Date)
                .FirstOrDefault();
            // A message dated DateTime.MinValue never gets here, because the query above excludes
            // it; this is how run-once messages are retired below.
            if (msg != null)
            {
              var delay = msg.Date.Subtract(DateTime.UtcNow);
              lock (Wait)
              {
                Console.WriteLine("Waiting for {0} for sending {1}", delay.TotalSeconds, msg.Message);
                // Monitor.Wait returns true only when Pulse wakes it before the delay ends. The
                // loop then runs a fresh query, and continue releases the lock on the way out.
                if (delay.Ticks > 0 && Monitor.Wait(Wait, delay))
                {
                  Console.WriteLine("interupted!");
                  continue;
                }

                if (delay.Ticks <= 0)
                  Console.WriteLine("late to be sent!");

                Console.WriteLine("Sending {0}", msg.Message);
                msg.Send();

                // Dates are compared with UtcNow, so they are kept in UTC.
                if (msg.Day == BroadcastMessage.ScheduledRunOnce)
                {
                  msg.Active = false;
                  msg.Date = DateTime.MinValue;
                }
                else if (msg.Day == BroadcastMessage.ScheduledEveryDay)
                {
                  // a date missed while the server was down moves on to the next one to come
                  do
                    msg.Date = msg.Date.AddDays(1);
                  while (msg.Date <= DateTime.UtcNow);
                }
                else
                {
                  // Any other Day value repeats weekly, skipping as many weeks as needed to reach
                  // a future date; for example, a daily date of yesterday 09:00 seen today at
                  // 10:00 likewise goes to today 09:00 and then to tomorrow 09:00.
                  do
                    msg.Date = msg.Date.AddDays(7);
                  while (msg.Date <= DateTime.UtcNow);
                }

                Console.WriteLine("next send for {0} {1}", msg.Message, msg.Date);
                msg.Save();
              }

            }
            else
            {
              // With nothing scheduled, the thread checks again after a minute or when Pulse wakes
              // it.
              lock (Wait)
                Monitor.Wait(Wait, TimeSpan.FromMinutes(1));
            }
          }
          catch (Exception ex)
          {
            ExceptionLog.Log("Error in bg thread BroadcastMessageThread", ex);
            // The pause keeps a persistent error from looping at full speed.
            Thread.Sleep(TimeSpan.FromMinutes(1));
          }
        }
      })
      {
        Name = "BroadcastMessageUtil",
        IsBackground = true
      }.Start();
    }

    public static void Pulse()
    {
      lock (Wait)
      {
        Console.WriteLine("wake up call");
        // Monitor.Pulse must be called while holding the lock, and it wakes only a thread that is
        // already waiting.
        Monitor.Pulse(Wait);
      }
    }
  }
}
