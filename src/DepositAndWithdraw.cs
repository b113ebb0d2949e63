/*
 * Represents rows of the Deposits table, which records money movements for members with amount,
 * currency, gateway details and who authorized them. Insert adds a row and returns its new id. The
 * two Find overloads read rows back newest first: one is filtered only by currency and capped at
 * 10000 rows, the other is built from optional filters and capped at 1000. MemberName, MemberType
 * and AuthorizedBy are not stored on the object but looked up through Member each time they are
 * read.
 */
namespace PokerGameServer
{
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.Data.SqlClient;
    using System.Linq;

    public class DepositAndWithdraw
    {
        public long Id { get; set; }
        public DateTime Date { get; set; }
        public DateTime DateClear { get; set; }
        public int IdMember { get; set; }
        /// <summary>
        /// Looked up from the member cache on each read, and null when the member is not cached.
        /// </summary>
        public string MemberName
        {
            get
            {
                var m = Member.Cache(this.IdMember);
                if (m == null)
                    return null;
                return m.Profile.Username;
            }
        }
        public string Memo { get; set; }
        public long Amount { get; set; }
        public Currency Currency { get; set; }
        public string Gateway { get; set; }
        public string GatewayId { get; set; }

        private int _idMemberAuthorizedBy;
        public int IdMemberAuthorizedBy { get { return this._idMemberAuthorizedBy; } set { this._idMemberAuthorizedBy = value; } }
        /// <summary>
        /// Resolved by Member.GetUsername from the stored authorizer id on every read.
        /// </summary>
        public string AuthorizedBy { get { return Member.GetUsername(this._idMemberAuthorizedBy); } }
        
        /// <summary>
        /// Falls back to the Player type name when the member is not in the cache.
        /// </summary>
        public string MemberType
        {
            get
            {
                var memb = Member.Cache(this.IdMember);
                if (memb != null)
                    return memb.Type.ToString();
                else
                    return PokerGameServer.MemberType.Player.ToString();
            }
        }

        public static long Insert(int idMember, long amount, Currency currency, string gatewayId, string gatewayName, DateTime? date = null)
        {
            using (var conn = Sql.GetConnection())
            {
                var comm = new SqlCommand(@"insert into deposits (idMember, Amount, Currency, GatewayId, Gateway, Date) 
        values (@pIdMember, @pAmount, @pCurrency, @pGatewayId, @pGateway, @pDate); select @@identity", conn);
                comm.Parameters.Add("@pIdMember", SqlDbType.Int).Value = idMember;
                comm.Parameters.Add("@pAmount", SqlDbType.BigInt).Value = amount;
                comm.Parameters.Add("@pCurrency", SqlDbType.Int).Value = (int)currency;
                comm.Parameters.Add("@pGatewayId", SqlDbType.NVarChar).Value = gatewayId;
                comm.Parameters.Add("@pGateway", SqlDbType.NVarChar).Value = gatewayName;
                comm.Parameters.Add("@pDate", SqlDbType.DateTime).Value = Sql.ToDbNull(date ?? DateTime.UtcNow);
                return Sql.DbNullToInt64(comm.ExecuteScalar());
            }
        }
        
        /// <summary>
        /// Returns at most the 10000 newest rows of one currency, ordered by descending id.
        /// </summary>
        public static List<DepositAndWithdraw> Find(Currency currency)
        {
            var res = new List<DepositAndWithdraw>();
            using (var conn = Sql.GetConnection())
            {
                var comm = new SqlCommand("select top 10000 * from Deposits where currency = @pCurrency order by id desc", conn);
                comm.Parameters.Add("@pCurrency", SqlDbType.Int).Value = (int)currency;
                // A timeout of 0 lets the query run without a time limit.
                comm.CommandTimeout = 0;
                using (var dr = comm.ExecuteReader())
                {
                    while (dr.Read())
                    {
                        var dw = new DepositAndWithdraw();
                        dw.Id = Sql.DbNullToInt64(dr["id"]);
                        dw.Date = Sql.DbNullToDateTime(dr["Date"]);
                        dw.DateClear = Sql.DbNullToDateTime(dr["DateClear"]);
                        dw.Amount = Sql.DbNullToInt64(dr["Amount"]);
                        // Currency and idMember are cast directly rather than through the Sql
                        // helpers, so these columns must hold values for the casts to succeed.
                        dw.Currency = (Currency)(int)dr["Currency"];
                        dw.GatewayId = Sql.DbNullToString(dr["GatewayId"]);
                        dw.Gateway = Sql.DbNullToString(dr["Gateway"]);
                        dw.IdMember = (int)dr["idMember"];
                        dw.Memo = Sql.DbNullToString(dr["Memo"]);

                        // The AuthorizedBy column holds a member id, and the AuthorizedBy property
                        // turns it into a username when read.
                        dw._idMemberAuthorizedBy = Sql.DbNullToInt(dr["AuthorizedBy"]);
                        res.Add(dw);
                    }
                }
            }

            return res;
        }

        public static IEnumerable<DepositAndWithdraw> Find(int idMember, DateTime dateFrom, DateTime dateTo, Currency currency, long idTrans = 0, int idPointOfView = 0)
        {
            var res = new List<DepositAndWithdraw>();
            using (var conn = Sql.GetConnection())
            {
                var conditions = new List<string>();
                var comm = new SqlCommand(null, conn);

                conditions.Add("currency = @pCurrency");
                comm.Parameters.Add("@pCurrency", SqlDbType.Int).Value = (int)currency;

                if (idMember != 0)
                {
                    conditions.Add("idMember = @pIdMember");
                    comm.Parameters.Add("@pIdMember", SqlDbType.Int).Value = idMember;
                }

                if (dateFrom != DateTime.MinValue)
                {
                    // Both date bounds are exclusive, so a row dated exactly at dateFrom or dateTo
                    // is not returned.
                    conditions.Add("date > @pDateFrom");
                    comm.Parameters.Add("@pDateFrom", SqlDbType.DateTime).Value = dateFrom;
                }

                if (dateTo != DateTime.MinValue)
                {
                    conditions.Add("date < @pDateTo");
                    comm.Parameters.Add("@pDateTo", SqlDbType.DateTime).Value = dateTo;
                }

                if (idTrans != 0)
                {
                    conditions.Add("Deposits.id = @pId");
                    comm.Parameters.Add("@pId", SqlDbType.BigInt).Value = idTrans;
                }
                
                if (idPointOfView != 0)
                {
                    // This condition is written into the command text rather than passed as a
                    // parameter: the name returned by Member.GetPointOfViewTmpDb is inserted as
                    // the table to select member ids from.
                    conditions.Add(string.Format("idMember in (select id from {0})", Member.GetPointOfViewTmpDb(idPointOfView)));
                }

                // The conditions are joined with "and", and at most 1000 rows come back, newest id
                // first.
                comm.CommandText = string.Format("select top 1000 * from Deposits (nolock) where {0} order by id desc", string.Join(" and ", conditions));
                
                comm.CommandTimeout = 0;

                using (var dr = comm.ExecuteReader())
                {
                    while (dr.Read())
                    {
                        // Each row is mapped exactly as in the other Find overload, column for
                        // column.
                        var dw = new DepositAndWithdraw();
                        dw.Id = Sql.DbNullToInt64(dr["id"]);
                        dw.Date = Sql.DbNullToDateTime(dr["Date"]);
                        dw.DateClear = Sql.DbNullToDateTime(dr["DateClear"]);
                        dw.Amount = Sql.DbNullToInt64(dr["Amount"]);
                        dw.Currency = (Currency)(int)dr["Currency"];
                        dw.GatewayId = Sql.DbNullToString(dr["GatewayId"]);
                        dw.Gateway = Sql.DbNullToString(dr["Gateway"]);
                        dw.IdMember = (int)dr["idMember"];
                        dw.Memo = Sql.DbNullToString(dr["Memo"]);

                        dw._idMemberAuthorizedBy = Sql.DbNullToInt(dr["AuthorizedBy"]);

                        res.Add(dw);
                    }
                }
            }

            return res;
        }


    }
}
