using System;
using System.Globalization;

namespace PokerGameServer.Globalization
{
    public class IPCountryTable
    {
        public static IPCountryTable Current { get; } = new IPCountryTable();

        /// <summary>English name of an ISO country code; anything else comes back unchanged.</summary>
        public string GetCountryName(string country)
        {
            try
            {
                return new RegionInfo(country).EnglishName;
            }
            catch (ArgumentException)
            {
                return country;
            }
        }
    }
}
