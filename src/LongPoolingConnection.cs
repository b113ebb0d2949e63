/*
 * Holds one long-polling session: Send queues server messages and sets the wait handle, and poll
 * requests take the messages off the queue.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Threading;

namespace PokerGameServer
{
  public class LongPoolingConnection
  {
    public bool Active { get; set; }
    public IPAddress IP { get; set; }
    public ConcurrentQueue<string> Msgs = new ConcurrentQueue<string>();

    public EventWaitHandle WaitHandle = new AutoResetEvent(false);

    public LongPoolingConnection(IPAddress ip)
    {
      Active = true;
      IP = ip;
    }

    public void Send(string msgAlreadyInJson)
    {
      // Messages sent to an inactive session are dropped.
      if (!Active) return;
      lock (Msgs)
      {
        Msgs.Enqueue(msgAlreadyInJson);
        WaitHandle.Set();
        System.Console.WriteLine("Queue at " + Msgs.Count + " for " + IP);
      }
    }

    /// <summary>
    /// Discards any queued messages and deactivates the session; a later request with the same
    /// session sets Active again.
    /// </summary>
    public void Close()
    {
      string result;
      while (Msgs.TryDequeue(out result))
      {

      }

      Active = false;
    }
  }
}
