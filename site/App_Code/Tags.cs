using System.Collections;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using Quaretix.InShop.BusinessLayer;
using Quaretix.InShop.Misc.General;
using Quaretix.InShop.Modules;

// The concrete tags of this site, as a module of the shop writes them. The ShopManager knows a tag
// by its class name (GetValue, GetFormValue, ...), so the names matter.
namespace InShopSite
{
    /// <summary>A value of the ShopManager: &lt;shop:GetValue PropertyName="ActualLevelID" runat="server" /&gt;</summary>
    public class GetValue : InShopBaseTagProvider
    {
        /// <summary>
        /// Name of the ShopManager property whose value the tag writes, for example ActualLevelID.
        /// </summary>
        public string PropertyName { get; set; }
    }

    /// <summary>A value of the request: &lt;shop:GetFormValue Property="q" runat="server" /&gt;</summary>
    public class GetFormValue : InShopBaseTagProvider
    {
    }

    /// <summary>The visible sub-levels of the actual level.</summary>
    public class LevelList : InShopBaseCollectionTagProvider
    {
        public override string CollectionItem
        {
            // Item name handed to the ShopManager along with the tag's class name. LevelList and
            // SubLevelList both list "Level" items.
            get { return "Level"; }
        }

        protected override EnumTagCachingMode getTagCachingMode()
        {
            // auto caches the rendered list only while its caching context records no tag that
            // forbids caching.
            return EnumTagCachingMode.auto;
        }
    }

    /// <summary>The products of the actual level (of a search: the products found).</summary>
    public class ProductList : InShopBaseCollectionTagProvider
    {
        public override string CollectionItem
        {
            get { return "Product"; }
        }

        protected override EnumTagCachingMode getTagCachingMode()
        {
            // Same as LevelList: auto, so the list is cached only when its context allows it.
            return EnumTagCachingMode.auto;
        }
    }

    /// <summary>The sub-levels of the enclosing collection's current level.</summary>
    public class SubLevelList : InshopBaseSubCollectionProvider
    {
        public override string CollectionItem
        {
            get { return "Level"; }
        }
    }

    /// <summary>The products of the enclosing collection's current level.</summary>
    public class SubProductList : InshopBaseSubCollectionProvider
    {
        public override string CollectionItem
        {
            get { return "Product"; }
        }
    }

    /// <summary>A Menu of the visible levels.</summary>
    public class LevelMenu : InshopBaseMenu
    {
        public override string MenuName
        {
            get { return "LevelTree"; }
        }

        protected override string GetTreeNodeName(TreeItem treeItem)
        {
            // Only Level items are expected here; any other Dataobject fails this cast.
            return ((Level)treeItem.Dataobject).Name_PlainText;
        }

        public override string SetUrl(TreeItem item)
        {
            // Friendly URL when enabled, else the DoChangeLevel URL; see LevelUrl.Of.
            return LevelUrl.Of((Level)item.Dataobject);
        }

        // Mono's Menu drops the Header that InshopBaseMenu adds to Controls: render it before the items
        protected override void Render(HtmlTextWriter writer)
        {
            if (Header != null)
            {
                // The container gets the Page, so the Header's controls can reach the page while
                // rendered outside the Menu's tree.
                Container header = new Container(Page);
                Header.InstantiateIn(header);
                header.RenderControl(writer);
            }
            // The items follow the Header, as in the markup.
            base.Render(writer);
        }
    }

    /// <summary>A TreeView of the visible levels from the root.</summary>
    public class LevelTree : InshopBaseTree
    {
        /// <summary>
        /// The node most recently created by CreateNode, which GetTreeNodeName reads right after.
        /// </summary>
        private TreeNode _node;

        public override string TreeName
        {
            get { return "LevelTree"; }
        }

        // InshopBaseTree reads every public property while rendering; on Mono that creates the node
        // styles after PreRender has prepared the styles, and TreeView fails on them: create them first
        protected override void OnPreRender(System.EventArgs e)
        {
            // Each getter creates its style on first read; the array exists only to force those
            // reads.
            object[] styles = { NodeStyle, RootNodeStyle, ParentNodeStyle, LeafNodeStyle, SelectedNodeStyle, HoverNodeStyle };
            base.OnPreRender(e);
        }

        // InshopBaseTree names each node right after creating it: the node gets its level's URL there
        protected override TreeNode CreateNode()
        {
            // Keeps the node so GetTreeNodeName can set its URL.
            return _node = base.CreateNode();
        }

        protected override string GetTreeNodeName(TreeItem treeItem)
        {
            Level level = (Level)treeItem.Dataobject;
            // Relies on CreateNode having run for this same item just before.
            _node.NavigateUrl = LevelUrl.Of(level);
            return level.Name_PlainText;
        }
    }

    /// <summary>MultiSelect whose radio buttons / check boxes show the count of each option.</summary>
    public class CountedSelect : MultiSelect
    {
        public string ItemsCountMask { get; set; }

        protected override void CreateChildControls()
        {
            // The lists exist only after the base has created its children.
            base.CreateChildControls();
            foreach (Control control in Controls)
            {
                RadioList radioList = control as RadioList;
                CheckList checkList = control as CheckList;
                // A control that is neither list is left as it is.
                if (radioList != null)
                {
                    radioList.ShowCounts = true;
                    // The mask is passed as set, even when null.
                    radioList.ItemsCountMask = ItemsCountMask;
                }
                if (checkList != null)
                {
                    checkList.ShowCounts = true;
                    checkList.ItemsCountMask = ItemsCountMask;
                }
            }
        }
    }

    /// <summary>
    /// InshopSiteMapProvider for Mono. Mono's StaticSiteMapProvider.AddNode asks for RootNode and
    /// FindSiteMapNode, which call BuildSiteMap again while it is building (endless recursion):
    /// here they get the crumbs built so far. And where .NET refuses a second node with the same URL
    /// by InvalidOperationException, which InshopSiteMapProvider skips, Mono throws ArgumentException.
    /// </summary>
    public class ShopSiteMapProvider : InshopSiteMapProvider
    {
        private bool _building;
        private SiteMapNode _buildingRoot;

        public ShopSiteMapProvider(InShopModuleParametersTable parameters)
            : base(parameters)
        {
        }

        public override SiteMapNode BuildSiteMap()
        {
            lock (this)
            {
                // Monitor locks are reentrant. The nested BuildSiteMap from AddNode on the same
                // thread gets past the lock and returns the root added so far, which is null
                // before the first AddNode.
                if (_building)
                    return _buildingRoot;
                _building = true;
                try
                {
                    return base.BuildSiteMap();
                }
                finally
                {
                    // Reset even on failure, so the next build starts fresh and no stale root is
                    // returned.
                    _building = false;
                    _buildingRoot = null;
                }
            }
        }

        protected override void AddNode(SiteMapNode node, SiteMapNode parentNode)
        {
            if (parentNode == null)
                _buildingRoot = node; // the first crumb is the root
            // A second node with the same URL is skipped, as InshopSiteMapProvider does with the
            // .NET exception.
            try
            {
                base.AddNode(node, parentNode);
            }
            catch (System.ArgumentException)
            {
            }
        }
    }

    public static class LevelUrl
    {
        /// <summary>The friendly URL of the level, else its native one.</summary>
        public static string Of(Level level)
        {
            string url;
            // checkEnabled is true, so with friendly URLs switched off the native URL is built.
            if (!FriendlyURLManagerAccessor.Current.CreateFriendlyURLForObject(level, false, null, null, null, true, out url))
                url = new UrlBuilder("DoChangeLevel", new Hashtable { { "Level", level.IDLevel } }).Url;
            return url;
        }
    }
}
