/*
 * Loads one skin's configuration from the skins table joined to the member row with the same id,
 * writes it back, and keeps loaded skins in the ASP.NET runtime cache. Cache is the usual entry
 * point. On a miss it builds a Skin, whose constructor runs Load. When no joined row exists, Load
 * falls back to Create, which inserts a bare row and reads it again. SaveConfiguration pushes the
 * current property values back in one update keyed on Id, and RemoveCache drops the cached copy so
 * the next Cache call reads the database. Name comes only from the member table and is never
 * written back.
 */
using System;

namespace PokerGameServer
{
    public class Skin
    {
        public int Id { get; set; }
        public string Welcome { get; set; }
        /// <summary>
        /// Percentages are read through DbNullToDouble, so a NULL column arrives as 0.
        /// SaveConfiguration binds them as SQL decimal parameters.
        /// </summary>
        public double FirstDepositBonusPercentage { get; set; }
        /// <summary>
        /// The bonus limits are 64-bit, and a NULL column loads as 0.
        /// </summary>
        public long FirstDepositBonusMax { get; set; }
        public long FirstDepositBonusMin { get; set; }
        public double PointRakeBackPercentage { get; set; }
        public double ReferAFriendRakeBackPercentage { get; set; }
        public string WebSite { get; set; }
        /// <summary>
        /// Only Load sets Name and Email, because their setters are private. Name is the member's
        /// first name, or the username when the first name is blank. Email is read from and saved
        /// to the EmailFrom column.
        /// </summary>
        public string Name { get; private set; }
        public string Email { get; private set; }
        public string Banner1 { get; set; }
        public string Banner2 { get; set; }
        public string BannerMobile { get; set; }
        public string AddText { get; set; }
        public string AddLink { get; set; }
        public string AddTextTournaments { get; set; }
        /// <summary>
        /// The Url values are saved through Sql.ToDbNull, so an empty string is stored as NULL and
        /// reads back as an empty string.
        /// </summary>
        public string UrlLiveChat { get; set; }
        public string UrlTOS { get; set; }
        public string UrlWithdrawal { get; set; }
        public string UrlDeposit { get; set; }
        public string UrlLogo { get; set; }
        // Popup
        public string PopupTitle { get; set; }
        public string PopupBannerUrl { get; set; }
        public string PopupDescription { get; set; }
        /// <summary>
        /// A value of 0 is saved as NULL, and a NULL column loads as 0.
        /// </summary>
        public int PopupIdTournament { get; set;}
        /// <summary>
        /// DateTime.MinValue is saved as NULL, and NULL loads back as MinValue. Loaded values carry
        /// DateTimeKind.Utc without any conversion of the clock value.
        /// </summary>
        public DateTime PopupExpiration { get; set; }

        /// <summary>
        /// Constructing a Skin queries the database immediately. For a nonzero id with no joined
        /// row it also inserts one.
        /// </summary>
        public Skin(int id)
        {
            Load(id);
        }

        void Load(int id)
        {
            using (var cn = Sql.GetConnection())
            {
                // Because of the inner join, a skins row without a member row of the same id
                // returns nothing and leads to Create. The skins.* part supplies EmailFrom and the
                // Popup columns.
                var cm = new System.Data.SqlClient.SqlCommand("select skins.*, firstname, username from skins inner join member on member.id = skins.id where skins.id = @pid", cn);
                cm.Parameters.Add("@pId", System.Data.SqlDbType.Int).Value = id;
                using (var dr = cm.ExecuteReader())
                {
                    // Only the first row is read. The id matches the key of both joined tables.
                    if (dr.Read())
                    {
                        // Id is taken from the argument rather than from a column.
                        this.Id = id;
                        this.Welcome = Sql.DbNullToString(dr["Welcome"]);
                        this.FirstDepositBonusPercentage = Sql.DbNullToDouble(dr["FirstDepositBonusPercentage"]);
                        this.FirstDepositBonusMax = Sql.DbNullToInt64(dr["FirstDepositBonusMax"]);
                        this.FirstDepositBonusMin = Sql.DbNullToInt64(dr["FirstDepositBonusMin"]);
                        this.PointRakeBackPercentage = Sql.DbNullToDouble(dr["PointRakeBackPercentage"]);
                        this.ReferAFriendRakeBackPercentage = Sql.DbNullToDouble(dr["ReferAFriendRakeBackPercentage"]);
                        this.WebSite = Sql.DbNullToString(dr["WebSite"]);
                        this.Banner1 = Sql.DbNullToString(dr["Banner1"]);
                        this.Banner2 = Sql.DbNullToString(dr["Banner2"]);
                        this.BannerMobile = Sql.DbNullToString(dr["BannerMobile"]);
                        this.AddText = Sql.DbNullToString(dr["AddText"]);
                        this.AddLink = Sql.DbNullToString(dr["AddLink"]);
                        this.AddTextTournaments = Sql.DbNullToString(dr["AddTextTournaments"]);
                        this.UrlLiveChat = Sql.DbNullToString(dr["UrlLiveChat"]);
                        this.UrlTOS = Sql.DbNullToString(dr["UrlTOS"]);
                        this.UrlWithdrawal = Sql.DbNullToString(dr["UrlWithdrawal"]);
                        this.UrlDeposit = Sql.DbNullToString(dr["UrlDeposit"]);
                        this.UrlLogo = Sql.DbNullToString(dr["UrlLogo"]);
                        this.Name = Sql.DbNullToString(dr["firstname"]);
                        // A first name that is null, empty or only spaces falls back to the
                        // username. For example, a first name of "  " yields the username.
                        if (string.IsNullOrWhiteSpace(this.Name))
                            this.Name = Sql.DbNullToString(dr["username"]);
                        this.Email = Sql.DbNullToString(dr["EmailFrom"]);

                        this.PopupBannerUrl = Sql.DbNullToString(dr["PopupBannerUrl"]);
                        this.PopupDescription = Sql.DbNullToString(dr["PopupDescription"]);
                        this.PopupTitle = Sql.DbNullToString(dr["PopupTitle"]);
                        this.PopupIdTournament = Sql.DbNullToInt(dr["PopupIdTournament"]);
                        this.PopupExpiration = Sql.DbNullToDateTime(dr["PopupExpiration"]);

                        return;
                    }

                    // With no row, Create inserts a row holding only the id and calls Load again,
                    // so the properties end up with whatever defaults the table gives that row.
                    // For id 0, Create does nothing and every property keeps its C# default.
                    Create(id);
                }
            }
        }

        void Create(int id)
        {
            // Id 0 is never inserted, and Cache also returns null for it.
            if (id == 0) return;

            using (var cn = Sql.GetConnection())
            {
                var cm = new System.Data.SqlClient.SqlCommand("insert into Skins (id) values (@pId);", cn);
                cm.Parameters.Add("@pId", System.Data.SqlDbType.Int).Value = id;
                cm.ExecuteNonQuery();
            }

            // Reloading fills the properties from the row that was just inserted.
            Load(id);
        }

        /// <summary>
        /// Writes every editable property to the row with this Id, but never Name. Welcome through
        /// AddTextTournaments are bound as they are. The Url and Popup values pass through
        /// Sql.ToDbNull, so empty strings, a tournament id of 0 and DateTime.MinValue become NULL.
        /// The runtime cache is not touched here.
        /// </summary>
        public void SaveConfiguration()
        {
            using (var cn = Sql.GetConnection())
            {
                var cm = new System.Data.SqlClient.SqlCommand(@"update skins set welcome = @pWelcome, 
        FirstDepositBonusPercentage = @pFirstDepositBonusPercentage,  
        FirstDepositBonusMax = @pFirstDepositBonusMax,  
        FirstDepositBonusMin = @pFirstDepositBonusMin,  
        PointRakeBackPercentage = @pPointRakeBackPercentage,  
        ReferAFriendRakeBackPercentage = @pReferAFriendRakeBackPercentage,
        Website = @pWebSite,
        EmailFrom =@pEmailFrom,
        Banner1 = @pBanner1,
        Banner2 = @pBanner2,
        BannerMobile = @pBannerMobile,
        AddText = @pAddText,
        AddLink = @pAddLink,
        AddTextTournaments = @pAddTextTournaments,
        UrlLiveChat = @pUrlLiveChat,
        UrlTOS = @pUrlTOS,
        UrlWithdrawal = @pUrlWithdrawal,
        UrlDeposit = @pUrlDeposit,
        UrlLogo = @pUrlLogo,
        PopupBannerUrl = @pPopupBannerUrl,
        PopupDescription = @pPopupDescription,
        PopupTitle = @pPopupTitle,
        PopupIdTournament = @pPopupIdTournament,
        PopupExpiration = @pPopupExpiration
        where id = @pId;", cn);
                cm.Parameters.Add("@pWelcome", System.Data.SqlDbType.NVarChar).Value = this.Welcome;
                // The double value goes into a Decimal-typed parameter and is converted when the
                // command runs.
                cm.Parameters.Add("@pFirstDepositBonusPercentage", System.Data.SqlDbType.Decimal).Value = this.FirstDepositBonusPercentage;
                cm.Parameters.Add("@pFirstDepositBonusMax", System.Data.SqlDbType.BigInt).Value = this.FirstDepositBonusMax;
                cm.Parameters.Add("@pFirstDepositBonusMin", System.Data.SqlDbType.BigInt).Value = this.FirstDepositBonusMin;
                cm.Parameters.Add("@pPointRakeBackPercentage", System.Data.SqlDbType.Decimal).Value = this.PointRakeBackPercentage;
                cm.Parameters.Add("@pReferAFriendRakeBackPercentage", System.Data.SqlDbType.Decimal).Value = this.ReferAFriendRakeBackPercentage;
                cm.Parameters.Add("@pWebSite", System.Data.SqlDbType.NVarChar).Value = this.WebSite;
                cm.Parameters.Add("@pEmailFrom", System.Data.SqlDbType.NVarChar).Value = this.Email;
                cm.Parameters.Add("@pBanner1", System.Data.SqlDbType.NVarChar).Value = this.Banner1;
                cm.Parameters.Add("@pBanner2", System.Data.SqlDbType.NVarChar).Value = this.Banner2;
                cm.Parameters.Add("@pBannerMobile", System.Data.SqlDbType.NVarChar).Value = this.BannerMobile;
                cm.Parameters.Add("@pAddText", System.Data.SqlDbType.NVarChar).Value = this.AddText;
                cm.Parameters.Add("@pAddLink", System.Data.SqlDbType.NVarChar).Value = this.AddLink;
                cm.Parameters.Add("@pAddTextTournaments", System.Data.SqlDbType.NVarChar).Value = this.AddTextTournaments;
                cm.Parameters.Add("@pUrlLiveChat", System.Data.SqlDbType.NVarChar).Value = Sql.ToDbNull(this.UrlLiveChat);
                cm.Parameters.Add("@pUrlTOS", System.Data.SqlDbType.NVarChar).Value = Sql.ToDbNull(this.UrlTOS);
                cm.Parameters.Add("@pUrlWithdrawal", System.Data.SqlDbType.NVarChar).Value = Sql.ToDbNull(this.UrlWithdrawal);
                cm.Parameters.Add("@pUrlDeposit", System.Data.SqlDbType.NVarChar).Value = Sql.ToDbNull(this.UrlDeposit);
                cm.Parameters.Add("@pUrlLogo", System.Data.SqlDbType.NVarChar).Value = Sql.ToDbNull(this.UrlLogo);
                cm.Parameters.Add("@pPopupBannerUrl", System.Data.SqlDbType.VarChar).Value = Sql.ToDbNull(this.PopupBannerUrl);
                cm.Parameters.Add("@pPopupDescription", System.Data.SqlDbType.NVarChar).Value = Sql.ToDbNull(this.PopupDescription);
                cm.Parameters.Add("@pPopupTitle", System.Data.SqlDbType.NVarChar).Value = Sql.ToDbNull(this.PopupTitle);
                cm.Parameters.Add("@pPopupIdTournament", System.Data.SqlDbType.Int).Value = Sql.ToDbNull(PopupIdTournament);
                cm.Parameters.Add("@pPopupExpiration", System.Data.SqlDbType.DateTime).Value = Sql.ToDbNull(PopupExpiration);
                cm.Parameters.Add("@pId", System.Data.SqlDbType.Int).Value = this.Id;
                cm.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Builds the key shared by Cache and RemoveCache. For example, idSkin 7 gives "Skin_7".
        /// </summary>
        static string CacheId(int idSkin)
        {
            return $"Skin_{idSkin}";
        }

        /// <summary>
        /// Returns null for id 0. On a miss it loads, and possibly creates, the skin and stores it
        /// with an absolute one-hour expiry and no sliding expiry. Within that hour every caller
        /// gets the same instance, and database changes stay unseen unless RemoveCache is called.
        /// </summary>
        public static Skin Cache(int idSkin)
        {
            if (idSkin == 0) return null;
            var s = (Skin)System.Web.HttpRuntime.Cache[CacheId(idSkin)];
            if (s == null)
            {
                s = new Skin(idSkin);
                System.Web.HttpRuntime.Cache.Insert(CacheId(idSkin), s, null, DateTime.Now.AddHours(1), System.Web.Caching.Cache.NoSlidingExpiration, System.Web.Caching.CacheItemPriority.Normal, null);
            }
            return s;
        }

        /// <summary>
        /// The next Cache call for this id builds a fresh Skin from the database.
        /// </summary>
        public static void RemoveCache(int idSkin)
        {
            System.Web.HttpRuntime.Cache.Remove(CacheId(idSkin));
        }
    }
}
