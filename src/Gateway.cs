using System;
using System.Net;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace PokerGameServer
{
    public static class Gateway
    {
        /// <summary>NETeller payment service; the default is the local stand-in of stubs/NetTeller.</summary>
        public static string NetTellerUrl => Settings.Get("_NetTellerUrl", "http://127.0.0.1:8090/netteller/");

        /// <summary>
        /// NETeller deposit (ClientMsg.DepositNetTeller: Value = amount, Value2 = secure id, Str1 = account
        /// id, Str2 = comment) in the real-money currency: asks the service to take the amount, credits
        /// it when paid, and answers DepositNetTellerResponse either way.
        /// </summary>
        public static void NetTeller(ClientMsg msg, MemberConnection member)
        {
            if (msg.Value <= 0)
            {
                member.Send(ServerMsg.DepositNetTellerResponse(false, -1, "Invalid amount"));
                return;
            }
            Currency currency;
            JObject reply;
            try
            {
                currency = Settings.RealMoney;
                using (WebClient client = new WebClient())
                {
                    client.Headers[HttpRequestHeader.ContentType] = "application/json";
                    reply = JObject.Parse(client.UploadString(NetTellerUrl, JsonConvert.SerializeObject(new
                    {
                        AccountId = msg.Str1, SecureId = msg.Value2, Amount = msg.Value, Currency = currency.ToString(), Comment = msg.Str2, IdMember = member.Id
                    })));
                }
            }
            catch (Exception ex)
            {
                ExceptionLog.Log("NetTeller deposit", ex);
                member.Send(ServerMsg.DepositNetTellerResponse(false, -1, "Payment service unavailable"));
                return;
            }
            if (!reply.Value<bool>("Paid"))
            {
                member.Send(ServerMsg.DepositNetTellerResponse(false, reply.Value<int>("Error"), reply.Value<string>("Message")));
                return;
            }
            TransferExternal.Deposit(member, msg.Value, currency, reply.Value<string>("Id"), "NetTeller");
            member.SendBalances(currency);
            member.Send(ServerMsg.DepositNetTellerResponse(true, 0, null));
        }
    }
}
