/*
 * Loads the catalogue XML file into a process-wide snapshot of levels and products and serves one
 * request's lookups over it. Each construction runs under a static lock and compares the file's
 * write time with the shared snapshot's. When the time differs it reloads, and if an earlier
 * snapshot existed it also clears the shop's application cache entries. Each instance keeps the
 * snapshot it saw, so later reloads leave it unchanged. A failed load sets WasError and leaves the
 * previous snapshot in use, or an empty catalogue if there was none.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web;
using System.Xml.Linq;
using Quaretix.InShop.Misc.Cache;
using Quaretix.InShop.Misc.General;

namespace Quaretix.InShop.BusinessLayer
{
    public class UserSession
    {
        internal UserSession()
        {
        }

        /// <summary>0, the anonymous user: the shop has no sign-in.</summary>
        public int IDAccount => 0;
    }

    /// <summary>The business layer of one request, over the catalogue file shared by all requests.</summary>
    public class BusinessCore
    {
        /// <summary>
        /// One file read. Levels indexes every level, hidden or not, by id, and Products keeps file
        /// order for search. FileTime is the UTC write time used to detect changes, and LoadTime is
        /// the local time of the read.
        /// </summary>
        private class Catalogue
        {
            public Level Root;
            public readonly Dictionary<int, Level> Levels = new Dictionary<int, Level>();
            public readonly List<Product> Products = new List<Product>();
            public readonly Dictionary<int, Product> ProductsById = new Dictionary<int, Product>();
            public DateTime FileTime;
            public DateTime LoadTime;
        }

        /// <summary>
        /// Serialises Refresh and the read of _shared across concurrent requests.
        /// </summary>
        private static readonly object _lock = new object();
        private static Catalogue _shared;
        /// <summary>
        /// UTC time of the last reload that replaced an earlier snapshot. It stays MinValue until
        /// then, so IsCacheClearedRecently starts false.
        /// </summary>
        private static DateTime _cacheClearedTime = DateTime.MinValue;

        private readonly Catalogue _catalogue;

        internal BusinessCore(string catalogueFile)
        {
            UserSession = new UserSession();
            lock (_lock)
            {
                try
                {
                    Refresh(catalogueFile);
                }
                catch (Exception)
                {
                    WasError = true;
                }
                // Read inside the lock so the instance pairs with the snapshot Refresh just
                // settled. If nothing was ever loaded, Root is null and lookups return null or
                // empty results.
                _catalogue = _shared ?? new Catalogue();
            }
        }

        public UserSession UserSession { get; private set; }
        public bool WasError { get; private set; }

        /// <summary>A changed catalogue file was reloaded, and the application cache cleared, less than a minute ago.</summary>
        public bool IsCacheClearedRecently
        {
            get { return DateTime.UtcNow - _cacheClearedTime < TimeSpan.FromMinutes(1); }
        }

        internal Level RootLevel
        {
            get { return _catalogue.Root; }
        }

        internal DateTime LoadTime
        {
            get { return _catalogue.LoadTime; }
        }

        public Level GetLevel(int id, bool includeHidden)
        {
            Level level;
            // Unknown ids give null, and so do hidden levels unless includeHidden is set.
            if (!_catalogue.Levels.TryGetValue(id, out level) || (level.Hidden && !includeHidden))
                return null;
            return level;
        }

        internal Product GetProduct(int id)
        {
            Product product;
            return _catalogue.ProductsById.TryGetValue(id, out product) ? product : null;
        }

        internal List<Level> GetSubLevels(Level level)
        {
            // Direct children only, with hidden ones skipped. Because GetLevelTree recurses
            // through this method, whole hidden branches drop out of the tree.
            return level.SubLevels.FindAll(l => !l.Hidden);
        }

        internal List<Product> GetProducts(Level level)
        {
            // Returns a copy, so callers can change the list without touching the catalogue.
            // Hidden status is not checked here.
            return new List<Product>(level.Products);
        }

        internal List<Product> SearchProducts(string phrase)
        {
            // Case-insensitive substring match on the name. A null or empty phrase matches every
            // product, because searching for an empty string returns index 0.
            return _catalogue.Products.FindAll(p => p.Name_PlainText.IndexOf(phrase ?? string.Empty, StringComparison.OrdinalIgnoreCase) >= 0);
        }

        /// <summary>The root level with its visible sub-levels, recursively; null when no catalogue is loaded.</summary>
        internal Tree GetLevelTree()
        {
            if (_catalogue.Root == null)
                return null;
            Tree tree = new Tree(_catalogue.Root);
            AddSubItems(tree, _catalogue.Root);
            return tree;
        }

        /// <summary>
        /// Depth-first: each visible child is appended and filled before its next sibling, so the
        /// tree follows file order.
        /// </summary>
        private void AddSubItems(TreeItem item, Level level)
        {
            foreach (Level subLevel in GetSubLevels(level))
            {
                TreeItem subItem = new TreeItem(subLevel);
                item.SubItems.Add(subItem);
                AddSubItems(subItem, subLevel);
            }
        }

        private static void Refresh(string file)
        {
            FileInfo info = new FileInfo(file);
            if (!info.Exists)
                throw new FileNotFoundException("The catalogue file does not exist.", file);
            // An equal write time means the snapshot is current. The comparison is exact, so any
            // rewrite of the file triggers a full reload.
            if (_shared != null && _shared.FileTime == info.LastWriteTimeUtc)
                return;
            // The first load has nothing stale to drop, so only later reloads clear the cache.
            bool changed = _shared != null;
            _shared = Load(file, info.LastWriteTimeUtc);
            if (changed)
            {
                ClearApplicationCache();
                _cacheClearedTime = DateTime.UtcNow;
            }
        }

        private static void ClearApplicationCache()
        {
            List<string> keys = new List<string>();
            // Keys are gathered before any removal, so the cache is not changed while it is being
            // enumerated. Only keys with CacheManager's prefix are removed, and other entries
            // stay.
            foreach (DictionaryEntry entry in HttpRuntime.Cache)
            {
                string key = entry.Key as string;
                if (key != null && key.StartsWith(CacheManager.KeyPrefix, StringComparison.Ordinal))
                    keys.Add(key);
            }
            foreach (string key in keys)
                HttpRuntime.Cache.Remove(key);
        }

        private static Catalogue Load(string file, DateTime fileTime)
        {
            XElement root = XDocument.Load(file).Root;
            Catalogue catalogue = new Catalogue { FileTime = fileTime, LoadTime = DateTime.Now };
            // Single requires exactly one top-level level element, otherwise it throws. ReadLevel
            // registers every level before products are read, which the level lookups below rely
            // on.
            catalogue.Root = ReadLevel(root.Elements("level").Single(), null, catalogue);
            foreach (XElement element in root.Elements("product"))
            {
                Product product = new Product
                {
                    IDProduct = (int)element.Attribute("id"),
                    Name_PlainText = Text(element, "name"),
                    Description_PlainText = Text(element, "description"),
                    Thumbnail = Text(element, "thumbnail")
                };
                List<Level> levels = new List<Level>();
                // The levels attribute is a comma list of ids, so "3, 7" places the product in
                // levels 3 and 7. Blank entries are skipped, but a non-number or an unknown id
                // throws and fails the whole load.
                foreach (string id in Text(element, "levels").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    Level level;
                    if (!catalogue.Levels.TryGetValue(int.Parse(id.Trim()), out level))
                        throw new InvalidDataException("Product " + product.IDProduct + " is placed in unknown level " + id + ".");
                    levels.Add(level);
                    level.Products.Add(product);
                }
                product.ProductLevels = new LevelCollection(levels);
                // A duplicate product id throws here and fails the load.
                catalogue.ProductsById.Add(product.IDProduct, product);
                catalogue.Products.Add(product);
            }
            return catalogue;
        }

        private static Level ReadLevel(XElement element, Level parent, Catalogue catalogue)
        {
            Level level = new Level
            {
                Parent = parent,
                IDLevel = (int)element.Attribute("id"),
                Type = (LevelType)Enum.Parse(typeof(LevelType), (string)element.Attribute("type"), true),
                Name_PlainText = Text(element, "name"),
                Description_PlainText = Text(element, "description"),
                Thumbnail = Text(element, "thumbnail"),
                Hidden = StaticFunctions.BoolFromString((string)element.Attribute("hidden"))
            };
            // A duplicate level id throws here.
            catalogue.Levels.Add(level.IDLevel, level);
            foreach (XElement child in element.Elements("level"))
                level.SubLevels.Add(ReadLevel(child, level, catalogue));
            return level;
        }

        private static string Text(XElement element, string attribute)
        {
            // A missing attribute reads as an empty string, never null, so callers can use Length
            // and Split directly.
            return (string)element.Attribute(attribute) ?? string.Empty;
        }
    }
}
