/*
 * Serves clients over HTTP long polling. A listener thread accepts requests and hands each one to
 * the thread pool, where the X-Session value finds or creates a LongPoolingConnection. A request
 * with a body carries a client message, which OnMessage routes to UserConnect or to the engine; an
 * empty request waits for queued server output. A successful login maps its connection to a
 * MemberConnection that later messages look up, and failed logins feed AutoBlocking by IP.
 */
using System;
using System.Collections.Concurrent;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using PokerGameServer;

namespace PokerGameServer
{
  public static class HtmlLongPoolingServer
  {
    const string HeaderSessionIdentifier = "X-Session";
    // A poll with nothing to read is answered "{}" after this wait
    static readonly TimeSpan PollTimeout = TimeSpan.FromSeconds(30);
    /// <summary>
    /// Sessions by identifier; this class adds entries but never removes them.
    /// </summary>
    static readonly ConcurrentDictionary<string, LongPoolingConnection> Connections = new ConcurrentDictionary<string, LongPoolingConnection>();
    static ConcurrentDictionary<LongPoolingConnection, MemberConnection> _hashConnectionToMember = new ConcurrentDictionary<LongPoolingConnection, MemberConnection>();

    public static void Start()
    {
      var thread = new Thread(() =>
      {
        var listener = new HttpListener();
        // Listens on https when a certificateFile setting is present.
        var s = ConfigurationManager.AppSettings["certificateFile"] != null ? "s" : "";
        listener.Prefixes.Add(string.Format("http{0}://+:{1}/", s, Settings.PortLongPolling));
        listener.Start();

        Console.WriteLine("http long polling Listening... " + String.Join(",", listener.Prefixes));

        while (true)
        {
          // Waits until each request is accepted before asking for the next one; processing of the
          // request runs on the thread pool.
          listener.BeginGetContext(ListenerCallback, listener).AsyncWaitHandle.WaitOne();
        }
      });
      thread.Start();
    }

    private static void ListenerCallback(IAsyncResult result)
    {
      var listener = (HttpListener)result.AsyncState;
      var context = listener.EndGetContext(result);

      ThreadPool.QueueUserWorkItem(ctx =>
      {
        try
        {
          var contextHttp = ctx as HttpListenerContext;
          var response = contextHttp.Response;
          response.AddHeader("Access-Control-Allow-Origin", "*");
          response.AddHeader("Access-Control-Expose-Headers", HeaderSessionIdentifier);

          // When both are present, the query string wins over the header.
          var sessionIdentifier = contextHttp.Request.QueryString[HeaderSessionIdentifier] ??
            contextHttp.Request.Headers[HeaderSessionIdentifier];

          LongPoolingConnection connection;
          // A missing or unknown identifier starts a new session. Its identifier goes back in the
          // X-Session header, which the expose header above lets browser scripts read.
          if (sessionIdentifier == null || !Connections.TryGetValue(sessionIdentifier, out connection))
          {
            sessionIdentifier = Guid.NewGuid().ToString();
            Console.WriteLine("New session " + sessionIdentifier);

            var ip = contextHttp.Request.RemoteEndPoint.Address;

            connection = Connections[sessionIdentifier] = new LongPoolingConnection(ip);
            response.AddHeader(HeaderSessionIdentifier, sessionIdentifier);
          }
          else
          {
            // Reactivates a session that Close turned off, so Send accepts messages for it again.
            connection.Active = true;
          }

          var strContent = new StreamReader(contextHttp.Request.InputStream).ReadToEnd();
          if (!String.IsNullOrWhiteSpace(strContent))
          {
            // Lets a client read its session identifier from the response body.
            if (strContent == "GET_SESSION")
            {
              WriteToStream(response, string.Format("{{\"{0}\":\"{1}\"}}", HeaderSessionIdentifier, sessionIdentifier));
            }
            else
            {
              // A message request gets an empty reply; any answer reaches the client through a
              // later poll.
              OnMessage(strContent, connection);
            }
          }
          else
          {
            // Each poll returns at most one queued message, or "{}" after 30 seconds without one.
            // If more messages are waiting, the next poll takes one without waiting.
            if (!connection.Msgs.Any())
              connection.WaitHandle.WaitOne(PollTimeout);

            string str;
            if (!connection.Msgs.TryDequeue(out str))
              str = "{}";

            WriteToStream(response, str);
            // Reset runs after the dequeue; a message queued in the meantime is still found by the
            // Any check of the next poll.
            connection.WaitHandle.Reset();
          }

          response.Close();
        }
        catch (Exception ex)
        {
          ExceptionLog.Log("Failed to send data using html5 non-websocket", ex);
          ((HttpListenerContext)ctx).Response.Abort();
        }
      }, context);
    }

    private static void WriteToStream(HttpListenerResponse response, string responseString)
    {
      byte[] buffer = Encoding.UTF8.GetBytes(responseString);

      // Get a response stream and write the response to it.
      response.ContentLength64 = buffer.Length;
      // The length is set before anything is written, so the response has a fixed length.
      response.ContentType = "text/json";
      var output = response.OutputStream;
      output.Write(buffer, 0, buffer.Length);
      output.Flush();
    }

    private static void OnMessage(string message, LongPoolingConnection connection)
    {
      ClientMsg msg;

      try
      {
        msg = JsonConvert.DeserializeObject<ClientMsg>(message);
      }
      catch (Exception ex)
      {
        // This reply is plain text, not JSON.
        connection.Send("Invalid message format. Check the ClientMsg data structure");
        return;
      }

      // Retrieve the member from the dictionary
      MemberConnection memberConnection;
      _hashConnectionToMember.TryGetValue(connection, out memberConnection);

      // No member is mapped before login, so a first UserConnect gets past this check only if its
      // type is in MessageTypeThatRequiredNoConnection. Such requests get a member with id 0.
      if (memberConnection == null && PokerEngine.MessageTypeThatRequiredNoConnection.Contains(msg.Type))
        // Create a dummy member if the request is a message type that required no functioning connection such as the languages request
        memberConnection = MemberConnection.Select(0, connection);
      else if (memberConnection == null)
      {
        connection.Send(JsonConvert.SerializeObject(ServerMsg.Error(Error.ForceLogoff, string.Format("You need to log before doing a {0} request", msg.Type))));
        return;
      }

      if (msg.Type == ClientMsgType.UserConnect)
      {
        UserConnect(msg.Str1, msg.Str2, msg.Str3, connection);
      }
      else
      {
        PokerEngine.Current.ProcessClientMessage(memberConnection, msg);
      }
    }

    private static void UserConnect(string usernameOrEmail, string password, string computerNameOrDisplayName, LongPoolingConnection connection)
    {
      var error = Error.NoError;

      var ip = connection.IP.ToString();
      // A blocked IP is refused before any login attempt.
      if (AutoBlocking.IsBlocked(AutoBlocking.Vault.IpWeb, ip))
      {
        connection.Send(JsonConvert.SerializeObject(ServerMsg.Error(Error.AccountBlocked, null)));
        return;
      }

      var member = Member.Login(usernameOrEmail, password, ip, computerNameOrDisplayName, Member.LoginSource.WebLongPooling, null, ref error);
      if (member != null)
      {
        var memberConnection = MemberConnection.Select(member.Id, connection);
        memberConnection.ComputerName = computerNameOrDisplayName;
        // Later messages on this connection find this member in OnMessage.
        _hashConnectionToMember[connection] = memberConnection;
        PokerEngine.Current.LoginSuccess(memberConnection);

        Console.WriteLine("User connected {0}", memberConnection);
      }
      else
      {
        WsServer.FailedLogin(connection.IP.ToString());
        connection.Send(JsonConvert.SerializeObject(ServerMsg.Error(error)));

        // Only a wrong password counts, keyed by IP with the entered name as the data. An IP
        // failing three times on each of two names is blocked, and AccountBlocked is sent after
        // the login error.
        if (error == Error.InvalidLoginPasswordPair && AutoBlocking.ReportEntry(AutoBlocking.Vault.IpWeb, ip, usernameOrEmail))
        {
          connection.Send(JsonConvert.SerializeObject(ServerMsg.Error(Error.AccountBlocked, null)));
          return;
        }
      }
    }

    static string RandomString(int length)
    {
      // Uses a new Random on each call and picks each of length characters from uppercase letters
      // and digits.
      var random = new Random();

      return new string(Enumerable.Repeat("ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789", length)
        .Select(s => s[random.Next(s.Length)]).ToArray());
    }
  }
}
