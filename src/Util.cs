using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Security.Cryptography;

namespace PokerGameServer
{
    /// <summary>
    /// Parsing, time, random and log-path helpers.
    /// </summary>
    public static class Util
    {
        private static readonly RandomNumberGenerator Rng = new RNGCryptoServiceProvider();
        private static readonly byte[] RngBuffer = new byte[4];
        private static readonly DateTime Epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        private static string _logFolder;

        /// <summary>Set from the TimeZone setting; local days in reports follow it.</summary>
        public static TimeZoneInfo TimeZone { get; set; } = TimeZoneInfo.Local;

        /// <summary>Uniform in 0..max-1 from a crypto source; safe on any thread.</summary>
        public static int RandomNext(int max)
        {
            if (max <= 1) return 0;
            // Values at or above the last whole multiple of max are drawn again, so none is favoured.
            ulong limit = (1UL << 32) / (ulong)max * (ulong)max;
            uint r;
            lock (RngBuffer)
            {
                do
                {
                    Rng.GetBytes(RngBuffer);
                    r = BitConverter.ToUInt32(RngBuffer, 0);
                } while (r >= limit);
            }
            return (int)(r % (uint)max);
        }

        /// <summary>The "logs" folder under the working directory, ending with a separator.</summary>
        public static string GetLogFolder()
        {
            if (_logFolder == null)
            {
                string folder = Path.Combine(Directory.GetCurrentDirectory(), "logs") + Path.DirectorySeparatorChar;
                Directory.CreateDirectory(folder);
                _logFolder = folder;
            }
            return _logFolder;
        }

        /// <summary>The JSON-lines log of one hand, in folders of a thousand hands.</summary>
        public static string GetLogHand(long hand)
        {
            return Path.Combine(GetLogFolder(), "hand", (hand - hand % 1000).ToString(CultureInfo.InvariantCulture), hand.ToString(CultureInfo.InvariantCulture) + ".txt");
        }

        public static bool IsFileLocked(string path)
        {
            try
            {
                using (File.Open(path, FileMode.Open, FileAccess.Read, FileShare.None)) { }
                return false;
            }
            catch (IOException)
            {
                return true;
            }
        }

        public static long ToInt64(object value)
        {
            return Sql.DbNullToInt64(value);
        }

        /// <summary>A string or JSON value as int; def when null or not a number.</summary>
        public static int ToInt(object value, int def = 0)
        {
            int result;
            if (value == null || !int.TryParse(value.ToString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out result)) return def;
            return result;
        }

        public static int StrToInt(string value)
        {
            return ToInt(value);
        }

        public static long StrToInt64(string value, long def = 0)
        {
            long result;
            return long.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out result) ? result : def;
        }

        public static decimal StrToDecimal(string value)
        {
            decimal result;
            return decimal.TryParse(value, NumberStyles.Number, CultureInfo.InvariantCulture, out result) ? result : 0;
        }

        public static bool StrToBool(string value)
        {
            bool result;
            return bool.TryParse(value, out result) && result;
        }

        /// <summary>One entry a line, as AutoBlocking stores them.</summary>
        public static HashSet<string> StrToHash(string value)
        {
            if (value == null) return new HashSet<string>();
            return new HashSet<string>(value.Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries));
        }

        /// <summary>A UTC time as "/Date(ms)/", which Newtonsoft reads back as a DateTime.</summary>
        public static string DateTimeToStringAjax(DateTime date)
        {
            return "/Date(" + ((long)(date - Epoch).TotalMilliseconds).ToString(CultureInfo.InvariantCulture) + ")/";
        }

        public static DateTime DateNowLocal => DateTime.UtcNow.DateTimeToLocalTime();

        /// <summary>A UTC time in TimeZone.</summary>
        public static DateTime DateTimeToLocalTime(this DateTime date)
        {
            return TimeZoneInfo.ConvertTimeFromUtc(DateTime.SpecifyKind(date, DateTimeKind.Utc), TimeZone);
        }

        /// <summary>The host name of an address by reverse DNS, null when it has none.</summary>
        public static string GetReverseIp(string ip)
        {
            try
            {
                string host = Dns.GetHostEntry(ip).HostName;
                return host == ip ? null : host;
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
