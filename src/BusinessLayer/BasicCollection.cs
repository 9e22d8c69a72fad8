/*
 * Wraps a fixed list of catalogue objects as a forward-only cursor. Position starts at 0, Next
 * moves it forward, and Eof and CurrentItem check it against the list's count. The constructor
 * records the item type and query text, which getHash joins into a cache key.
 * SaveCollectionToCache stores the whole list under that key, and GetCacheSubsets builds one
 * subset name per item from its primary key.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Quaretix.InShop.Misc.Cache;
using Quaretix.InShop.Misc.Exceptions;

namespace Quaretix.InShop.BusinessLayer
{
    public interface IInShopCollection
    {
        int Count { get; }
        object CurrentItem();
        bool Next();
        bool Eof();
    }

    /// <summary>Business objects (levels or products) chosen from the catalogue, walked item by item.</summary>
    public class BasicCollection : IInShopCollection
    {
        public enum EnumCollectionCachingType
        {
            ObjectCaching
        }

        private readonly IList _items;
        private readonly CacheManager _cacheManager;

        internal BasicCollection(Type subItemType, IList items, string usedQuery, TimeSpan openingTime,
            DateTime cacheExpirationTime, CacheManager cacheManager)
        {
            SubItemType = subItemType;
            _items = items;
            UsedQuery = usedQuery;
            OpeningTime = openingTime;
            CacheExpirationTime = cacheExpirationTime;
            _cacheManager = cacheManager;
        }

        /// <summary>
        /// Zero-based cursor that starts at 0. Next never moves it past Count, which is the Eof
        /// position.
        /// </summary>
        internal int Position { get; set; }

        public int Count
        {
            get { return _items.Count; }
        }

        public object this[int index]
        {
            get { return _items[index]; }
        }

        public Type SubItemType { get; private set; }
        public string UsedQuery { get; private set; }
        public TimeSpan OpeningTime { get; private set; }
        public DateTime CacheExpirationTime { get; private set; }
        public EnumCollectionCachingType CachingType { get; set; }
        public bool LoadedFromCache => false;
        public bool IsRandom => false;
        public bool HasPatch => false;
        public bool IsCountChangedByPatch => false;
        public bool AttributesCachingEnabled => false;
        public DateTime MaxPatchInvalidationTime => DateTime.MinValue;

        public object CurrentItem()
        {
            // Throws rather than returning null when the cursor is out of range, including after
            // the last Next. With an empty list, position 0 already throws.
            if (Position < 0 || Position >= _items.Count)
                throw new EInvalidItemInCollection("The collection has no item at position " + Position + ".");
            return _items[Position];
        }

        public bool Next()
        {
            // Example with 2 items: from 0, Next gives 1 and true, then 2 and false. Further calls
            // leave Position at 2 and keep returning false.
            if (Position < _items.Count)
                Position++;
            return Position < _items.Count;
        }

        public bool Eof()
        {
            return Position >= _items.Count;
        }

        public bool CanBeCached()
        {
            // An empty list is never cached. IsRandom is fixed at false, so any non-empty list
            // qualifies.
            return _items.Count > 0 && !IsRandom;
        }

        public void SaveCollectionToCache(EnumCollectionCachingType cachingType)
        {
            // The key is the type name and query with no random version. Account, language and the
            // three numbers are zero, priority 2 maps to Normal, and the entry expires 20 minutes
            // after the call.
            _cacheManager.Add("BasicCollection", getHash(false, true, null), _items, 0, 0, 0, 0, 0, 2,
                DateTime.Now.AddMinutes(20), CacheType.Collection);
        }

        /// <summary>Stable text of the item type, the query and the random version; there is no sign-in, so withAccount adds nothing.</summary>
        public string getHash(bool withAccount, bool withQuery, int? randomVersion)
        {
            // Example: Product items with query "x" give "Product|x", and with randomVersion 3
            // they give "Product|x|v3". Leaving out the query gives "Product|".
            string hash = SubItemType.Name + "|" + (withQuery ? UsedQuery : string.Empty);
            if (randomVersion.HasValue)
                hash += "|v" + randomVersion.Value;
            return hash;
        }

        public List<CacheSubset> GetCacheSubsets(string prefix, bool withAccount)
        {
            List<CacheSubset> subsets = new List<CacheSubset>();
            // Each item must derive from BaseBusinessObject, or the foreach cast throws. Names are
            // prefix, type name and key, so "p", Level and 5 give "pLevel5".
            foreach (BaseBusinessObject item in _items)
                subsets.Add(new CacheSubset(prefix + SubItemType.Name + item.PrimaryKey));
            return subsets;
        }
    }
}
