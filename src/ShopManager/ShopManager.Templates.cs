/*
 * Builds and tracks the item collections behind collection tags, keeps the chain of included
 * templates, reads page layouts, and gathers timing and usage counters for a debug report.
 * ProcessCollectionTag registers each collection under a fresh identity. GetCollectionIdentity
 * searches for those identities along the collection-tag chain, skipping any locked by
 * LockOrUnLockCollection, and RemoveCollectionFromTable drops them again. Template paths are
 * resolved against the active template set directory, and layouts come from an XML file that maps
 * page identifiers to a template per position. TimeLogStart/TimeLogStop, IncTemplateCounter and
 * IncCollectionCounter fill dictionaries and lists that GetTimeReport turns into one HTML comment.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;
using System.Web.UI;
using System.Xml;
using Quaretix.InShop.BusinessLayer;
using Quaretix.InShop.Misc.GlobalConstants;
using Quaretix.InShop.Modules;

namespace Quaretix.InShop.ShopManager
{
    public partial class ShopManager
    {
        /// <summary>
        /// Collections made by ProcessCollectionTag, keyed by identities of the form "tagName#n"; a
        /// nested tag passes its enclosing tag's identity so that ProcessCollectionTag can read
        /// that collection's current item.
        /// </summary>
        private Dictionary<string, IInShopCollection> _collections = new Dictionary<string, IInShopCollection>();
        /// <summary>
        /// Identities that GetCollectionIdentity passes over; LockOrUnLockCollection keeps at most
        /// one entry per identity.
        /// </summary>
        private List<string> _lockedCollections = new List<string>();
        /// <summary>
        /// Only ever incremented, so each identity built from it is distinct within this instance,
        /// even for two tags with the same name.
        /// </summary>
        private int _collectionCounter;
        /// <summary>
        /// Collection tags being processed; enumerating the stack starts at the most recently
        /// pushed tag, so GetCollectionIdentity meets the innermost tag first.
        /// </summary>
        private Stack<Control> _collTagChain = new Stack<Control>();
        /// <summary>
        /// Included templates, innermost on top; SwitchTemplateChain replaces the whole stack.
        /// </summary>
        private Stack<string> _templateChain = new Stack<string>();

        /// <summary>
        /// Per-name stopwatches; TimeLogStart always adds a key to both this and _timerCounts
        /// together, so GetTimeReport can look up a count for every timer.
        /// </summary>
        private Dictionary<string, Stopwatch> _timers = new Dictionary<string, Stopwatch>();
        private Dictionary<string, int> _timerCounts = new Dictionary<string, int>();
        /// <summary>
        /// Per template path: [0] inclusions, [1] cache hits, [2] missing paths. Keys compare
        /// ignoring case, as do those of _templateTimes.
        /// </summary>
        private Dictionary<string, int[]> _templateCounters = new Dictionary<string, int[]>(StringComparer.OrdinalIgnoreCase);
        private Dictionary<string, TimeSpan> _templateTimes = new Dictionary<string, TimeSpan>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// One entry per IncCollectionCounter call, kept in call order, duplicates included.
        /// </summary>
        private List<KeyValuePair<Type, CollectionTagCounterArgs>> _collectionCounters = new List<KeyValuePair<Type, CollectionTagCounterArgs>>();

        #region --- collections ---
        public Stack<Control> CollTagChain
        {
            get { return _collTagChain; }
        }

        public Control RenderingCollectionTag { get; set; }

        public bool IsPostProcessing { get; set; }

        public ITagCachingContext TagCachingContext { get; set; }

        /// <summary>
        /// makes the collection of a collection tag, registers it and returns its identity
        /// </summary>
        public string ProcessCollectionTag(string tagName, string collectionItem, string collectionIdentity,
            InShopModuleParametersTable parameters, out InshopCollectionItem ici)
        {
            setTagCachingOption(tagName);
            ici = null;
            try
            {
                Stopwatch sw = Stopwatch.StartNew();
                // Without an enclosing collection, the items come from the selected level.
                Level level = SelectedLevel;
                // Inside an enclosing collection the level is that collection's current item. If
                // that item is not a Level, the result is an empty list; an unknown identity
                // throws KeyNotFoundException, which the catch below handles.
                if (!string.IsNullOrEmpty(collectionIdentity))
                    level = _collections[collectionIdentity].CurrentItem() as Level;

                IList items;
                Type itemType;
                string usedQuery;
                // Lower-casing lets "Level" and "Product", as the collection tags return them,
                // match these cases.
                switch (collectionItem.ToLower())
                {
                    case "level":
                        items = level == null ? new List<Level>() : BusinessCore.GetSubLevels(level);
                        itemType = typeof(Level);
                        usedQuery = "visible sub-levels of level " + (level == null ? "none" : level.IDLevel.ToString());
                        break;
                    case "product":
                        itemType = typeof(Product);
                        // A search replaces the level's products only for a top-level tag, during
                        // the dosearch action, with a non-empty phrase; nested product tags always
                        // list their level's products.
                        if (string.IsNullOrEmpty(collectionIdentity) && SearchPhrase.Length > 0 && CurrectAction.ToLower() == "dosearch")
                        {
                            items = BusinessCore.SearchProducts(SearchPhrase);
                            usedQuery = "products whose name contains '" + SearchPhrase + "'";
                        }
                        else
                        {
                            items = level == null ? new List<Product>() : BusinessCore.GetProducts(level);
                            usedQuery = "products placed in level " + (level == null ? "none" : level.IDLevel.ToString());
                        }
                        break;
                    default:
                        throw new Exception("Unknown collection item '" + collectionItem + "' of tag " + tagName);
                }

                // Restrictions look like "Color=red;Size=L". Each pair keeps only the items whose
                // property (read with GetValue and converted to a string) equals the value,
                // ignoring case. A pair without '=' compares against the empty string, and each
                // pair is appended to usedQuery for the report. An absent parameter reads as an
                // empty string from the parameters table, so nothing is filtered.
                string restrictions = Convert.ToString(parameters["Restrictions"]);
                foreach (string restriction in restrictions.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    string[] pair = restriction.Split(new[] { '=' }, 2);
                    string value = pair.Length > 1 ? pair[1].Trim() : string.Empty;
                    // Walking backward lets RemoveAt run without skipping the item that moves into
                    // the removed slot.
                    for (int i = items.Count - 1; i >= 0; i--)
                    {
                        if (!string.Equals(Convert.ToString(((BaseBusinessObject)items[i]).GetValue(pair[0].Trim())), value, StringComparison.OrdinalIgnoreCase))
                            items.RemoveAt(i);
                    }
                    usedQuery += ", " + restriction.Trim();
                }

                // The stopwatch covers the query and the filtering, not the paging below.
                sw.Stop();
                BasicCollection collection = new BasicCollection(itemType, items, usedQuery, sw.Elapsed, BusinessCore.LoadTime, CacheManager);
                // A PageSize that is absent, zero, negative or unconvertible means one page
                // holding everything. With PageSize 10, PageIdx 3 and 25 items, Position is 20 and
                // PageCount is (25+9)/10 = 3; a PageIdx below 1 is raised to 1.
                int pageSize = (int)parameters.GetValue("PageSize", typeof(int), 0);
                if (pageSize <= 0)
                    pageSize = collection.Count;
                int pageIdx = Math.Max(1, (int)parameters.GetValue("PageIdx", typeof(int), 1));
                collection.Position = (pageIdx - 1) * pageSize;

                // The first call for LevelList gives "LevelList#1", and the next collection tag of
                // any name gets "#2".
                string identity = tagName + "#" + (++_collectionCounter);
                _collections[identity] = collection;

                ici = new InshopCollectionItem();
                ici.Collection = collection;
                ici.PageSize = pageSize;
                // With an empty collection and no PageSize, pageSize is 0, so this check returns
                // PageCount 0 instead of dividing by zero.
                ici.PageCount = pageSize > 0 ? (collection.Count + pageSize - 1) / pageSize : 0;
                return identity;
            }
            catch (Exception e)
            {
                // On any failure the error goes to SetLastError, and the caller gets a null
                // identity with ici left null.
                SetLastError(e);
                return null;
            }
        }

        /// <summary>
        /// Returns the identity of the innermost tag on CollTagChain that is a collection tag with
        /// a registered, unlocked identity, or an empty string if there is none; locking an inner
        /// collection thus lets nested tags reach the next enclosing one.
        /// </summary>
        public string GetCollectionIdentity()
        {
            foreach (Control c in CollTagChain)
            {
                InShopBaseCollectionTagProvider tag = c as InShopBaseCollectionTagProvider;
                if (tag != null && !string.IsNullOrEmpty(tag._TAGIDENT) && _collections.ContainsKey(tag._TAGIDENT) && !_lockedCollections.Contains(tag._TAGIDENT))
                    return tag._TAGIDENT;
            }
            return string.Empty;
        }

        public string GetCollectionIdentity(string tagName)
        {
            return GetCollectionIdentity();
        }

        /// <summary>
        /// A null identity, as ProcessCollectionTag returns on failure, is ignored.
        /// </summary>
        public void RemoveCollectionFromTable(string collectionIdentity)
        {
            if (collectionIdentity != null)
                _collections.Remove(collectionIdentity);
        }

        public void LockOrUnLockCollection(string collectionIdentity, bool lockCollection)
        {
            // Removing first keeps the list free of duplicates, so one unlock undoes any number of
            // earlier locks.
            _lockedCollections.Remove(collectionIdentity);
            if (lockCollection)
                _lockedCollections.Add(collectionIdentity);
        }
        #endregion

        #region --- templates ---
        public string CurrentTemplate { get; set; }

        public Stack<string> TemplateChain
        {
            get { return _templateChain; }
        }

        /// <summary>
        /// sets the chain of included templates (innermost first) and returns the old one
        /// </summary>
        public string[] SwitchTemplateChain(string[] chain)
        {
            // ToArray lists the stack from the top, and pushing the new chain from its end puts
            // chain[0] on top, so the returned array can be passed back later to restore the old
            // stack in order. For example, ["inner","outer"] leaves "inner" on top. A null chain
            // leaves the stack empty.
            string[] old = _templateChain.ToArray();
            _templateChain = new Stack<string>();
            if (chain != null)
                for (int i = chain.Length - 1; i >= 0; i--)
                    _templateChain.Push(chain[i]);
            return old;
        }

        public string ActualTemplateSetDirectory
        {
            get
            {
                // The session's choice wins, then the Shop/TemplateSetDirectory setting, then
                // "~/templates".
                string directory = FrontEndSession["TemplateSet.Directory"].ToString();
                if (string.IsNullOrEmpty(directory))
                    directory = (string)GetConfigValue("Shop", "TemplateSetDirectory");
                return string.IsNullOrEmpty(directory) ? "~/templates" : directory;
            }
        }

        public string GetTemplatePath(string path, TemplatePosition position, string templateSetDirectory)
        {
            // Paths rooted with "~/" or "/" bypass the template set; others, such as
            // "header.ascx", are joined to the directory by UrlPath.Combine.
            if (path.StartsWith("~/") || path.StartsWith("/"))
                return path;
            return UrlPath.Combine(templateSetDirectory, path);
        }

        public string GetPhysTemplatePath(string virtualPath, out bool exists, out DateTime lastWrite)
        {
            string physicalPath = mapPath(virtualPath);
            // A missing file gives exists false and lastWrite DateTime.MinValue, so any real write
            // time compares as newer.
            exists = File.Exists(physicalPath);
            lastWrite = exists ? File.GetLastWriteTime(physicalPath) : DateTime.MinValue;
            return physicalPath;
        }

        public void ReportProcessedPhysTemplatePathMissing(string virtualPath)
        {
            LogToDB("Processed template missing: " + virtualPath);
        }

        public LayoutInfo GetLayoutInfo(HttpRequest request)
        {
            return GetLayoutInfo(ActualPageIdentifier, request);
        }

        /// <summary>
        /// the layout of the page identifier from the site's layout file, "default" as fallback
        /// </summary>
        public LayoutInfo GetLayoutInfo(string pageIdentifier, HttpRequest request)
        {
            XmlDocument doc = new XmlDocument();
            // The layout file is loaded again on every call; its path comes from Shop/LayoutFile,
            // or "~/App_Data/layouts.xml" if that is not set.
            doc.Load(mapPath((string)GetConfigValue("Shop", "LayoutFile") ?? "~/App_Data/layouts.xml"));
            XmlNode layout = null;
            // Searching the page identifier before "default", and keeping only the first match,
            // makes a page's own layout win over the default and makes the first of several
            // duplicate entries win; page names compare ignoring case.
            foreach (string page in new[] { pageIdentifier, "default" })
            {
                foreach (XmlNode node in doc.SelectNodes("/layouts/layout"))
                {
                    if (layout == null && string.Equals(node.Attributes["page"].Value, page, StringComparison.OrdinalIgnoreCase))
                        layout = node;
                }
            }

            LayoutInfo result = new LayoutInfo();
            // Without any match the result is an empty LayoutInfo; a later template with the same
            // position overwrites an earlier one.
            if (layout != null)
                foreach (XmlNode template in layout.SelectNodes("template"))
                    result.TemplatesPath[template.Attributes["position"].Value] = template.Attributes["path"].Value;
            return result;
        }
        #endregion

        #region --- timing and counters ---
        public bool IsTimeDebug
        {
            // Timing output is asked for by the request value ShowTimes=1.
            get { return requestValue("ShowTimes") == "1"; }
        }

        public void TimeLogStart(string name)
        {
            Stopwatch sw;
            // Stopwatches accumulate: a name started and stopped several times sums all its runs,
            // and starting a watch that is already running has no effect.
            if (!_timers.TryGetValue(name, out sw))
            {
                sw = new Stopwatch();
                _timers.Add(name, sw);
                _timerCounts.Add(name, 0);
            }
            sw.Start();
        }

        public void TimeLogStop(string name)
        {
            Stopwatch sw;
            // Only stopping a running watch counts, so the count is the number of completed runs;
            // a stop for an unknown name is ignored.
            if (_timers.TryGetValue(name, out sw) && sw.IsRunning)
            {
                sw.Stop();
                _timerCounts[name]++;
            }
        }

        /// <summary>
        /// counts an included template: uses, cache hits, missing paths
        /// </summary>
        public void IncTemplateCounter(string templatePath, TemplateTagCounterArgs e)
        {
            int[] counters;
            // A null path is counted under the empty string.
            if (!_templateCounters.TryGetValue(templatePath ?? string.Empty, out counters))
            {
                counters = new int[3];
                _templateCounters.Add(templatePath ?? string.Empty, counters);
            }
            counters[0]++;
            if (e.UsesCache)
                counters[1]++;
            if (e.PathMissing)
                counters[2]++;
            // Updating the time under the same key guarantees that GetTimeReport finds a time for
            // each counted template.
            IncTimeOfTemplateCounter(templatePath, e);
        }

        public void IncTimeOfTemplateCounter(string templatePath, TemplateTagCounterArgs e)
        {
            TimeSpan time;
            // An absent key leaves time at TimeSpan.Zero, so the first call stores just e.Elapsed.
            _templateTimes.TryGetValue(templatePath ?? string.Empty, out time);
            _templateTimes[templatePath ?? string.Empty] = time + e.Elapsed;
        }

        public void IncCollectionCounter(Type tagType, CollectionTagCounterArgs e)
        {
            _collectionCounters.Add(new KeyValuePair<Type, CollectionTagCounterArgs>(tagType, e));
        }

        /// <summary>
        /// the timers and counters as an HTML comment
        /// </summary>
        internal string GetTimeReport()
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("timers:");
            foreach (KeyValuePair<string, Stopwatch> timer in _timers)
                sb.AppendFormat("  {0}: {1:0.0} ms ({2}x)", timer.Key, timer.Value.Elapsed.TotalMilliseconds, _timerCounts[timer.Key]).AppendLine();
            sb.AppendLine("templates:");
            foreach (KeyValuePair<string, int[]> counter in _templateCounters)
                sb.AppendFormat("  {0}: included {1}, cache hits {2}, missing paths {3}, time {4:0.0} ms", counter.Key, counter.Value[0],
                    counter.Value[1], counter.Value[2], _templateTimes[counter.Key].TotalMilliseconds).AppendLine();
            sb.AppendLine("collections:");
            foreach (KeyValuePair<Type, CollectionTagCounterArgs> counter in _collectionCounters)
            {
                CollectionTagCounterArgs e = counter.Value;
                sb.AppendFormat("  {0} {1}: loaded from cache {2}, collection loaded from cache {3}, recursion {4}, random {5}, total {6:0.0} ms, own {7:0.0} ms, loading from cache {8:0.0} ms, query: {9}",
                    counter.Key.Name, e.LogText, e.LoadedFromCache, e.CollectionLoadedFromCache, e.IsRecursion, e.IsRandom,
                    e.Total.TotalMilliseconds, e.Own.TotalMilliseconds, e.LoadingFromCache.TotalMilliseconds, e.UsedQuery);
                // The reason is listed only for collections that were not loaded from cache.
                if (!e.LoadedFromCache)
                    sb.Append(", not cached: " + e.NoCacheReason);
                sb.AppendLine();
            }
            // HTML comments may not contain "--". The lookahead puts a space after each hyphen
            // that is followed by another, so "a--b" becomes "a- -b" and "---" becomes "- - -";
            // the comment's own delimiters are added outside the replacement.
            return Environment.NewLine + "<!-- InShop timing report" + Environment.NewLine + Regex.Replace(sb.ToString(), "-(?=-)", "- ") + "-->";
        }
        #endregion
    }
}
