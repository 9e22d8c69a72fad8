/*
 * Stores and reads entries in the ASP.NET application cache under one composite string key. The
 * key is built from a type name, a key and five numbers, all behind a shared prefix. BusinessCore
 * uses that prefix to clear the shop's entries when the catalogue reloads. Every Add overload ends
 * in the same absolute-expiry insert.
 */
using System;
using System.Collections.Generic;
using System.Web;
using System.Web.Caching;

namespace Quaretix.InShop.Misc.Cache
{
    public enum CacheType
    {
        PageCache,
        Self,
        Collection
    }

    public class CacheSubset
    {
        public CacheSubset(string name)
        {
            Name = name;
        }

        public string Name { get; private set; }
    }

    /// <summary>Application cache over HttpRuntime.Cache; the seven key parts make one entry key.</summary>
    public class CacheManager
    {
        internal const string KeyPrefix = "Quaretix.InShop|";

        public object Get(string type, string key, int idAccount, int idLanguage, int a, int b, int c)
        {
            return HttpRuntime.Cache.Get(MakeKey(type, key, idAccount, idLanguage, a, b, c));
        }

        public bool Add(string type, string key, object value, int idAccount, int idLanguage, int a, int b, int c,
            int priority, DateTime expires, CacheType cacheType)
        {
            // Null values are refused and the caller gets false.
            if (value == null)
                return false;
            // Priority 1 maps to High, 2 to Normal, and any other value to Low.
            CacheItemPriority itemPriority = priority == 1 ? CacheItemPriority.High
                : priority == 2 ? CacheItemPriority.Normal : CacheItemPriority.Low;
            // Insert replaces any entry with the same key. Expiry is absolute, with no dependency
            // or removal callback.
            HttpRuntime.Cache.Insert(MakeKey(type, key, idAccount, idLanguage, a, b, c), value, null, expires,
                System.Web.Caching.Cache.NoSlidingExpiration, itemPriority, null);
            return true;
        }

        public bool Add(string type, string key, object value, int idAccount, int idLanguage, int a, int b, int c,
            int priority, DateTime expires, CacheType cacheType, bool flag)
        {
            return Add(type, key, value, idAccount, idLanguage, a, b, c, priority, expires, cacheType);
        }

        public bool Add(string type, string key, object value, int idAccount, int idLanguage, int a, int b, int c,
            int priority, DateTime expires, CacheType cacheType, List<CacheSubset> subsets)
        {
            return Add(type, key, value, idAccount, idLanguage, a, b, c, priority, expires, cacheType);
        }

        private static string MakeKey(string type, string key, int idAccount, int idLanguage, int a, int b, int c)
        {
            // Example: type "BasicCollection", key "Level|" and zeros give the prefix followed by
            // "BasicCollection|Level||0|0|0|0|0".
            return KeyPrefix + string.Join("|", type, key, idAccount, idLanguage, a, b, c);
        }
    }
}
