/*
 * Gives every shop page one lazily built ShopManager per request, named after the page's type, and
 * disposes it when the page unloads. A static, case-insensitive dictionary hands out one shared
 * lock object per template path to every request.
 */
using System;
using System.Collections.Generic;
using System.Web.UI;

namespace Quaretix.InShop.ShopManager
{
    public interface IInShopBasePage
    {
        ShopManager ShopManager { get; }
    }

    /// <summary>
    /// The page every shop page derives from: one ShopManager per request
    /// </summary>
    public class ShopBasePage : Page, IInShopBasePage
    {
        private static readonly Dictionary<string, object> _templateLocks = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        private ShopManager _shopManager;

        public ShopManager ShopManager
        {
            get
            {
                // Built on first access only, with Page set to this page rather than taken from
                // the current handler.
                if (_shopManager == null)
                    _shopManager = new ShopManager(GetType().Name) { Page = this };
                return _shopManager;
            }
        }

        public bool IsTextTemplate { get; set; }

        /// <summary>
        /// one lock object per template path
        /// </summary>
        public static object getTemplateLock(string path)
        {
            // The whole lookup-or-add runs under the dictionary lock, so two requests asking for
            // the same path (in any case) always get the same object.
            lock (_templateLocks)
            {
                object result;
                if (!_templateLocks.TryGetValue(path, out result))
                {
                    result = new object();
                    _templateLocks.Add(path, result);
                }
                return result;
            }
        }

        protected override void Render(HtmlTextWriter writer)
        {
            base.Render(writer);
            // When time debugging is on, the timing report is appended after the page's own
            // markup.
            if (ShopManager.IsTimeDebug)
                writer.Write(ShopManager.GetTimeReport());
        }

        protected override void OnUnload(EventArgs e)
        {
            base.OnUnload(e);
            // Checks the field, not the property, so unloading a page that never used the manager
            // does not create one just to dispose it.
            if (_shopManager != null)
                _shopManager.Dispose();
        }
    }
}
