/*
 * Loads, caches and updates member rows in SQL Server, and carries the login checks, account
 * creation and parent-chain walks built on them. Every read goes through Query, which opens a
 * connection per call and fills Member objects through Hydrate; most writes go through Execute
 * with name/value pairs. Cache keeps one shared Member per id in HttpRuntime.Cache for a minute.
 * The methods that change a member remove that entry, so the next Cache call reloads the row.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Web;

namespace PokerGameServer
{
  /// <summary>
  /// A row of the member table: hierarchy, status, profile, password and balances.
  /// </summary>
  public class Member
  {
    public enum LoginSource
    {
      PlayerGame,
      Website,
      WebLongPooling,
    }

    // MemberUtil.Cache stores a MemberProfile under "member" + id.
    private const string CacheKey = "MemberObject";
    /// <summary>
    /// Serializes GetPointOfViewTmpDb calls in this process, since each call drops and rebuilds a
    /// table by name.
    /// </summary>
    private static readonly object LockPointOfView = new object();

    public int Id { get; private set; }
    public MemberType Type { get; private set; }
    public int IdSkin { get; private set; }
    public int IdTrust { get; private set; }
    public int IdParent { get; private set; }
    public bool IsLocked { get; private set; }
    public int Mark { get; private set; }
    public MemberProfile Profile { get; private set; }
    /// <summary>
    /// Hydrate does not set this, so a RefreshData keeps the session count, while AddHandPlayed
    /// counts in the row.
    /// </summary>
    public int NbHandPlayedCurrentSession { get; set; }

    public bool IsSuperAgent => Settings.IsSuperAgent(Id);

    /// <summary>
    /// The admins setting is a space-separated list of usernames, compared without case; a missing
    /// setting gives no admins.
    /// </summary>
    public bool IsMasterAdmin => (Settings.Get(Settings.AdminsTag) ?? string.Empty).Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)
      .Contains(Profile.Username, StringComparer.CurrentCultureIgnoreCase);

    public void Hydrate(SqlDataReader dr)
    {
      // Id is cast straight from the column, while the other columns go through the Sql helpers;
      // the profile is read from the same row.
      Id = (int)dr["id"];
      Type = (MemberType)Sql.DbNullToInt(dr["type"]);
      IdSkin = Sql.DbNullToInt(dr["idskin"]);
      IdTrust = Sql.DbNullToInt(dr["idTrust"]);
      IdParent = Sql.DbNullToInt(dr["idparent"]);
      IsLocked = Sql.DbNullToBool(dr["IsLocked"]);
      Mark = Sql.DbNullToInt(dr["Mark"]);
      Profile = new MemberProfile();
      Profile.Hydrate(dr);
    }

    private static List<Member> Query(string sql, object value, Member target = null)
    {
      var list = new List<Member>();
      using (SqlConnection dbConn = Sql.GetConnection())
      {
        SqlCommand cmd = new SqlCommand(sql, dbConn);
        cmd.Parameters.AddWithValue("@pValue", value);
        using (SqlDataReader dr = cmd.ExecuteReader())
        {
          while (dr.Read())
          {
            var m = target ?? new Member();
            m.Hydrate(dr);
            list.Add(m);
          }
        }
      }
      return list;
    }

    /// <summary>
    /// nameValues alternates parameter name and value, so it needs an even count; a null value is
    /// sent as DBNull. Returns the affected row count, which the security code methods turn into
    /// their bool.
    /// </summary>
    private static int Execute(string sql, params object[] nameValues)
    {
      using (SqlConnection dbConn = Sql.GetConnection())
      {
        SqlCommand cmd = new SqlCommand(sql, dbConn);
        for (int i = 0; i < nameValues.Length; i += 2)
          cmd.Parameters.AddWithValue((string)nameValues[i], nameValues[i + 1] ?? DBNull.Value);
        return cmd.ExecuteNonQuery();
      }
    }

    /// <summary>By username or e-mail; null for null or blank.</summary>
    public static Member Select(string usernameOrEmail)
    {
      if (string.IsNullOrWhiteSpace(usernameOrEmail))
        return null;
      // One parameter is matched against both columns, so a login name may be either; with top 1
      // and no order by, a value found in both columns returns whichever row the server reads
      // first.
      return Query("select top 1 * from member (nolock) where username = @pValue or email = @pValue", usernameOrEmail).FirstOrDefault();
    }

    public static Member Select(int id)
    {
      return Query("select top 1 * from member (nolock) where id = @pValue", id).FirstOrDefault();
    }

    public static Member Cache(int id)
    {
      // The cached object is shared by every caller for up to one minute from insertion, with no
      // sliding renewal. A missing member is not cached, so each lookup of an unknown id queries
      // again.
      Member member = HttpRuntime.Cache[CacheKey + id] as Member;
      if (member == null && (member = Select(id)) != null)
      {
        HttpRuntime.Cache.Insert(CacheKey + id, member,
                 null, DateTime.Now.AddMinutes(1d),
                 System.Web.Caching.Cache.NoSlidingExpiration,
                 System.Web.Caching.CacheItemPriority.Normal,
                 null);
      }
      return member;
    }

    public static IEnumerable<Member> FindByParent(int idParent)
    {
      return Query("select * from member (nolock) where idparent = @pValue", idParent);
    }

    public static string GetUsername(int id)
    {
      // Null when no member has the id.
      return Cache(id)?.Profile.Username;
    }

    /// <summary>Deposit addresses are stored as the e-mail "address@example.com".</summary>
    public static int FindByBitcoinAddress(string address)
    {
      using (SqlConnection dbConn = Sql.GetConnection())
      {
        SqlCommand cmd = new SqlCommand("select id from member where email = @pEmail", dbConn);
        cmd.Parameters.Add("@pEmail", SqlDbType.NVarChar).Value = MemberProfile.BitcoinAddressToEmail(address);
        return Sql.DbNullToInt(cmd.ExecuteScalar());
      }
    }

    /// <summary>
    /// Fills the table pov_{id} with the ids of the member and all its descendants (by idparent)
    /// and returns its name, for callers that paste it into SQL.
    /// </summary>
    public static string GetPointOfViewTmpDb(int idMember)
    {
      // The name comes from the int id, so each member has one fixed table, which every call
      // rebuilds from scratch and leaves in place for the caller.
      string table = "pov_" + idMember;
      lock (LockPointOfView)
      {
        using (SqlConnection dbConn = Sql.GetConnection())
        {
          new SqlCommand("drop table if exists " + table, dbConn).ExecuteNonQuery();
          new SqlCommand("create table " + table + " (id int, lvl int)", dbConn).ExecuteNonQuery();
          SqlCommand cmd = new SqlCommand("insert into " + table + " (id, lvl) values (@pId, 0)", dbConn);
          cmd.Parameters.Add("@pId", SqlDbType.Int).Value = idMember;
          cmd.ExecuteNonQuery();
          // one level of children per pass; ids already present are skipped, so a loop ends
          int level = 0;
          // Example: member 7 with children 8 and 9, and 8 with child 10. Pass 1 reads level 0 and
          // inserts 8 and 9 at level 1, pass 2 inserts 10 at level 2, and pass 3 inserts nothing,
          // which ends the loop.
          do
          {
            cmd = new SqlCommand("insert into " + table + " (id, lvl) select id, @pNext from member where idparent in (select id from " + table + " where lvl = @pLevel) and id not in (select id from " + table + ")", dbConn);
            cmd.Parameters.Add("@pLevel", SqlDbType.Int).Value = level;
            // @pLevel takes the current level before ++level runs, so each pass reads the rows of
            // one level and writes their children at the next.
            cmd.Parameters.Add("@pNext", SqlDbType.Int).Value = ++level;
          } while (cmd.ExecuteNonQuery() > 0);
        }
      }
      return table;
    }

    public static void AddHandPlayed(int id)
    {
      // The increment is done by the statement itself, so concurrent hands do not overwrite each
      // other's count.
      Execute("update member set NbHandPlayed = NbHandPlayed + 1 where id = @pId", "@pId", id);
    }

    public static Member Login(string usernameOrEmail, string password, string ip, string computerName, LoginSource source, string version, ref Error error)
    {
      Version clientVersion;
      Member member = null;
      // Checks run in this order; the first failure sets error and returns null. The computer name
      // is matched against both blacklists. An unparsable version passes the version check. A
      // locked or unconfirmed account is only reported after the right password.
      if (computerName != null && (Settings.BlacklistComputerName?.Contains(computerName) == true || Settings.BlacklistMacAddress?.Contains(computerName) == true))
        error = Error.LoginBlacklist;
      else if (version != null && Settings.VersionRequired != null && Version.TryParse(version, out clientVersion) && clientVersion < Settings.VersionRequired)
        error = Error.UpgradeRequired;
      else if ((member = Select(usernameOrEmail)) == null)
        error = Error.LoginUserNotFound;
      else if (!member.CheckPassword(password))
        error = Error.LoginWrongPassword;
      else if (member.IsLocked)
        error = Error.LoginAccountLocked;
      else if (!member.Profile.Activation)
        error = Error.LoginEmailNotConfirmed;
      else
      {
        error = Error.NoError;
        return member;
      }
      return null;
    }

    /// <summary>
    /// Inserts a player under the ip's referral (or the default affiliate); null and an error text
    /// when the username or e-mail is taken. The caller counts the referral up the parents.
    /// </summary>
    public static Member CreateAccount(MemberProfile profile, string ip, out string error)
    {
      // Select matches either the username or the e-mail column, so a new username equal to
      // someone's e-mail is refused too.
      if (Select(profile.Username) != null || Select(profile.Email) != null)
      {
        error = "The username or the e-mail is already used";
        return null;
      }
      // With no valid referral for the ip, the default affiliate is used; when that lookup finds
      // nobody, the parent, skin and trust ids below are 0.
      Member parent = Select(Tracking.GetReferalOfIfValid(ip) ?? Settings.DefaultAffiliate);
      using (SqlConnection dbConn = Sql.GetConnection())
      {
        SqlCommand cmd = new SqlCommand(@"insert into member (username, email, FirstName, LastName, Avatar, Address, City, State, Zip, Country, Phone, Gender, AgeGroup,
 Password, type, IsLocked, idskin, idTrust, idparent, NbReferals, Activation, DateCreate, Percentage, ChatBan, RunItTwice, Mark, NbHandPlayed)
 values (@pUsername, @pEmail, @pFirstName, @pLastName, @pAvatar, @pAddress, @pCity, @pState, @pZip, @pCountry, @pPhone, @pGender, @pAgeGroup,
 @pPassword, 0, 0, @pIdSkin, @pIdTrust, @pIdParent, 1, @pActivation, @pDate, 0, 0, @pRunItTwice, 0, 0);
select @@identity", dbConn);
        AddProfileParameters(cmd, profile);
        cmd.Parameters.Add("@pPassword", SqlDbType.NVarChar).Value = Convert.ToBase64String(MemberUtil.Encrypt(profile.Password));
        // Example: a parent of type Skin with id 12 gives idskin 12, while any other parent passes
        // on its own IdSkin, so skin and trust carry down the chain.
        cmd.Parameters.Add("@pIdSkin", SqlDbType.Int).Value = parent == null ? 0 : parent.Type == MemberType.Skin ? parent.Id : parent.IdSkin;
        cmd.Parameters.Add("@pIdTrust", SqlDbType.Int).Value = parent == null ? 0 : parent.Type == MemberType.Trust ? parent.Id : parent.IdTrust;
        cmd.Parameters.Add("@pIdParent", SqlDbType.Int).Value = parent == null ? 0 : parent.Id;
        cmd.Parameters.Add("@pActivation", SqlDbType.Bit).Value = profile.Activation;
        cmd.Parameters.Add("@pDate", SqlDbType.DateTime).Value = DateTime.UtcNow;
        cmd.Parameters.Add("@pRunItTwice", SqlDbType.Bit).Value = profile.RunItTwice;
        error = null;
        // The new row is read back through Select, so the returned member holds the stored values,
        // defaults included.
        return Select(Sql.DbNullToInt(cmd.ExecuteScalar()));
      }
    }

    /// <summary>
    /// Shared by CreateAccount and UpdateProfile, so both write the same profile columns the same
    /// way.
    /// </summary>
    private static void AddProfileParameters(SqlCommand cmd, MemberProfile profile)
    {
      cmd.Parameters.Add("@pUsername", SqlDbType.NVarChar).Value = Sql.ToDbNull(profile.Username);
      cmd.Parameters.Add("@pEmail", SqlDbType.NVarChar).Value = Sql.ToDbNull(profile.Email);
      cmd.Parameters.Add("@pFirstName", SqlDbType.NVarChar).Value = Sql.ToDbNull(profile.FirstName);
      cmd.Parameters.Add("@pLastName", SqlDbType.NVarChar).Value = Sql.ToDbNull(profile.LastName);
      cmd.Parameters.Add("@pAvatar", SqlDbType.NVarChar).Value = Sql.ToDbNull(profile.Avatar);
      cmd.Parameters.Add("@pAddress", SqlDbType.NVarChar).Value = Sql.ToDbNull(profile.Address);
      cmd.Parameters.Add("@pCity", SqlDbType.NVarChar).Value = Sql.ToDbNull(profile.City);
      cmd.Parameters.Add("@pState", SqlDbType.NVarChar).Value = Sql.ToDbNull(profile.State);
      cmd.Parameters.Add("@pZip", SqlDbType.NVarChar).Value = Sql.ToDbNull(profile.Zip);
      cmd.Parameters.Add("@pCountry", SqlDbType.NVarChar).Value = Sql.ToDbNull(profile.Country);
      cmd.Parameters.Add("@pPhone", SqlDbType.NVarChar).Value = Sql.ToDbNull(profile.Phone);
      // An unset gender ('\0') is stored as null, otherwise as its single character.
      cmd.Parameters.Add("@pGender", SqlDbType.NVarChar).Value = Sql.ToDbNull(profile.Gender == default(char) ? null : profile.Gender.ToString());
      cmd.Parameters.Add("@pAgeGroup", SqlDbType.Int).Value = profile.AgeGroup;
    }

    /// <summary>Stores a new code for the e-mail's member; false when no member has it.</summary>
    public static bool SetSecurityCode(string email, out string code)
    {
      // Example: a draw of 4217 becomes "004217"; codes run from 000000 to 999999. The code is
      // handed out even when no row matches.
      code = Util.RandomNext(1000000).ToString("D6");
      // E-mails are compared in lower case, so a case difference still matches, and every matching
      // row gets the code.
      return Execute("update member set SecurityCode = @pCode where lower(email) = lower(@pEmail)", "@pCode", code, "@pEmail", email) > 0;
    }

    /// <summary>Activates the e-mail's member when the code matches.</summary>
    public static bool CheckSecurityCode(string email, string code)
    {
      // Both the e-mail, in any case, and the code must match; a wrong code leaves Activation as
      // it was and returns false.
      return Execute("update member set Activation = 1 where lower(email) = lower(@pEmail) and SecurityCode = @pCode", "@pEmail", email, "@pCode", code) > 0;
    }

    public long Balance(Currency currency, AccountType type = AccountType.CashAvailable)
    {
      // 0 when the member has no such account.
      return Account.Select(Id, currency, type, false)?.Amount ?? 0;
    }

    /// <summary>Adds one PlayerBalance per account; returns the currencies sent.</summary>
    public IEnumerable<Currency> AddBalances(List<ServerMsg> msgs, Currency? currency = null)
    {
      var accounts = Account.GetBalances(Id, currency);
      msgs.AddRange(accounts.Select(a => ServerMsg.PlayerBalance(Id, a.Amount, a.CurrencyDisplay, a.Type)));
      // Each currency is listed once, even when several account types share it.
      return accounts.Select(a => a.CurrencyDisplay).Distinct().ToList();
    }

    /// <summary>Ids up the idparent chain, nearest first.</summary>
    public IEnumerable<int> GetParents()
    {
      var parents = new List<int>();
      // Stops at parent id 0, at an id Cache cannot find, or at an id already listed, so a loop in
      // the data ends. Example: IdParent 5, whose parent is 3, whose parent is 0, gives [5, 3]; if
      // 3's parent were 5 it also gives [5, 3].
      for (int id = IdParent; id != 0 && !parents.Contains(id); id = Cache(id)?.IdParent ?? 0)
        parents.Add(id);
      return parents;
    }

    public bool CheckPassword(string password)
    {
      using (SqlConnection dbConn = Sql.GetConnection())
      {
        SqlCommand cmd = new SqlCommand("select Password from member where id = @pId", dbConn);
        cmd.Parameters.Add("@pId", SqlDbType.Int).Value = Id;
        // Reads the stored password fresh from the row and compares it to the given password
        // encoded the way CreateAccount and SetPassword store it.
        return Sql.DbNullToString(cmd.ExecuteScalar()) == Convert.ToBase64String(MemberUtil.Encrypt(password));
      }
    }

    public void SetPassword(string password)
    {
      Execute("update member set Password = @pPassword where id = @pId", "@pPassword", Convert.ToBase64String(MemberUtil.Encrypt(password)), "@pId", Id);
    }

    public void UpdateProfile(MemberProfile profile)
    {
      using (SqlConnection dbConn = Sql.GetConnection())
      {
        // Password, activation and RunItTwice are left as they are.
        SqlCommand cmd = new SqlCommand(@"update member set username = @pUsername, email = @pEmail, FirstName = @pFirstName, LastName = @pLastName, Avatar = @pAvatar,
 Address = @pAddress, City = @pCity, State = @pState, Zip = @pZip, Country = @pCountry, Phone = @pPhone, Gender = @pGender, AgeGroup = @pAgeGroup where id = @pId", dbConn);
        AddProfileParameters(cmd, profile);
        cmd.Parameters.Add("@pId", SqlDbType.Int).Value = Id;
        cmd.ExecuteNonQuery();
      }
      // Reloads this object and drops the cached copy, so Cache returns the new profile.
      RefreshData();
    }

    public void SetRunItTwice(bool runItTwice)
    {
      Execute("update member set RunItTwice = @pRunItTwice where id = @pId", "@pRunItTwice", runItTwice, "@pId", Id);
      // Row, object and cache are kept in line: the in-memory flag is set directly, and removing
      // the entry makes the next Cache call reload.
      Profile.RunItTwice = runItTwice;
      HttpRuntime.Cache.Remove(CacheKey + Id);
    }

    public void SetDateLastLogout()
    {
      // Stored in UTC, like DateCreate.
      Execute("update member set DateLastLogout = @pDate where id = @pId", "@pDate", DateTime.UtcNow, "@pId", Id);
    }

    /// <summary>Reloads this member from its row and drops the cached copy.</summary>
    public void RefreshData()
    {
      // Hydrate builds a new Profile, so references to the old profile keep the old values.
      Query("select * from member where id = @pValue", Id, this);
      HttpRuntime.Cache.Remove(CacheKey + Id);
    }
  }
}
