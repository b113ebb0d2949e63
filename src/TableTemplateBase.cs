/*
 * Loads, edits and persists table and tournament templates, and works out when a scheduled one
 * runs next. Hydrate turns a row into an object and maps legacy or empty column values to
 * defaults; the object can then be copied into summaries or into another template. Saving a new
 * template takes two commands: Insert creates the row with part of the columns and sets
 * IdTemplate, then Update writes every column. CreateSitnGoTables seeds rows of type SitNGo
 * straight into the same table.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;

namespace PokerGameServer
{
  [Serializable]
  public class TableTemplateBase
  {

    /// <summary>
    /// Stored in the TTP column in seconds; Hydrate treats any stored value up to
    /// LegacyTimeToPlayFast as fast, and Insert and Update write one of these two values back from
    /// IsFast.
    /// </summary>
    private const int LegacyTimeToPlayNormal = 18; //in sec
    private const int LegacyTimeToPlayFast = 15; //in sec
    /// <summary>
    /// Used by Hydrate whenever the PeriodDuration column reads as zero.
    /// </summary>
    public const int DefaultPeriodDuration = 5; //in min
    /// <summary>
    /// Sentinel outside the 0 to 6 range of DayOfWeek; a template whose Day holds it runs once at
    /// DateOnce instead of on a weekly schedule.
    /// </summary>
    private const DayOfWeek RunOnce = (DayOfWeek)(-2);

    public int IdTemplate { get; set; }
    public string Name { get; set; }
    public string Description { get; set; }
    public Currency Currency { get; set; }
    public VariantType Variant { get; set; }
    public LimitType Limit { get; set; }
    public TableType Type { get; set; }
    public bool IsFast { get; set; }

    [Obsolete("Use is fast property")]
    public int TimeToPlay { get; set; } //in sec
    public long Blind { get; set; }
    public long Fee { get; set; }
    public bool Freeroll { get; set; }
    public bool InitialBuyFree { get; set; }
    public int Color { get; set; }
    /// <summary>
    /// Charged on entry: 0 when either Freeroll or InitialBuyFree is set, otherwise Fee. Fee itself
    /// keeps the stored amount in both cases.
    /// </summary>
    public long EntryFee { get { return Freeroll || InitialBuyFree ? 0 : Fee; } }
    public int MinPlayers { get; set; }
    public int MaxPlayers { get; set; }
    public DayOfWeek Day { get; set; }//RunOnce if run once
    public TimeSpan Time { get; set; }
    public DateTime DateOnce { get; set; }
    public int ReBuyNb { get; set; }
    public int ReBuyPeriod { get; set; }
    public int ReBuyThreshold { get; set; }
    public int AddOnNb { get; set; }
    public int AddOnPeriod { get; set; }
    public int PrizeNbWinners { get; set; }
    public long PrizeGuaranteed { get; set; }
    public int TimeBeforeRegistration { get; set; }
    public int TimeBeforeShow { get; set; }
    public int LateRegistrationPeriod { get; set; }
    public int PeriodDuration { get; set; }
    public string Password { get; set; }
    public bool Deleted { get; set; }
    public long SatelliteAmount { get; set; }
    public int NbChips { get; set; }
    public bool Private { get; set; }
    public bool PlayersWithDepositOnly { get; set; }
    public bool RestrictionOnlyPlayerWhoPaidRake { get; set; }
    public bool IsAnonymous { get; set; }
    /// <summary>
    /// Member ids read from the space-separated PreRegister column; null when that column is empty,
    /// and written back space-joined by Update.
    /// </summary>
    public HashSet<int> PreRegisterPlayers;

    /// <summary>
    /// Every type other than CashTable counts as a tournament, SitNGo and Scheduled included.
    /// </summary>
    public bool IsTournament => Type != TableType.CashTable;

    /// <summary>
    /// Columns read with a plain cast must hold a value, since unboxing DBNull into int, long or
    /// bool, or casting it to string, throws; the Sql.DbNullTo helpers handle the columns that may
    /// be empty.
    /// </summary>
    public void Hydrate(SqlDataReader dr)
    {
      IdTemplate = (int)dr["id"];
      Type = (TableType)(int)dr["Type"];
      Name = (string)dr["name"];
      Description = Sql.DbNullToString(dr["Description"]);
      Blind = (long)dr["blind"];
      Currency = (Currency)(int)dr["currency"];
      Variant = (VariantType)(int)dr["Variant"];
      Limit = (LimitType)(int)dr["limit"];
      if (Limit == LimitType.None)
        Limit = LimitType.NL; //no limit to NL
      // IsFast comes from the stored seconds: 15 or 12 gives true, 18 gives false. TimeToPlay
      // keeps the raw value.
      var ttp = TimeToPlay = (int)dr["ttp"]; //in sec
      IsFast = ttp <= LegacyTimeToPlayFast;
      Fee = Sql.DbNullToInt64(dr["EntryFee"]);
      Freeroll = (bool)dr["Freeroll"];
      InitialBuyFree = Sql.DbNullToBool(dr["InitialBuyFree"]);
      Color = Sql.DbNullToInt(dr["Color"]);
      MinPlayers = Sql.DbNullToInt(dr["MinPlayers"]);
      MaxPlayers = Sql.DbNullToInt(dr["MaxPlayers"]);
      // A SitNGo template with no player cap stored gets 10 seats; other types keep 0.
      if (MaxPlayers == 0 && Type == TableType.SitNGo)
        MaxPlayers = 10;
      Day = (DayOfWeek)Sql.DbNullToInt(dr["DayOfWeek"]);
      DateOnce = Sql.DbNullToDateTime(dr["DateOnce"]);
      Time = Sql.DbNullToTimeSpan(dr["Time"]);

      ReBuyNb = (int)dr["ReBuyNb"];
      ReBuyPeriod = (int)dr["ReBuyPeriod"];
      ReBuyThreshold = (int)dr["ReBuyThreshold"];
      AddOnNb = (int)dr["AddOnNb"];
      AddOnPeriod = (int)dr["AddOnPeriod"];
      PrizeNbWinners = Sql.DbNullToInt(dr["PrizeNbWinners"]);
      PrizeGuaranteed = Sql.DbNullToInt64(dr["PrizeGaranties"]);
      TimeBeforeRegistration = (int)dr["TimeBeforeRegistration"];
      LateRegistrationPeriod = Sql.DbNullToInt(dr["LateRegistrationPeriod"]);
      TimeBeforeShow = (int)dr["TimeBeforeShow"];
      PeriodDuration = Sql.DbNullToInt(dr["PeriodDuration"]);
      if (PeriodDuration == 0)
        PeriodDuration = DefaultPeriodDuration;
      Password = Sql.DbNullToString(dr["Password"]);
      Deleted = (bool)dr["deleted"];
      SatelliteAmount = Sql.DbNullToInt64(dr["SatelliteAmount"]);
      // Example: a column value of "12 7 7" gives the set {12, 7}; duplicates collapse and extra
      // spaces are skipped, but any non-numeric token makes int.Parse throw.
      var preRegister = Sql.DbNullToString(dr["PreRegister"]);
      if (!string.IsNullOrEmpty(preRegister))
        PreRegisterPlayers = new HashSet<int>(preRegister.Split(" ".ToArray(), StringSplitOptions.RemoveEmptyEntries).Select(int.Parse));
      else
        PreRegisterPlayers = null;
      Private = Sql.DbNullToBool(dr["Private"]);
      PlayersWithDepositOnly = Sql.DbNullToBool(dr["DepositOnly"]);
      RestrictionOnlyPlayerWhoPaidRake = Sql.DbNullToBool(dr["RestrictionOnlyPlayerWhoPaidRake"]);
      NbChips = Sql.DbNullToInt(dr["NbChips"]);
      // Templates with no chip count stored start players with 2500 chips.
      if (NbChips == 0)
        NbChips = 2500;
      IsAnonymous = Sql.DbNullToBool(dr["IsAnonymous"]);
    }

    /// <summary>
    /// Fills a cash-table summary with the fields it shows; tournament-only settings are not
    /// copied.
    /// </summary>
    public void CopyDataToSummary(TableSummary summary)
    {
      summary.Type = Type;
      summary.Variant = Variant;
      summary.Name = Name;
      summary.Currency = Currency;
      summary.TimeToPlay = TimeToPlay;
      summary.IsFast = IsFast;
      summary.Limit = Limit;
      summary.Blind = Blind;
      summary.Password = Password;
      summary.IsPrivate = Private;
      summary.Color = Color;
      summary.Deleted = Deleted;
      summary.MaxPlayers = MaxPlayers;
      summary.IsAnonymous = IsAnonymous;
    }

    /// <summary>
    /// Copies Fee as EntryFee, so the summary receives the stored fee even for freerolls, not the
    /// zero given by the EntryFee property. PreRegisterPlayers is passed by reference, so the
    /// summary and the template share one set.
    /// </summary>
    public void CopyDataToSummary(TournamentSummary summary)
    {
      summary.Type = Type;
      summary.Variant = Variant;
      summary.Name = Name;
      summary.Currency = Currency;
      summary.TimeToPlay = TimeToPlay;
      summary.IsFast = IsFast;
      summary.Limit = Limit;
      summary.Password = Password;
      summary.EntryFee = Fee;
      summary.MaxPlayers = MaxPlayers;
      summary.MinPlayers = MinPlayers;
      summary.Description = Description;
      summary.Freeroll = Freeroll;
      summary.InitialBuyFree = InitialBuyFree;
      summary.Color = Color;
      summary.PrizeGuaranteed = PrizeGuaranteed;
      summary.PeriodDuration = PeriodDuration;
      summary.TimeBeforeShow = TimeBeforeShow;
      summary.TimeBeforeRegistration = TimeBeforeRegistration;
      summary.LateRegistrationPeriod = LateRegistrationPeriod;
      summary.Deleted = Deleted;
      summary.ReBuyNbLimit = ReBuyNb;
      summary.ReBuyPeriod = ReBuyPeriod;
      summary.ReBuyThreshold = ReBuyThreshold;
      summary.AddOnNbLimit = AddOnNb;
      summary.AddOnPeriod = AddOnPeriod;
      summary.SatelliteAmount = SatelliteAmount;
      summary.PreRegisterPlayers = PreRegisterPlayers;
      summary.Private = Private;
      summary.PlayersWithDepositOnly = PlayersWithDepositOnly;
      summary.RestrictionOnlyPlayerWhoPaidRake = RestrictionOnlyPlayerWhoPaidRake;
      summary.TournamentStartupChips = NbChips;
    }

    /// <summary>
    /// Copies from this template into the given one. IdTemplate, PrizeNbWinners and the rebuy and
    /// add-on fields of the target are left as they were, and PreRegisterPlayers ends up as one set
    /// shared by both objects.
    /// </summary>
    public void CopyData(TableTemplateBase template)
    {
      template.Type = Type;
      template.Variant = Variant;
      template.Name = Name;
      template.Currency = Currency;
      template.TimeToPlay = TimeToPlay;
      template.IsFast = IsFast;
      template.Limit = Limit;
      template.Blind = Blind;
      template.Password = Password;
      template.Fee = Fee;
      template.MaxPlayers = MaxPlayers;
      template.MinPlayers = MinPlayers;
      template.Description = Description;
      template.Freeroll = Freeroll;
      template.InitialBuyFree = InitialBuyFree;
      template.Color = Color;
      template.PrizeGuaranteed = PrizeGuaranteed;
      template.PeriodDuration = PeriodDuration;
      template.Time = Time;
      template.Day = Day;
      template.DateOnce = DateOnce;
      template.TimeBeforeShow = TimeBeforeShow;
      template.TimeBeforeRegistration = TimeBeforeRegistration;
      template.LateRegistrationPeriod = LateRegistrationPeriod;
      template.Deleted = Deleted;
      template.SatelliteAmount = SatelliteAmount;
      template.PreRegisterPlayers = PreRegisterPlayers;
      template.Private = Private;
      template.PlayersWithDepositOnly = PlayersWithDepositOnly;
      template.RestrictionOnlyPlayerWhoPaidRake = RestrictionOnlyPlayerWhoPaidRake;
      template.NbChips = NbChips;
      template.IsAnonymous = IsAnonymous;
    }

    /// <summary>
    /// Returns non-deleted templates of one type; isPrivate true selects rows with a password. For
    /// false the null argument formats as an empty string, giving "password is  null", so only
    /// templates without a password come back.
    /// </summary>
    public static List<TableTemplateBase> Find(TableType type, bool isPrivate)
    {
      var res = new List<TableTemplateBase>();
      using (var conn = Sql.GetConnection())
      {
        var cmd = new SqlCommand(string.Format("select * from TableTemplate where type = {0} and password is {1} null and deleted = 0",
            (int)type, isPrivate ? "not" : null), conn);
        var dr = cmd.ExecuteReader();
        while (dr.Read())
        {
          var template = new TableTemplateBase();
          template.Hydrate(dr);
          res.Add(template);
        }
      }
      return res;
    }

    public TableTemplateBase()
    {
    }

    /// <summary>
    /// An id of 0 leaves every field at its default; for an id with no row nothing is read either,
    /// and IdTemplate stays 0.
    /// </summary>
    public TableTemplateBase(int id)
    {
      if (id == 0)
        return;
      using (var conn = Sql.GetConnection())
      {
        var cmd = new SqlCommand(@"select * from TableTemplate where id = @pid", conn);
        cmd.Parameters.Add("@pid", SqlDbType.Int).Value = id;
        var dr = cmd.ExecuteReader();
        if (dr.Read())
          Hydrate(dr);
      }
    }

    /// <summary>
    /// Soft delete: the row stays, Find no longer returns it, but the id constructor still loads
    /// it.
    /// </summary>
    public static void Delete(int id)
    {
      using (var conn = Sql.GetConnection())
      {
        var cmd = new SqlCommand(@"update TableTemplate set deleted = 1 where id = @pid", conn);
        cmd.Parameters.Add("@pid", SqlDbType.Int).Value = id;
        cmd.ExecuteNonQuery();
      }
    }

    /// <summary>
    /// Update runs every time, also straight after Insert: Insert writes only part of the columns
    /// and sets IdTemplate, and Update then fills in the rest, such as Description, player counts,
    /// fee, schedule, password and pre-registrations. Without the Update call those columns would
    /// stay unset on new rows.
    /// </summary>
    public void Save()
    {
      if (IdTemplate == 0)
        Insert();
      Update();
    }

    private void Insert()
    {
      using (var conn = Sql.GetConnection())
      {
        var cmd = new SqlCommand(@"insert into TableTemplate (name, Time, Blind, Freeroll, InitialBuyFree,Color, Currency, TTP, [Limit], Variant, Type,
        ReBuyNb, ReBuyPeriod, ReBuyThreshold, AddOnNb, AddOnPeriod, TimeBeforeRegistration,LateRegistrationPeriod,TimeBeforeShow, SatelliteAmount, NbChips, IsAnonymous) 
values (@pName, @pTime, @pBlind, @pFreeroll, @pInitialBuyFree, @pColor, @pCurrency,@pttp, @pLimit, @pVariant, @pType,
@pReBuyNb, @pReBuyPeriod, @pReBuyThreshold, @pAddOnNb, @pAddOnPeriod, @pTimeBeforeRegistration,@pLateRegistrationPeriod,@pTimeBeforeShow,
@pSatelliteAmount, @pNbChips, @pIsAnonymous); 
select @@identity;", conn);
        cmd.Parameters.Add("@pName", SqlDbType.NVarChar).Value = Name;
        cmd.Parameters.Add("@pTime", SqlDbType.Time).Value = Time;
        cmd.Parameters.Add("@pBlind", SqlDbType.BigInt).Value = Blind;
        cmd.Parameters.Add("@pFreeroll", SqlDbType.Bit).Value = Freeroll;
        cmd.Parameters.Add("@pInitialBuyFree", SqlDbType.Bit).Value = InitialBuyFree;
        cmd.Parameters.Add("@pColor", SqlDbType.Int).Value = Color;
        cmd.Parameters.Add("@pCurrency", SqlDbType.Int).Value = (int)Currency;
        // TTP is derived from IsFast, so a TimeToPlay other than 15 or 18 is not written.
        cmd.Parameters.Add("@pTTP", SqlDbType.Int).Value = IsFast ? LegacyTimeToPlayFast : LegacyTimeToPlayNormal;
        cmd.Parameters.Add("@pLimit", SqlDbType.Int).Value = (int)Limit;
        cmd.Parameters.Add("@pType", SqlDbType.Int).Value = (int)Type;
        cmd.Parameters.Add("@pVariant", SqlDbType.Int).Value = (int)Variant;
        cmd.Parameters.Add("@pReBuyNb", SqlDbType.Int).Value = ReBuyNb;
        cmd.Parameters.Add("@pReBuyPeriod", SqlDbType.Int).Value = ReBuyPeriod;
        cmd.Parameters.Add("@pReBuyThreshold", SqlDbType.Int).Value = ReBuyThreshold;
        cmd.Parameters.Add("@pAddOnNb", SqlDbType.Int).Value = AddOnNb;
        cmd.Parameters.Add("@pAddOnPeriod", SqlDbType.Int).Value = AddOnPeriod;
        cmd.Parameters.Add("@pTimeBeforeRegistration", SqlDbType.Int).Value = TimeBeforeRegistration;
        cmd.Parameters.Add("@pLateRegistrationPeriod", SqlDbType.Int).Value = LateRegistrationPeriod;
        cmd.Parameters.Add("@pTimeBeforeShow", SqlDbType.Int).Value = TimeBeforeShow;
        cmd.Parameters.Add("@pSatelliteAmount", SqlDbType.BigInt).Value = SatelliteAmount;
        cmd.Parameters.Add("@pNbChips", SqlDbType.Int).Value = NbChips;
        cmd.Parameters.Add("@pIsAnonymous", SqlDbType.Bit).Value = IsAnonymous;
        // select @@identity returns the new row id, which Update then uses in its where clause.
        IdTemplate = Sql.DbNullToInt(cmd.ExecuteScalar());
      }
    }
    private void Update()
    {
      using (var conn = Sql.GetConnection())
      {
        var cmd = new SqlCommand(@"update TableTemplate set name = @pName, Description = @pDescription, Variant = @pVariant, MinPlayers = @pMinPlayers, MaxPlayers = @pMaxPlayers,
DayOfWeek = @pDayOfWeek, Time = @pTime, Blind = @pBlind, EntryFee = @pEntryFee, Freeroll = @pFreeroll, InitialBuyFree = @pInitialBuyFree, Color = @pColor, Currency = @pCurrency, [Limit] = @pLimit, TTP = @pTTP,
PeriodDuration = @pPeriodDuration, ReBuyNb = @pReBuyNb, ReBuyPeriod = @pReBuyPeriod, ReBuyThreshold = @pReBuyThreshold, AddOnNb = @pAddOnNb, AddOnPeriod = @pAddOnPeriod,
DateOnce = @pDateOnce, PrizeNbWinners = @pPrizeNbWinners, PrizeGaranties = @pPrizeGaranties, TimeBeforeRegistration = @pTimeBeforeRegistration, LateRegistrationPeriod = @pLateRegistrationPeriod, TimeBeforeShow = @pTimeBeforeShow,
[Password] = @pPassword, SatelliteAmount = @pSatelliteAmount, PreRegister = @pPreRegister, Private = @pPrivate, DepositOnly = @pPlayersWithDepositOnly, RestrictionOnlyPlayerWhoPaidRake = @pRestrictionOnlyPlayerWhoPaidRake, NbChips = @pNbChips, IsAnonymous = @pIsAnonymous
where id = @pid", conn);
        cmd.Parameters.Add("@pName", SqlDbType.NVarChar).Value = Name;
        cmd.Parameters.Add("@pDescription", SqlDbType.NVarChar).Value = Sql.ToDbNull(Description);
        cmd.Parameters.Add("@pVariant", SqlDbType.Int).Value = (int)Variant;
        cmd.Parameters.Add("@pMinPlayers", SqlDbType.Int).Value = MinPlayers;
        cmd.Parameters.Add("@pMaxPlayers", SqlDbType.Int).Value = MaxPlayers;
        cmd.Parameters.Add("@pDayOfWeek", SqlDbType.Int).Value = (int)Day;
        cmd.Parameters.Add("@pTime", SqlDbType.Time).Value = Time;
        cmd.Parameters.Add("@pBlind", SqlDbType.BigInt).Value = Blind;
        cmd.Parameters.Add("@pEntryFee", SqlDbType.BigInt).Value = Fee;
        cmd.Parameters.Add("@pFreeroll", SqlDbType.Bit).Value = Freeroll;
        cmd.Parameters.Add("@pInitialBuyFree", SqlDbType.Bit).Value = InitialBuyFree;
        cmd.Parameters.Add("@pColor", SqlDbType.Int).Value = Color;
        cmd.Parameters.Add("@pCurrency", SqlDbType.Int).Value = (int)Currency;
        cmd.Parameters.Add("@pLimit", SqlDbType.Int).Value = (int)Limit;
        cmd.Parameters.Add("@pTTP", SqlDbType.Int).Value = IsFast ? LegacyTimeToPlayFast : LegacyTimeToPlayNormal;
        cmd.Parameters.Add("@pPeriodDuration", SqlDbType.Int).Value = PeriodDuration;
        cmd.Parameters.Add("@pReBuyNb", SqlDbType.Int).Value = ReBuyNb;
        cmd.Parameters.Add("@pReBuyPeriod", SqlDbType.Int).Value = ReBuyPeriod;
        cmd.Parameters.Add("@pReBuyThreshold", SqlDbType.Int).Value = ReBuyThreshold;
        cmd.Parameters.Add("@pAddOnNb", SqlDbType.Int).Value = AddOnNb;
        cmd.Parameters.Add("@pAddOnPeriod", SqlDbType.Int).Value = AddOnPeriod;
        // Nullable columns go through Sql.ToDbNull; a null PreRegisterPlayers set is sent to that
        // helper as an empty string.
        cmd.Parameters.Add("@pDateOnce", SqlDbType.DateTime).Value = Sql.ToDbNull(DateOnce);
        cmd.Parameters.Add("@pPrizeNbWinners", SqlDbType.Int).Value = Sql.ToDbNull(PrizeNbWinners);
        cmd.Parameters.Add("@pPrizeGaranties", SqlDbType.BigInt).Value = Sql.ToDbNull(PrizeGuaranteed);
        cmd.Parameters.Add("@pTimeBeforeRegistration", SqlDbType.Int).Value = TimeBeforeRegistration;
        cmd.Parameters.Add("@pLateRegistrationPeriod", SqlDbType.Int).Value = LateRegistrationPeriod;
        cmd.Parameters.Add("@pTimeBeforeShow", SqlDbType.Int).Value = TimeBeforeShow;
        cmd.Parameters.Add("@pPassword", SqlDbType.NVarChar).Value = Sql.ToDbNull(Password);
        cmd.Parameters.Add("@pSatelliteAmount", SqlDbType.BigInt).Value = SatelliteAmount;
        cmd.Parameters.Add("@pPreRegister", SqlDbType.VarChar).Value = Sql.ToDbNull(PreRegisterPlayers == null ? "" : string.Join(" ", PreRegisterPlayers));
        cmd.Parameters.Add("@pPrivate", SqlDbType.Bit).Value = Private;
        cmd.Parameters.Add("@pPlayersWithDepositOnly", SqlDbType.Bit).Value = PlayersWithDepositOnly;
        cmd.Parameters.Add("@pRestrictionOnlyPlayerWhoPaidRake", SqlDbType.Bit).Value = RestrictionOnlyPlayerWhoPaidRake;
        cmd.Parameters.Add("@pNbChips", SqlDbType.Int).Value = NbChips;
        cmd.Parameters.Add("@pIsAnonymous", SqlDbType.Bit).Value = IsAnonymous;
        cmd.Parameters.Add("@pid", SqlDbType.Int).Value = IdTemplate;
        cmd.ExecuteNonQuery();
      }
    }

    /// <summary>
    /// Returns DateTime.MinValue for any non-scheduled template and DateOnce as stored for a
    /// run-once one; every other schedule is computed from the current UTC time.
    /// </summary>
    public DateTime CalculateNextDateRunUtc()
    {
      if (Type != TableType.Scheduled)
        return DateTime.MinValue;

      if (Day == RunOnce)
        return DateOnce;
      return CalculateNextDateRun(DateTime.UtcNow, Day, Time);
    }

    /// <summary>
    /// Places timeOfTheDay on start's date and, if that moment is earlier than start, moves to the
    /// next day; then, for a day from 0 to 6, steps forward one day at a time until the weekday
    /// matches. A negative day other than RunOnce skips the weekday search and gives the next daily
    /// occurrence. Example: start Wednesday 10:00, time 09:00, Friday gives Wednesday 09:00, then
    /// Thursday 09:00, then Friday 09:00. A time equal to start returns start itself.
    /// </summary>
    public static DateTime CalculateNextDateRun(DateTime start, DayOfWeek dayOfWeek, TimeSpan timeOfTheDay)
    {
      if (dayOfWeek == RunOnce)
        throw new Exception("Cannot accept run once for this methods");
      var dt = start.Date;
      dt = dt.Add(timeOfTheDay);
      if (dt < start)
        dt = dt.AddDays(1);

      if ((int)dayOfWeek >= 0)
        while (dt.DayOfWeek != dayOfWeek)
          dt = dt.AddDays(1);
      return dt;
    }

    public static void CreateSitnGoTables()
    {
      using (var conn = Sql.GetConnection())
      {
        // Seeding stops when more than 20 rows already have type 2. Otherwise each currency gets 2
        // speeds × 6 player counts × 4 fees = 48 rows, with the player count stored as minplayers
        // and no MaxPlayers, Blind or other columns set.
        if (Sql.DbNullToInt(new SqlCommand("select count(*) id from [tableTemplate] where [type] = 2", conn).ExecuteScalar()) > 20)
          return;
        foreach (Currency currency in Settings.Currencies)
          foreach (int timeToPlay in new List<int> { LegacyTimeToPlayFast, LegacyTimeToPlayNormal })
            foreach (int nbPlayers in new List<int> { 2, 3, 4, 5, 8, 10 })
              foreach (var entryFee in new List<int> { 500, 1000, 5000, 10000 })
              {
                var cmd = new SqlCommand(@"insert into [tableTemplate] (type, name, currency,ttp, limit, entryFee, minplayers) values (@pType, @pName, @pCurrency, @pttp, @plimit, @pentryFee, @pminplayers)", conn);
                cmd.Parameters.Add("@pName", SqlDbType.VarChar).Value = string.Format("Sit 'N' Go {0} players", nbPlayers);
                cmd.Parameters.Add("@pType", SqlDbType.Int).Value = (int)TableType.SitNGo;
                cmd.Parameters.Add("@pttp", SqlDbType.Int).Value = timeToPlay;
                cmd.Parameters.Add("@pLimit", SqlDbType.Int).Value = (int)LimitType.NL;
                cmd.Parameters.Add("@pCurrency", SqlDbType.Int).Value = (int)currency;
                cmd.Parameters.Add("@pentryFee", SqlDbType.Int).Value = entryFee;
                cmd.Parameters.Add("@pminplayers", SqlDbType.Int).Value = nbPlayers;
                cmd.ExecuteNonQuery();
              }
      }
    }
  }
}
