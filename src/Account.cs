/*
 * Reads and creates member account rows in the accounts table, mapping each row to an Account
 * through Hydrate. The Select overloads and both GetBalances methods each open their own
 * connection, read rows and hydrate them. Select by member, currency and type can fall back to
 * GetIdAccount, which finds or inserts the row and returns its id, giving a zero-balance account.
 * Hydrate keeps the raw stored amount in AmountWithFraction and derives Amount from it according
 * to the account type, and ToString formats that derived Amount.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;

namespace PokerGameServer
{
    /// <summary>
    /// A member's balance in one currency and account type, in stored integer units.
    /// </summary>
    public class Account
    {
        private const string LockAccount = "LockAccount";
        public int Id { get; private set; }
        public int IdMember { get; set; }

        public AccountType Type { get; private set; }
        public long Amount { get; private set; }
        /// <summary>
        /// Raw value of the Amount column; Hydrate derives Amount from it, and accounts built by
        /// Select's create fallback leave it at zero.
        /// </summary>
        public long AmountWithFraction { get; private set; }
        public Currency Currency { get; private set; }
        /// <summary>
        /// Fraction accounts are shown as UserCredit whatever their stored currency.
        /// </summary>
        public Currency CurrencyDisplay => Type == AccountType.PokerSiteFundsWithFraction ? Currency.UserCredit : Currency;

        /// <summary>
        /// Finds the member's account for one currency and type. A missing row gives null when
        /// createIfNotExisting is false; otherwise GetIdAccount inserts the row and a zero-balance
        /// account is returned.
        /// </summary>
        public static Account Select(int idMember, Currency currency, AccountType type, bool createIfNotExisting = true)
        {
            using (var con = Sql.GetConnection())
            {
                // top 1 keeps the result to one row if several match; with no ordering, which row
                // that is is not fixed.
                var command = new SqlCommand("select top 1 * from accounts (nolock) where idmember  = @pidmember and currency = @pcurrency and type = @pType;", con);
                command.Parameters.Add("@pIdMember", SqlDbType.Int).Value = idMember;
                command.Parameters.Add("@pCurrency", SqlDbType.Int).Value = (int)currency;
                command.Parameters.Add("@pType", SqlDbType.Int).Value = (int)type;

                using (var dr = command.ExecuteReader())
                {
                    if (dr.Read())
                    {
                        var account = new Account();
                        account.Hydrate(dr);
                        return account;
                    }

                    if (createIfNotExisting)
                        return new Account() { Id = GetIdAccount(idMember, currency, type), IdMember = idMember, Type = type, Amount = 0, Currency = currency };

                    return null;
                }
            }
        }

        /// <summary>
        /// Looks up by primary id only and never creates; an unknown id returns null.
        /// </summary>
        public static Account Select(int idAccount)
        {
            using (var con = Sql.GetConnection())
            {
                var command = new SqlCommand("select top 1 * from accounts (nolock) where id = @pIdAccount;", con);
                command.Parameters.Add("@pIdAccount", SqlDbType.Int).Value = idAccount;

                using (var dr = command.ExecuteReader())
                {
                    if (dr.Read())
                    {
                        var account = new Account();
                        account.Hydrate(dr);
                        return account;
                    }

                    return null;
                }
            }
        }
        public static int GetIdAccount(int idMember, Currency currency, AccountType type)
        {
            // Locks on an interned string literal, which serialises callers in this process only;
            // other servers can still insert duplicates.
            lock (LockAccount)
            {
                using (var con = Sql.GetConnection())
                {
                    // Looks up the row and inserts it only when absent, all in one batch,
                    // returning the id either way.
                    var commandText = @"declare @id int;
select @id= id from accounts (nolock) where idmember  = @pidmember and currency = @pcurrency and type = @pType;
if @id IS NULL
BEGIN
	insert into accounts (idmember, currency, amount, type) values (@pidmember, @pcurrency, 0, @ptype)
	set @id = @@identity
END
select @id";
                    var command = new SqlCommand(commandText, con);
                    command.Parameters.Add("@pIdMember", SqlDbType.Int).Value = idMember;
                    command.Parameters.Add("@pCurrency", SqlDbType.Int).Value = (int)currency;
                    command.Parameters.Add("@pType", SqlDbType.Int).Value = (int)type;

                    return Sql.DbNullToInt(command.ExecuteScalar());
                }
            }
        }

        private void Hydrate(SqlDataReader dr)
        {
            // These unboxing casts need non-null int columns, and a bigint Amount for the long
            // cast below; a NULL or any other column type throws InvalidCastException.
            Id = (int)dr["id"];
            IdMember = (int)dr["IdMember"];
            Type = (AccountType)(int)dr["Type"];
            // Hack here to simulate approximation of account with fraction
            AmountWithFraction = (long)dr["Amount"];
            // Fraction accounts keep the full stored value, while other types round down to a
            // multiple of 100. So 12345 becomes 12300, and -150 becomes -200 because Math.Floor
            // rounds toward negative infinity.
            if (Type == AccountType.PokerSiteFundsWithFraction)
                Amount = AmountWithFraction;
            else
                Amount = (long)(Math.Floor(AmountWithFraction / 100.0) * 100);
            Currency = (Currency)(int)dr["Currency"];
        }
        
        /// <summary>
        /// Lists every account row of the member, optionally narrowed to one currency; with no rows
        /// it returns an empty list rather than null.
        /// </summary>
        public static List<Account> GetBalances(int idMember, Currency? currency = null)
        {
            var accounts = new List<Account>();
            using (var con = Sql.GetConnection())
            {
                var command = new SqlCommand("select * from Accounts (nolock) where idMember = @pIdMember", con);
                command.Parameters.Add("@pIdMember", SqlDbType.Int).Value = idMember;
                // Currency -1 means all currencies, the same as passing null.
                if (currency.HasValue && currency != Currency.All)
                {
                    // The filter and its parameter are added together and only in this branch, so
                    // the query never refers to a parameter that was not supplied.
                    command.CommandText += " and currency = @pCurrency ";
                    command.Parameters.Add("@pCurrency", SqlDbType.Int).Value = (int)currency.Value;
                }

                using (var dr = command.ExecuteReader())
                {
                    while (dr.Read())
                    {
                        var act = new Account();
                        act.Hydrate(dr);
                        accounts.Add(act);
                    }
                }
            }
            return accounts;
        }
        /// <summary>
        /// Lists, for one currency and skin, the non-zero type 1 and type 2 accounts of unlocked
        /// members whose member type is 0. Each row is hydrated, so Amount is already rounded by
        /// type.
        /// </summary>
        public static List<Account> GetBalances(Currency currency, int idSkin)
        {
            var accounts = new List<Account>();
            using (var con = Sql.GetConnection())
            {
                var command = new SqlCommand("select * from Accounts (nolock) where currency = @pCurrency", con);
                command.Parameters.Add("@pCurrency", SqlDbType.Int).Value = (int)currency;
                //no need to include bonus fund account or rake accounts
                //not including ppsr accounts either -- these are just like a common currency used for tourneys
                command.CommandText += " and amount <> 0 and (type = 1 or type = 2)  and idMember in (select id from Member (nolock) where type = 0 and IsLocked = 0 and idskin = @pIdSkin)";
                command.Parameters.Add("@pIdSkin", SqlDbType.Int).Value = idSkin;
                using (var dr = command.ExecuteReader())
                {
                    while (dr.Read())
                    {
                        var act = new Account();
                        act.Hydrate(dr);
                        accounts.Add(act);
                    }
                }
            }
            return accounts;
        }
        public override string ToString()
        {
            // Uses the stored Currency and the rounded Amount rather than CurrencyDisplay or
            // AmountWithFraction, so a fraction account prints its stored currency.
            return string.Format("{0} {1} {2}", Currency, Type,  Formatting.FormatNumber(Amount, Currency));
        }
    }
}
