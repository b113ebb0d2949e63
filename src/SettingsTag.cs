/*
 * Collects setting names as string constants, each spelling its own identifier, so callers can
 * name a setting through a compile-checked identifier instead of a literal. Being const, each
 * value is copied into the calling code at compile time; code in another assembly keeps the old
 * text until it is rebuilt.
 */
using ProtoBuf;

namespace PokerGameServer
{
    /// <summary>
    /// Declared static, so it holds only these constants and cannot be instantiated.
    /// </summary>
    public static class SettingsTag
    {
        public const string UrlLiveChat = "UrlLiveChat";
        public const string UrlTOS = "UrlTOS";
        public const string UrlWithdrawal = "UrlWithdrawal";
        public const string UrlDeposit = "UrlDeposit";
        public const string Currencies = "Currencies";
        public const string PlayMoneyGiven = "PlayMoneyGiven";
        public const string PointExchangeRatePoints = "PointExchangeRatePoints";
        public const string PointExchangeRateValue = "PointExchangeRateValue";
        public const string PointsName = "PointsName";
        public const string Banner1 = "Banner1";
        public const string Banner2 = "Banner2";
        public const string AddText = "AddText";
        public const string AddLink = "AddLink";
        public const string AddTextTournaments = "AddTextTournaments";
        public const string Welcome = "Welcome";
        public const string WebSite = "WebSite";
        public const string EmailTemplates = "EmailTemplates";
        public const string EnablePoints = "EnablePoints";
        public const string PopupTitle = "PopupTitle";
        public const string PopupBannerUrl = "PopupBannerUrl";
        public const string PopupDescription = "PopupDescription";
        public const string PopupIdTournament = "PopupIdTournament";
        public const string PopupExpiration = "PopupExpiration";
        public const string RingBuyInMinBb = "RingBuyInMinBb";
        public const string RingBuyInMaxBb = "RingBuyInMaxBb";
        public const string TimeToPlayFast = "TimeToPlayFast";
        public const string TimeToPlayNormal = "TimeToPlayNormal";
    }
}
