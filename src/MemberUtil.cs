/*
 * Loads member profiles from the member table, keeps them in an in-memory cache keyed by id for
 * one minute, and copies reader columns onto MemberProfile through Hydrate. Two checks decide
 * whether a username or an email is free. A match on the caller's own record counts as free, so a
 * member can keep their own values. Encrypt turns a string into a salted SHA-512 digest. Every
 * database call opens its own connection from Sql.GetConnection and disposes it before returning.
 */
using System;
using System.Web;
using System.Data.SqlClient;
using System.Text;
using System.Security.Cryptography;
using PokerGameServer;
using System.Data;
using System.Text.RegularExpressions;

namespace PokerGameServer
{
  public static class MemberUtil
  {
    public static string FormatMemberType(MemberType type)
    {
      return type.ToString();
    }

    /// <summary>
    /// Returns the cached profile when there is one; otherwise it reads the row, caches it under
    /// "member" plus the id with an absolute expiry one minute ahead, and returns it. An unknown id
    /// returns null and caches nothing, so repeated misses query the database every time.
    /// </summary>
    public static MemberProfile Cache(int id)
    {
      MemberProfile profile = HttpRuntime.Cache["member" + id] as MemberProfile;
      if (profile != null)
      {
        return profile;
      }

      using (SqlConnection dbConn = Sql.GetConnection())
      {
        SqlCommand commandSelect = new SqlCommand("select * from member where id = @pid", dbConn);
        commandSelect.Parameters.Add("@pId", SqlDbType.Int).Value = id;

        using (SqlDataReader dr = commandSelect.ExecuteReader())
        {
          if (dr.Read())
          {
            profile = new MemberProfile();
            Hydrate(profile, dr);

            HttpRuntime.Cache.Insert("member" + id, profile,
                     null, DateTime.Now.AddMinutes(1d),
                     System.Web.Caching.Cache.NoSlidingExpiration,
                     System.Web.Caching.CacheItemPriority.Normal,
                     null);
          }
        }
      }
      return profile;
    }

    /// <summary>
    /// Extension method that copies the reader's current row onto the profile. id, Activation and
    /// RunItTwice are cast directly, so a DBNull in those columns throws InvalidCastException; the
    /// other columns go through the Sql.DbNullTo helpers. DateJoined is read from the DateCreate
    /// column.
    /// </summary>
    public static void Hydrate(this MemberProfile profile, SqlDataReader dr)
    {
      profile.Id = (int)dr["id"];
      profile.Activation = (bool)dr["Activation"];
      profile.FirstName = Sql.DbNullToString(dr["FirstName"]);
      profile.LastName = Sql.DbNullToString(dr["LastName"]);
      profile.Email = Sql.DbNullToString(dr["Email"]);
      profile.Username = Sql.DbNullToString(dr["Username"]);
      profile.Avatar = Sql.DbNullToString(dr["Avatar"]);
      profile.Address = Sql.DbNullToString(dr["Address"]);
      profile.City = Sql.DbNullToString(dr["City"]);
      profile.State = Sql.DbNullToString(dr["State"]);
      profile.Zip = Sql.DbNullToString(dr["Zip"]);
      profile.Country = Sql.DbNullToString(dr["Country"]);
      profile.Phone = Sql.DbNullToString(dr["Phone"]);
      profile.Gender = Sql.DbNullToChar(dr["Gender"]);
      profile.AgeGroup = Sql.DbNullToInt(dr["AgeGroup"]);
      profile.DateJoined = Sql.DbNullToDateTime(dr["DateCreate"]);
      profile.Percentage = Sql.DbNullToDecimal(dr["Percentage"]);
      profile.ChatBan = Sql.DbNullToBool(dr["ChatBan"]);
      profile.RunItTwice = (bool)dr["RunItTwice"];
    }

    private const string PasswordSalt = "PASSWORD_SALT_PLACEHOLDER";

    /// <summary>
    /// Besides letters and digits, the pattern accepts underscores, because \w includes them, and
    /// an optional leading caret. A name that fails the pattern returns false without a database
    /// query.
    /// </summary>
    public static bool UsernameUniqueness(string username, MemberProfile currentMember = null)
    {
      // the username contains only alphanumeric characters, length between 3 and 20
      if (!Regex.IsMatch(username, @"^[\^]?[0-9\w]{3,20}$"))
        return false;

      using (SqlConnection dbConn = Sql.GetConnection())
      {
        SqlCommand commandSelect = new SqlCommand("select id from member where username = @pUsername --and activation = 1", dbConn);
        commandSelect.Parameters.Add("@pUsername", SqlDbType.NVarChar).Value = username;

        int id = Sql.DbNullToInt(commandSelect.ExecuteScalar());

        // ExecuteScalar gives the first id found. A value of 0 means no member holds the name, and
        // a match on currentMember's own id also counts as unique.
        return id == 0 || (currentMember != null && id == currentMember.Id);
      }
    }

    public static bool EmailUniqueness(string email, MemberProfile currentMember = null)
    {
      if (string.IsNullOrWhiteSpace(email))
        return false;

      // In bitcoin mode, some users' emails are not valid mail, so don't check them.
      if (!Settings.IsBitcoin && !Regex.IsMatch(email, @"^(([-._+0-9a-zA-Z'])+@(([0-9a-zA-Z])+([-0-9a-zA-Z])*\.)+[a-zA-Z]{2,9})$"))
        return false;

      using (SqlConnection dbConn = Sql.GetConnection())
      {
        SqlCommand commandSelect = new SqlCommand("select id from member where email = @pEmail", dbConn);
        commandSelect.Parameters.Add("@pEmail", SqlDbType.NVarChar).Value = email;

        int id = Sql.DbNullToInt(commandSelect.ExecuteScalar());

        return id == 0 || (currentMember != null && id == currentMember.Id);
      }
    }

    /// <summary>
    /// Appends the fixed salt to the input, encodes the result as UTF-8 and returns the 64-byte
    /// SHA-512 digest. Equal inputs always give equal bytes, so stored values can be compared
    /// directly.
    /// </summary>
    public static byte[] Encrypt(string strData)
    {
      byte[] salted = Encoding.UTF8.GetBytes(strData + PasswordSalt);
      //get your sha512!
      SHA512Managed sha = new SHA512Managed();
      return sha.ComputeHash(salted);
    }
  }
}
