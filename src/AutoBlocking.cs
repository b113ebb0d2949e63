/*
 * Keeps blocklists of game IPs, web IPs and game MAC addresses. IsBlocked answers from the lists
 * held in Settings. ReportEntry counts failed attempts per source and per data value, and when a
 * source has failed often enough it adds that source to the matching list and saves the list
 * through Settings.Update. Counters are AutoBlocking instances kept in the runtime cache, one per
 * vault and key. A disabled vault never reports a block and never counts failures.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;

namespace PokerGameServer
{
  public class AutoBlocking
  {
    /// <summary>
    /// One lock is shared by every vault and key, so two concurrent reports cannot both create a
    /// cache entry or race on the same counter dictionary.
    /// </summary>
    private static readonly object Lock = new object();
    private const int NumberOfFailedRetriedPerAccount = 3;
    private const int NumberOfAccountTried = 2;
    private const double NumberOfHours = 6;

    public enum Vault
    {
      IpGame,
      IpWeb,
      MacGame,
    }

    /// <summary>
    /// Holds the failure count for each data value of one vault and key; values are compared
    /// case-insensitively under the current culture.
    /// </summary>
    Dictionary<string, int> _keyCount;

    private static bool IsEnable(Vault vault)
    {
      switch (vault)
      {
        case Vault.IpGame:
          return Settings.AutoBlockingIpGameEnable;

        case Vault.IpWeb:
          return Settings.AutoBlockingIpWebEnable;

        case Vault.MacGame:
          return Settings.AutoBlockingMacGameEnable;
      }

      // Any vault value without a case above counts as enabled.
      return true;
    }

    public static bool IsBlocked(Vault vault, string key)
    {
      if (!IsEnable(vault)) return false;

      switch (vault)
      {
        case Vault.IpGame:
          if (Settings.AutoBlockingIpGame.Contains(key))
            return true;
          break;

        case Vault.IpWeb:
          if (Settings.AutoBlockingIpWeb.Contains(key))
            return true;
          break;

        case Vault.MacGame:
          if (Settings.AutoBlockingMacGame.Contains(key))
            return true;
          break;
      }

      return false;
    }

    /// <returns>true if the account need to be BLOCKED DUE TO ABUSE </returns>
    public static bool ReportEntry(Vault vault, string key, string data)
    {
      if (!IsEnable(vault)) return false;

      lock (Lock)
      {
        var nameWithVault = "Vault" + vault + key;
        var item = HttpRuntime.Cache[nameWithVault] as AutoBlocking;
        if (item == null)
        {
          item = new AutoBlocking();
          item._keyCount = new Dictionary<string, int>(StringComparer.CurrentCultureIgnoreCase);
          // The entry expires six hours after the first failure, not the last, and all of its
          // counts are dropped together.
          HttpRuntime.Cache.Add(nameWithVault, item, null, DateTime.Now.AddHours(NumberOfHours), System.Web.Caching.Cache.NoSlidingExpiration,
              System.Web.Caching.CacheItemPriority.NotRemovable, null);
        }

        int val;
        if (!item._keyCount.TryGetValue(data, out val))
          item._keyCount.Add(data, val = val + 1);
        else item._keyCount[data] = val = val + 1;

        // A block needs at least two data values with three failures each. Three failures for
        // alice and three for bob from one IP trigger it on the sixth report; ten failures on one
        // name alone never do.
        if (item._keyCount.Values.Count(c => c >= NumberOfFailedRetriedPerAccount) >= NumberOfAccountTried)
        {
          switch (vault)
          {
            case Vault.IpGame:
              Settings.AutoBlockingIpGame.Add(key);
              Settings.Update(Settings.AutoBlockingIpGameTag, String.Join(Environment.NewLine, Settings.AutoBlockingIpGame));
              break;

            case Vault.IpWeb:
              Settings.AutoBlockingIpWeb.Add(key);
              Settings.Update(Settings.AutoBlockingIpWebTag, String.Join(Environment.NewLine, Settings.AutoBlockingIpWeb));
              break;

            case Vault.MacGame:
              Settings.AutoBlockingMacGame.Add(key);
              Settings.Update(Settings.AutoBlockingMacGameTag, String.Join(Environment.NewLine, Settings.AutoBlockingMacGame));
              break;
          }

          return true;
        }
      }

      return false;
    }
  }
}
