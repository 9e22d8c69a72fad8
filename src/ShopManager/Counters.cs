/*
 * Plain data passed around the shop manager: an error's user message and exception, a collection
 * tag's collection and paging, and timing and cache figures for template and collection tags. It
 * also holds a Parser that renders text containing shop tags through the ShopManager.
 */
using System;
using Quaretix.InShop.BusinessLayer;

namespace Quaretix.InShop.ShopManager
{
    public class Error
    {
        public string UserMessage;
        public Exception LastException;
    }

    /// <summary>
    /// collection made for a collection tag
    /// </summary>
    public class InshopCollectionItem
    {
        public IInShopCollection Collection;
        public int PageCount;
        public int PageSize;
    }

    public class TemplateTagCounterArgs
    {
        internal readonly bool UsesCache;
        internal readonly TimeSpan Elapsed;
        internal readonly bool PathMissing;

        public TemplateTagCounterArgs(bool usesCache, TimeSpan elapsed, bool pathMissing)
        {
            UsesCache = usesCache;
            Elapsed = elapsed;
            PathMissing = pathMissing;
        }
    }

    public class CollectionTagCounterArgs
    {
        internal readonly string LogText;
        internal readonly bool IsRecursion;
        internal readonly bool LoadedFromCache;
        internal readonly bool CollectionLoadedFromCache;
        internal readonly bool IsRandom;
        internal readonly TimeSpan Total;
        internal readonly TimeSpan Own;
        internal readonly TimeSpan AfterOpening;
        internal readonly TimeSpan LoadingFromCache;
        internal readonly string UsedQuery;

        public CollectionTagCounterArgs(string logText, bool isRecursion, bool loadedFromCache, bool collectionLoadedFromCache,
            bool isRandom, TimeSpan total, TimeSpan own, TimeSpan afterOpening, TimeSpan loadingFromCache, string usedQuery)
        {
            LogText = logText;
            IsRecursion = isRecursion;
            LoadedFromCache = loadedFromCache;
            CollectionLoadedFromCache = collectionLoadedFromCache;
            IsRandom = isRandom;
            Total = total;
            Own = own;
            AfterOpening = afterOpening;
            LoadingFromCache = loadingFromCache;
            UsedQuery = usedQuery;
        }

        /// <summary>
        /// The only member that can be set after construction.
        /// </summary>
        public string NoCacheReason { get; set; }
    }

    /// <summary>
    /// renders a text holding shop tags
    /// </summary>
    public class Parser
    {
        private ShopManager _sm;

        public Parser(ShopManager shopManager)
        {
            _sm = shopManager;
        }

        public object Parse(string text)
        {
            // The rendered text is trimmed before the number test, so " 42 " becomes the int 42.
            string result = _sm.RenderFromString(text).Trim();
            int number;
            // Results that parse as int come back as an int, so "007" returns 7. Everything else
            // comes back as the trimmed string, and callers must handle both types.
            if (int.TryParse(result, out number))
                return number;
            return result;
        }
    }
}
