/*
 * Loads key/value rows from the settings table into a case-insensitive dictionary, fills defaults
 * for some missing keys, and parses many values into static fields. The dictionary lives in
 * HttpRuntime.Cache for 30 minutes, and All reloads it when the entry is gone. Typed properties
 * read either those static fields, the dictionary through Get, or lazily parsed backing fields
 * (JSON schedules, the super agent set). Writes go through Update, which upserts the row and by
 * default calls CacheRemove. CacheRemove clears the lazy fields, drops the cache entry and reloads
 * at once, so later reads see the new value.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.Text;

namespace PokerGameServer
{
    public static class Settings
    {
        /// <summary>
        /// Built once and shared by Rakes, UpdateRakeSchedule and RakebackStructure for both
        /// reading and writing JSON.
        /// </summary>
        private static readonly DataContractJsonSerializer SerializerRakeSchedule = new DataContractJsonSerializer(typeof(RakeSchedule));
        private static readonly DataContractJsonSerializer SerializerRakeBackSchedule = new DataContractJsonSerializer(typeof(RakebackSchedule));

        /// <summary>
        /// Cache key for the parsed dictionary; All reads it, LoadAndParse inserts it and
        /// CacheRemove removes it.
        /// </summary>
        public const string SettingCache = "SettingsDic";

        /// <summary>
        /// Resets the lazily built fields so their getters parse again on next use; _isBitcoin,
        /// _houseId and _houseTrustId are not touched here and keep their first computed values.
        /// _realMoney is set to the enum's zero value, and RealMoney only recomputes when the field
        /// equals PlayMoney.
        /// </summary>
        public static void CacheRemove()
        {
            _realMoney = 0;
            _rakeSchedule = null;
            _SuperAgent = null;
            _rakebackStructure = null;
            _CheatingAnalysisSetting = null;
            // Removing and then reloading at once means the next All read finds a filled entry,
            // and the static fields set by LoadAndParse are reassigned from the fresh rows.
            System.Web.HttpRuntime.Cache.Remove(SettingCache);
            LoadAndParse();
        }

        #region AppSetting

        /// <summary>
        /// Keys of rows in the settings table; lookups ignore case because every dictionary built
        /// here uses CurrentCultureIgnoreCase.
        /// </summary>
        public const string VerionRequiredTag = "_VerionRequired";
        public const string RakebackStructureTag = "_RakebackStructure";
        public const string RakebackDateLastGiven = "_RakebackDateLastGiven";
        private const string CheatingAnalysisTag = "_CheatingAnalysisTag";
        public const string CollusionGroupMinBlindTag = "_CollusionGroupMinBlind";
        public const string SuperAgentsTag = "_SuperAgents";
        public const string AdminsTag = "_Admins";

        /// <summary>
        /// Zero means not yet looked up; HouseTrustId fills it on first read.
        /// </summary>
        private static int _houseTrustId;
        private static RakebackSchedule _rakebackStructure;
        /// <summary>
        /// Null until IsSuperAgent first builds it; CacheRemove sets it back to null.
        /// </summary>
        private static HashSet<int> _SuperAgent;
        private static CheatingAnalysisSetting _CheatingAnalysisSetting;

        /// <summary>
        /// On first call, splits the _SuperAgents value on single spaces, drops tokens that repeat
        /// ignoring case, passes each token to Member.Select and keeps the Id of every non-null
        /// result. Example: "bob Bob alice" leaves tokens bob and alice; if only alice resolves,
        /// the set holds just her Id. Two adjacent spaces give an empty token, which is also passed
        /// to Member.Select.
        /// </summary>
        public static bool IsSuperAgent(int idMember)
        {
            if (_SuperAgent == null)
            {
                var admins = Get(SuperAgentsTag);
                if (!string.IsNullOrWhiteSpace(admins))
                {
                    _SuperAgent = new HashSet<int>(new HashSet<string>(admins.Split(new[]{' '}), StringComparer.CurrentCultureIgnoreCase).Select(Member.Select).Where(a => a != null).Select(a => a.Id));
                }
                else
                {
                    // A blank or missing value still stores a set, so the parse is not repeated
                    // and every id returns false.
                    _SuperAgent = new HashSet<int>();
                }
            }
            return _SuperAgent.Contains(idMember);
        }

        /// <summary>
        /// Reassigned by each load: a default Version when the value is missing or blank;
        /// Version.TryParse writes null into the out variable when a non-blank value fails to
        /// parse.
        /// </summary>
        public static Version VersionRequired;
        public static string CollusionGroupMinBlind;
        public const string TimeZoneTag = "TimeZone";
        public const string RakeScheduleTag = "_RakeSchedule";
        private static RakeSchedule _rakeSchedule;
        public const string IpNotRestrictedTag = "_IpNotRestricted";
        private const string IpRestrictionModeRingTag = "_IpRestrictionModeRing";
        private const string IpRestrictionModeTournamentTag = "_IpRestrictionModeTournament";
        public const string BlacklistMacAddressTag = "_BlacklistMacAddress";
        /// <summary>
        /// Both blacklist lists are rebuilt as new instances on every load, so code holding an
        /// older reference keeps the old entries.
        /// </summary>
        public static List<string> BlacklistMacAddress;
        public const string BlacklistComputerNameTag = "_BlacklistComputerName";
        public static List<string> BlacklistComputerName;
        private const string TransferP2PDailyLimitTag = "_TransferP2PDailyLimit";
        public static int TimeToPlayFast;
        public static int TimeToPlayNormal;
        public const string TimeBankStartTag = "_TimeBankStart";
        public const string TimeBankMaxTag = "_TimeBankMax";
        public static int TimeBankStart;
        public static int TimeBankMax;

        // ReSharper disable once InconsistentNaming
        private static bool? _isBitcoin;

        public const string BitcoinFolderTransactionsTag = "BitcoinFolderTransactions";
        private static string BitcoinFeeTag = "BitcoinFee";
        // ReSharper disable once InconsistentNaming
        public static long BitcoinFee;
        public const string DefaultAffiliateTag = "_DefaultAffiliate";

        /// <summary>
        /// Zero means not yet looked up; HouseId fills it on first read.
        /// </summary>
        private static int _houseId;

        /// <summary>
        /// Minimum buyin, value defines multiplier of bigblind or ante value (whatever greater)
        /// </summary>
        public const string RingBuyInMinBbTag = "RingBuyInMinBb";
        /// <summary>
        /// Filled by LoadAndParse; 35 when the key is missing.
        /// </summary>
        public static long RingBuyInMinBb;

        /// <summary>
        /// Maximum buyin, value defines multiplier of bigblind or ante value (whatever greater)
        /// </summary>
        public const string RingBuyInMaxBbTag = "RingBuyInMaxBb";
        /// <summary>
        /// Filled by LoadAndParse; 100 when the key is missing.
        /// </summary>
        public static long RingBuyInMaxBb;

        public static string WebSite;

        private const string EnablePointsTag = "EnablePoints";
        private const string PointExchangeRatePointsTag = "PointExchangeRatePoints";
        private const string PointExchangeRateValueTag = "PointExchangeRateValue";

        public const string AutoBlockingIpGameEnableTag = "_AutoBlockingIpGameEnable";
        public static bool AutoBlockingIpGameEnable;
        public const string AutoBlockingIpGameTag = "_AutoBlockingIpGame";
        public static HashSet<string> AutoBlockingIpGame;

        public const string AutoBlockingIpWebEnableTag = "_AutoBlockingIpWebEnable";
        public static bool AutoBlockingIpWebEnable;
        public const string AutoBlockingIpWebTag = "_AutoBlockingIpWeb";
        public static HashSet<string> AutoBlockingIpWeb;

        public const string AutoBlockingMacGameEnableTag = "_AutoBlockingMacGameEnable";
        public static bool AutoBlockingMacGameEnable;
        public const string AutoBlockingMacGameTag = "_AutoBlockingMacGame";
        public static HashSet<string> AutoBlockingMacGame;
        private const string ProfitRingLastTransactionComputedTag = "_ProfitRingLastTransactionComputed";
        private const string RestrictionRakeAmountTag = "_RestrictionRakeAmount";
        private const string BlockedOnFailedLoginTag = "_BlockedOnFailedLogin";
        public const string TDSTaxFreeTag = "_TDSTaxFreeTag";
        public const string TDSTaxPercentageTag = "_TDSTaxPercentageTag";
        /// <summary>
        /// Returns the cached dictionary, or loads from the database when the entry was never
        /// stored or has expired. The returned instance is the cached one, so changes made to it by
        /// callers are seen by every Get until the next load.
        /// </summary>
        public static Dictionary<string, string> All
        {
            get
            {
                var d = (Dictionary<string, string>)System.Web.HttpRuntime.Cache[SettingCache];
                if (d == null)
                {
                    d = LoadAndParse();
                }

                return d;
            }
        }

        /// <summary>
        /// Reads every row, then adds in-memory defaults and sets static fields. Defaults are added
        /// only to the dictionary, never written to the table. Because the dictionary ignores case,
        /// two rows whose keys differ only in case make Add throw, and the load fails before
        /// anything is cached.
        /// </summary>
        public static Dictionary<string, string> LoadAndParse()
        {
            var dic = new Dictionary<string, string>(StringComparer.CurrentCultureIgnoreCase);
            using (var connection = Sql.GetConnection())
            {
                var cmdSelectSettings = new SqlCommand("select * from settings", connection);
                using (var dr = cmdSelectSettings.ExecuteReader())
                    while (dr.Read())
                    {
                        // Both columns are cast straight to string, so a NULL key or value makes
                        // the cast throw.
                        dic.Add((string) dr["key"], (string) dr["value"]);
                    }
            }







            // Uses _Get on the local dictionary rather than Get, because Get goes through All,
            // which would call LoadAndParse again while the cache is still empty.
            var versionRequired = _Get(dic, VerionRequiredTag);
            var version = new Version();
            if (!string.IsNullOrWhiteSpace(versionRequired))
            {
                Version.TryParse(versionRequired, out version);
            }
            VersionRequired = version;
            CollusionGroupMinBlind = _Get(dic, CollusionGroupMinBlindTag);

            // With the default list "USD,PlayMoney", RealMoney resolves to USD and IsBitcoin is
            // false.
            if (!dic.ContainsKey("Currencies"))
            {
                dic.Add("Currencies", $"{Currency.USD.ToString()},{Currency.PlayMoney.ToString()}");
            }

            if (!dic.ContainsKey("PlayMoneyGiven"))
            {
                // Default grant is 2000 scaled by the PlayMoney multiplier from Formatting.
                dic.Add("PlayMoneyGiven", (2000 * Formatting.Multiplier(Currency.PlayMoney)).ToString());
            }

            // With both point defaults, 10000 points exchange for ParseNumber(10, PlayMoney); the
            // rate getters use long.Parse and depend on these keys being present.
            if (!dic.ContainsKey(PointExchangeRatePointsTag))
            {
                dic.Add(PointExchangeRatePointsTag, 10000.ToString());
            }

            if (!dic.ContainsKey(PointExchangeRateValueTag))
            {
                dic.Add(PointExchangeRateValueTag, Formatting.ParseNumber(10, Currency.PlayMoney).ToString());
            }

            // FindSystemTimeZoneById throws for an unknown id, which aborts the load before the
            // dictionary is cached.
            if (dic.ContainsKey(TimeZoneTag))
            {
                // ReSharper disable once AssignNullToNotNullAttribute
                Util.TimeZone = TimeZoneInfo.FindSystemTimeZoneById(dic[TimeZoneTag]);
            }

            // Only assigned when the key exists; otherwise EnablePoints keeps whatever an earlier
            // load set, false at first.
            if (dic.ContainsKey(EnablePointsTag))
            {
                // ReSharper disable once AssignNullToNotNullAttribute
                EnablePoints = Utility.StrToBool(dic[EnablePointsTag]);
            }

            // Like EnablePoints, keeps its earlier value when the key is absent, so deleting the
            // row does not clear it until the process restarts.
            if (dic.ContainsKey(BitcoinFolderTransactionsTag))
            {
                // ReSharper disable once AssignNullToNotNullAttribute
                BitcoinFolderTransactions = dic[BitcoinFolderTransactionsTag];
            }


            // _Get returns null for absent keys, so all three can be null; DomainName throws when
            // WebSite is null.
            WebSite = _Get(dic, "WebSite");
            BitcoinGuid = _Get(dic, "BitcoinGuid");
            BitcoinPassword = _Get(dic, "BitcoinPassword");

            // 10000 is used when the key is absent; unlike the buy-in defaults it is not added to
            // the dictionary.
            if (dic.ContainsKey(BitcoinFeeTag))
            {
                // ReSharper disable once AssignNullToNotNullAttribute
                BitcoinFee = Util.StrToInt64(dic[BitcoinFeeTag]);
            }
            else
            {
                BitcoinFee = 10000;
            }

            // Missing buy-in bounds are both assigned and added to the dictionary, so Get returns
            // the same default as the static field.
            if (dic.ContainsKey(RingBuyInMinBbTag))
            {
                // ReSharper disable once AssignNullToNotNullAttribute
                RingBuyInMinBb = Util.StrToInt64(dic[RingBuyInMinBbTag]);
            }
            else
            {
                RingBuyInMinBb = 35;
                dic.Add(RingBuyInMinBbTag, RingBuyInMinBb.ToString());
            }

            if (dic.ContainsKey(RingBuyInMaxBbTag))
            {
                // ReSharper disable once AssignNullToNotNullAttribute
                RingBuyInMaxBb = Util.StrToInt64(dic[RingBuyInMaxBbTag]);
            }
            else
            {
                RingBuyInMaxBb = 100;
                dic.Add(RingBuyInMaxBbTag, RingBuyInMaxBb.ToString());
            }

            // Defaults of 12 and 18 are added before parsing, so the indexer below cannot miss the
            // key.
            if (!dic.ContainsKey("TimeToPlayFast"))
            {
                dic.Add("TimeToPlayFast", "12");
            }
            TimeToPlayFast = Util.StrToInt(dic["TimeToPlayFast"]);

            if (!dic.ContainsKey("TimeToPlayNormal"))
            {
                dic.Add("TimeToPlayNormal", "18");
            }
            TimeToPlayNormal = Util.StrToInt(dic["TimeToPlayNormal"]);

            TimeBankStart = Util.StrToInt(_Get(dic, TimeBankStartTag));
            TimeBankMax = Util.StrToInt(_Get(dic, TimeBankMaxTag));
            // Both a missing key and an explicit 0 end up as 15, because the check is on the
            // parsed number.
            if (TimeBankMax == 0)
            {
                TimeBankMax = 15;
            }

            BlacklistMacAddress = new List<string>();
            var temp = _Get(dic, BlacklistMacAddressTag);
            if (temp != null)
            {
                // Entries are split on commas with empty ones removed but not trimmed: "aa, bb"
                // yields "aa" and " bb".
                BlacklistMacAddress.AddRange(temp.Split(",".ToCharArray(), StringSplitOptions.RemoveEmptyEntries));
            }
            BlacklistComputerName = new List<string>();
            temp = _Get(dic, BlacklistComputerNameTag);
            if (temp != null)
            {
                BlacklistComputerName.AddRange(temp.Split(",".ToCharArray(), StringSplitOptions.RemoveEmptyEntries));
            }

            // Each enable flag and its matching set are parsed separately by Util helpers, one
            // pair each for game IP, web IP and game MAC.
            AutoBlockingIpGameEnable = Util.StrToBool(_Get(dic, AutoBlockingIpGameEnableTag));
            AutoBlockingIpGame = Util.StrToHash(_Get(dic, AutoBlockingIpGameTag));

            AutoBlockingIpWebEnable = Util.StrToBool(_Get(dic, AutoBlockingIpWebEnableTag));
            AutoBlockingIpWeb = Util.StrToHash(_Get(dic, AutoBlockingIpWebTag));

            AutoBlockingMacGameEnable = Util.StrToBool(_Get(dic, AutoBlockingMacGameEnableTag));
            AutoBlockingMacGame = Util.StrToHash(_Get(dic, AutoBlockingMacGameTag));

            // Absolute expiration with no sliding window: the entry drops 30 minutes after this
            // load however often it is read, and the next All call reloads.
            System.Web.HttpRuntime.Cache.Insert(SettingCache, dic, null, DateTime.Now.AddMinutes(30), System.Web.Caching.Cache.NoSlidingExpiration, System.Web.Caching.CacheItemPriority.Normal, null);

            return dic;
        }
        
        // always write Update()
        public static RakeSchedule Rakes 
        {
            // Deserialized once and then returned as the same instance; changes to it stay in
            // memory only until UpdateRakeSchedule saves them, and any CacheRemove before that
            // discards them.
            get
            {
                if (_rakeSchedule == null)
                {
                    var rakesJson = Get(RakeScheduleTag);
                    if (string.IsNullOrWhiteSpace(rakesJson))
                    {
                        _rakeSchedule = new RakeSchedule();
                    }
                    else
                    {
                        var ms = new MemoryStream(Encoding.UTF8.GetBytes(rakesJson));
                        _rakeSchedule = (RakeSchedule)SerializerRakeSchedule.ReadObject(ms); 
                    }
                }
                return _rakeSchedule;
            }
        }

        public static string IpNotRestricted 
        {
            // Never null: a missing key becomes an empty string.
            get { return Get(IpNotRestrictedTag) ?? string.Empty; }
        }
        
        public static int IpRestrictionModeRing
        {
            get { return Util.StrToInt(Get(IpRestrictionModeRingTag)); }
            // Skips the write when the value is already stored, which avoids a database round trip
            // and a full cache reload.
            set { if (value != IpRestrictionModeRing) Update(IpRestrictionModeRingTag, value.ToString()); }
        }

        public static int IpRestrictionModeTournament
        {
            get { return Util.StrToInt(Get(IpRestrictionModeTournamentTag)); }
            set { if (value != IpRestrictionModeTournament) Update(IpRestrictionModeTournamentTag, value.ToString()); }
        }

        public static long TransferP2PDailyLimit
        {
            get { return Util.StrToInt64(Get(TransferP2PDailyLimitTag)); }
            // Same compare-then-write pattern as the IP restriction modes.
            set { if (value != TransferP2PDailyLimit) Update(TransferP2PDailyLimitTag, value.ToString()); }
        }

        /// <summary>
        /// Serializes whatever _rakeSchedule holds, so Rakes should be read and edited first.
        /// Update then runs CacheRemove, which nulls _rakeSchedule so the next Rakes read parses
        /// the JSON just saved.
        /// </summary>
        public static void UpdateRakeSchedule()
        {
            var ms = new MemoryStream();
            SerializerRakeSchedule.WriteObject(ms, _rakeSchedule);
            Update(RakeScheduleTag, Encoding.UTF8.GetString(ms.ToArray()));    
        }

        /// <summary>
        /// The other ports are fixed offsets from this one: with Port 9000, WebSocket is 9001,
        /// Admin 9002, LongPolling 9003 and Legacy 10100.
        /// </summary>
        public static int PortSocket
        {
            get { return Util.ToInt(Get("Port")); }
        }

        public static int PortWebSocket
        {
            get { return PortSocket + 1; }
        }

        public static int PortWebSocketLegacy
        {
            get { return PortSocket + 1100; }
        }

        public static int PortWebSocketAdmin
        {
            get { return PortSocket + 2; }
        }

        public static int PortLongPolling
        {
            get { return PortSocket + 3; }
        }

        #endregion

        /// <summary>
        /// Goes through All, so it may trigger a database load; defaultValue applies only when the
        /// key is absent, not when the stored value is empty.
        /// </summary>
        public static string Get(string key, string defaultValue = null)
        {
            string val;
            if (All.TryGetValue(key, out val)) return val;
            return defaultValue;
        }

        /// <summary>
        /// Reads from a dictionary the caller passes in, returning null for missing keys;
        /// LoadAndParse uses it because the cache is not filled yet.
        /// </summary>
        public static string _Get(IDictionary<string, string> dic, string key)
        {
            string val;
            dic.TryGetValue(key, out val);
            return val;
        }

        /// <summary>
        /// Parsed again on every read and evaluated lazily; Enum.Parse is case-sensitive and throws
        /// for a name that is not a Currency member.
        /// </summary>
        public static IEnumerable<Currency> Currencies
        {
            // ReSharper disable once AssignNullToNotNullAttribute
            get { return Get("Currencies").Split(new[] { ',' }).Select(c => (Currency)Enum.Parse(typeof(Currency), c)); }
        }

        /// <summary>
        /// True only when exactly one currency is configured and it is BTC. The result is kept in
        /// _isBitcoin, which CacheRemove does not reset.
        /// </summary>
        public static bool IsBitcoin
        {
            get
            {
                if (_isBitcoin == null)
                {
                    _isBitcoin = Currencies.Count() == 1 && Currencies.First() == Currency.BTC;
                }
                return _isBitcoin.Value;
            }
        }

        public static string BitcoinFolderTransactions { get; set; }

        /// <summary>
        /// Both folder paths end with a directory separator; for example, folder "C:\btc" gives
        /// "C:\btc\deposits\".
        /// </summary>
        public static string BitcoinFolderTransactionsDeposits
        {
            get
            {
                if (BitcoinFolderTransactions != null)
                {
                    return Path.Combine(BitcoinFolderTransactions, "deposits") + Path.DirectorySeparatorChar;
                }
                return null;
            }
        }

        public static string BitcoinFolderTransactionsWithdrawals
        {
            get
            {
                if (BitcoinFolderTransactions != null)
                {
                    return Path.Combine(BitcoinFolderTransactions, "withdrawals") + Path.DirectorySeparatorChar;
                }
                return null;
            }
        }

        public static string BitcoinGuid { get; private set; }
        public static string BitcoinPassword { get; private set; }

        private static Currency _realMoney = Currency.PlayMoney;
        /// <summary>
        /// In BTS, the first real currency is chosen
        /// </summary>
        public static Currency RealMoney
        {
            // Picks the first listed currency that is not PlayMoney: "PlayMoney,BTC" gives BTC.
            // First throws when the list holds only PlayMoney.
            get
            {
                if (_realMoney == Currency.PlayMoney)
                {
                    _realMoney = Currencies.First(c => c != Currency.PlayMoney);
                }
                return _realMoney;
            }
        }

        public static string DefaultAffiliate
        {
            get { return Get(DefaultAffiliateTag); }
        }

        public static int HouseId
        {
            // Resolves the member named by DefaultAffiliate once; while the found Id is 0 the
            // lookup is repeated on every read.
            get
            {
                if (_houseId == 0)
                {
                    _houseId = Member.Select(DefaultAffiliate).Id;
                }

                return _houseId;
            }
        }

        public static int HouseTrustId
        {
            // Same lookup as HouseId but keeps the member's IdTrust, cached under its own zero
            // sentinel.
            get
            {
                if (_houseTrustId == 0)
                {
                    _houseTrustId = Member.Select(DefaultAffiliate).IdTrust;
                }

                return _houseTrustId;
            }
        }

        public static string EmailTemplates
        {
            get { return Get("EmailTemplates"); }
        }

        public static long PlayMoneyGiven
        {
            get { return Util.StrToInt64(Get("PlayMoneyGiven")); }
            set { if (PlayMoneyGiven != value) Update("PlayMoneyGiven", value.ToString()); }
        }

        public static string DomainName
        {
            // The Uri constructor throws when WebSite is null or not an absolute URI.
            get
            {
                var uri = new Uri(Settings.WebSite);
                return uri.Host;
            }
        }

        public static string Name
        {
            get { return Get("Name"); }
        }

        public static bool EnablePoints
        {
            get;
            private set;
        }

        public static string PointName
        {
            get { return Get("PointsName"); }
            set { if (value != PointName) Update("PointsName", value); }
        }

        public static long PointExchangeRatePoints
        {
            // long.Parse throws on a missing or non-numeric value; after a load the default
            // guarantees the key exists.
            get { return long.Parse(Get(PointExchangeRatePointsTag)); }
            set { if (value != PointExchangeRatePoints) Update(PointExchangeRatePointsTag, value.ToString()); }
        }

        public static long PointExchangeRateValue
        {
            get { return long.Parse(Get(PointExchangeRateValueTag)); }
            set { if (value != PointExchangeRateValue) Update(PointExchangeRateValueTag, value.ToString()); }
        }

        public static long ProfitRingLastTransactionComputed
        {
            // Defaults to "0" when the row is absent, so the first run starts from zero.
            get { return long.Parse(Get(ProfitRingLastTransactionComputedTag, "0")); }
            set { if (value != ProfitRingLastTransactionComputed) Update(ProfitRingLastTransactionComputedTag, value.ToString()); }
        }

        public static bool EnableTrust
        {
            get { return Util.StrToBool(Get("_EnableTrust")); }
        }

        public static DateTime? ReinstallDate
        {
            get
            {
                var s = Get("ReinstallDate");
                if (string.IsNullOrWhiteSpace(s))
                {
                    return null;
                }
                // Parsed with the current culture; a malformed non-blank value throws.
                return DateTime.Parse(s);
            }
        }
        
        public static RakebackSchedule RakebackStructure
        {
            get
            {
                // Same lazy pattern as Rakes, using the DataContract serializer.
                if (_rakebackStructure == null)
                {
                    var json = Get(RakebackStructureTag);
                    if (string.IsNullOrWhiteSpace(json))
                    {
                        _rakebackStructure = new RakebackSchedule();
                    }
                    else
                    {
                        var ms = new MemoryStream(Encoding.UTF8.GetBytes(json));
                        _rakebackStructure = (RakebackSchedule)SerializerRakeBackSchedule.ReadObject(ms);
                    }
                }
                return _rakebackStructure;
            }
            // Stores and saves the value; Update's CacheRemove then nulls the field, so the next
            // get parses the saved JSON rather than returning the assigned instance.
            set
            {
                _rakebackStructure = value;
                var ms = new MemoryStream();
                SerializerRakeBackSchedule.WriteObject(ms, _rakebackStructure);
                Update(RakebackStructureTag, Encoding.UTF8.GetString(ms.ToArray()));
            }
        }

        public static CheatingAnalysisSetting CheatingAnalysisSetting
        {
            get
            {
                // Same lazy pattern, but read and written with Newtonsoft.Json instead of the
                // DataContract serializer.
                if (_CheatingAnalysisSetting == null)
                {
                    var json = Get(CheatingAnalysisTag);
                    if (string.IsNullOrWhiteSpace(json))
                    {
                        _CheatingAnalysisSetting = new CheatingAnalysisSetting();
                    }
                    else
                    {
                        _CheatingAnalysisSetting = Newtonsoft.Json.JsonConvert.DeserializeObject<CheatingAnalysisSetting>(json);
                    }
                }
                return _CheatingAnalysisSetting;
            }
            set
            {
                _CheatingAnalysisSetting = value;
                Settings.Update(CheatingAnalysisTag, Newtonsoft.Json.JsonConvert.SerializeObject(value));
            }
        }

        public static long RestrictionRakeAmount
        {
            get { return Util.StrToInt64(Get(RestrictionRakeAmountTag), 10000); }
        }

        public static bool BlockedOnFailedLogin
        {
            // The "true" default only applies when the key is absent; a stored value is passed to
            // Util.StrToBool as is.
            get { return Util.StrToBool(Get(BlockedOnFailedLoginTag, "true")); }
        }

        public static long TDSTaxFree
        {
            get { return Util.StrToInt64(Get(TDSTaxFreeTag)); }
        }

        public static decimal TDSTaxPercentage
        {
            get { return Util.StrToDecimal(Get(TDSTaxPercentageTag)); }
        }

        public static void Update(string key, string value, bool cacheRemove = true)
        {
            using (var conn = Sql.GetConnection())
            {
                var cmdUpdate = new SqlCommand(
                    "update Settings set [value] = @pValue where [key] = @pKey; " + Environment.NewLine +
                    "if @@rowcount = 0" + Environment.NewLine + 
                    "\t\tinsert into settings ([key],[value]) values (@pKey, @pValue);", conn);
                cmdUpdate.Parameters.Add("@pKey", SqlDbType.NVarChar).Value = key;
                cmdUpdate.Parameters.Add("@pValue", SqlDbType.NVarChar).Value = value;
                cmdUpdate.ExecuteNonQuery();
            }

            if (cacheRemove == true)
            {
                CacheRemove();
            }
        }
    }
}
