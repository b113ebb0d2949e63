/*
 * Adds, replaces or removes one query-string key on a Uri by parsing its query, editing it and
 * rebuilding the address from its path. The fragment is not carried over.
 */
namespace PokerGameServer
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Web;
    using System.Web.Caching;
    using System.Web.SessionState;
    using Microsoft.CSharp;

    public static class UrlUtil
    {
        /// <summary>
        /// An existing key's value is replaced; a new key is appended.
        /// </summary>
        public static Uri AppendQueryString(Uri uri, string key, string value)
        {
            var coll = System.Web.HttpUtility.ParseQueryString(uri.Query);
            coll[key] = value;
            return new Uri(uri, uri.AbsolutePath + "?" + coll);
        }

        public static Uri RemoveQueryString(Uri uri, string key)
        {
            var coll = System.Web.HttpUtility.ParseQueryString(uri.Query);
            coll.Remove(key);
            // Removing the last key leaves no trailing "?".
            if (coll.Count <= 0)
                return new Uri(uri, uri.AbsolutePath);
            return new Uri(uri, uri.AbsolutePath + "?" + coll);
        }
    }
}
