/*
 * Builds a breadcrumb site map for the current request as a single chain of SiteMapNodes.
 * BuildSiteMap locks the provider, clears it, takes crumb links from the page cache or computes
 * them from the selected level, product or search through CreateDynamicCrumbLinks and GetBCLists,
 * and CreateRootNode then chains each crumb under the previous one. The _rebuildSiteMap flag is
 * cleared after a build and raised again by any node added or removed, so the next RootNode access
 * discards such changes and rebuilds. NodeImages maps level crumb URLs to their image URLs, and
 * CurrentNode is the deepest node, the last crumb.
 */
using System;
using System.Collections;
using System.Collections.Specialized;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Data;
using System.Collections.Generic;

using Quaretix.InShop.BusinessLayer;
using Quaretix.InShop.ShopManager;
using Quaretix.InShop.Misc.DataAccess;
using Quaretix.InShop.Misc.General;


namespace Quaretix.InShop.Modules
{
/// <summary>
/// Summary description for InShopSiteMapProvider
/// </summary>
public class InshopSiteMapProvider : StaticSiteMapProvider
{
    /// <summary>
    /// Root of the last built chain; after a failed build it can be null or still hold the previous
    /// chain.
    /// </summary>
    protected SiteMapNode _rootNode;
    /// <summary>
    /// When true, the next BuildSiteMap rebuilds; it starts true and is reset to false at the end
    /// of each successful build.
    /// </summary>
    protected bool _rebuildSiteMap;
    /// <summary>
    /// Stays null with the parameterless constructor; the dynamic crumb path reads it, so only the
    /// page-cache path works without parameters.
    /// </summary>
    InShopModuleParametersTable _parameters = null;
    /// <summary>
    /// Cached UseLevelAutoPicture setting, null until first read and never reset by Clear.
    /// </summary>
    bool? _useAutoPicture = null;

    /// <summary>
    /// Filled by GetBCLists for level crumbs and emptied by Clear.
    /// </summary>
    Dictionary<string, string> _nodeImages = new Dictionary<string, string>();

    public InshopSiteMapProvider()
    {
        _rebuildSiteMap = true;
    }

    public InshopSiteMapProvider(InShopModuleParametersTable parameters)
        : this()
    {
        _parameters = parameters;
    }

    public override void  Initialize(string name, NameValueCollection attributes)
    {
        base.Initialize(name, attributes);
    }

    public override SiteMapNode BuildSiteMap()
    {
        try
        {
            lock (this)
            {
                if (_rebuildSiteMap)
                {
                    // The current HTTP handler must implement IInShopBasePage, otherwise this cast
                    // throws.
                    ShopManager.ShopManager SM = ((IInShopBasePage)HttpContext.Current.CurrentHandler).ShopManager;

                    //Cleanup
                    Clear();

                    //Get crumb links
                    ArrayList crumbLink = (ArrayList)SM.LoadDataFromPageCache("breadcrumbs");
                    // Crumbs stored in the page cache under breadcrumbs are used as they are; only
                    // when none are stored are they computed.
                    if (crumbLink == null)
                        crumbLink = CreateDynamicCrumbLinks(SM);
                    _rootNode = CreateRootNode(crumbLink);

                    // The AddNode calls inside CreateRootNode have just raised this flag, so
                    // clearing it here is what lets later reads reuse the chain.
                    _rebuildSiteMap = false;
                }
            }
        }
        catch (Exception ex)
        {
            ShopManager.ShopManager SM = ((IInShopBasePage)HttpContext.Current.CurrentHandler).ShopManager;
            // Failures are logged, not rethrown; callers receive whatever _rootNode currently
            // holds.
            SM.LogToDB(ex);
        }
        return _rootNode;
    }

    public Dictionary<string, string> NodeImages
    {
        get { return _nodeImages; }
    }

    /// <summary>
    /// Chooses which of the product's levels to show as the breadcrumb parent, in three passes; any
    /// exception is swallowed and the value reached so far, possibly null, is returned.
    /// </summary>
    private Level GetProductLevel(Product product, Level ActualLevel)
    {
        Level RetVal = null;

        try
        {
            LevelCollection lc = product.ProductLevels;
            for (int i = 0; i < lc.Count; i++)
            {
                Level productLevel = lc[i];
                if (productLevel.Type == LevelType.Parent)
                {
                    if (RetVal is null)
                    {
                        RetVal = productLevel;
                        // Pass one scans Parent-type product levels and accepts one that is
                        // ActualLevel itself, even if hidden, or a visible level in a visible
                        // branch that has ActualLevel among its ancestors.
                        if (RetVal.IDLevel == ActualLevel.PrimaryKey)
                        {
                            break;
                        }
                        if (!productLevel.Hidden && !lc[i].ParentLevels.IsHiddenBranch())
                        {
                            // When this lookup yields null, RetVal is null again and the scan
                            // moves on to the next Parent-type level.
                            RetVal = (Level)productLevel.ParentLevels.FindByPrimaryKey(ActualLevel.PrimaryKey);
                            if (!(RetVal is null))
                            {
                                RetVal = productLevel;
                                break;
                            }
                        }
                        else
                            RetVal = null;
                   }
                }
            }
            // Pass two walks ActualLevel's ancestors in ParentLevels order and, for each, looks
            // for a visible Parent-type product level that is that ancestor or descends from it;
            // the first ancestor with a match wins.
            if (RetVal is null)
            {
                for (int j = 0; j < ActualLevel.ParentLevels.Count; j++)
                {
                    for (int k = 0; k < lc.Count; k++)
                    {
                        Level productLevel = lc[k];
                        if (productLevel.Type == LevelType.Parent && !productLevel.Hidden)
                        {
                            if (!productLevel.Hidden && !productLevel.ParentLevels.IsHiddenBranch())
                            {
                                if (productLevel.IDLevel == ActualLevel.ParentLevels[j].PrimaryKey)
                                {
                                    RetVal = lc[k];
                                    break;
                                }
                                else
                                {
                                    RetVal = (Level)productLevel.ParentLevels.FindByPrimaryKey(ActualLevel.ParentLevels[j].PrimaryKey);
                                    if (!(RetVal is null))
                                    {
                                        RetVal = lc[k];
                                        break;
                                    }
                                }
                            }
                        }
                    }
                    if (!(RetVal is null))
                        break;
                }
            }
            // Fallback: the loop has no break, so the last product level whose type is not
            // RootStoreProducts is chosen.
            if (RetVal is null)
            {
                int locIndex;
                for (locIndex = 0; locIndex < product.ProductLevels.Count; locIndex++)
                {
                    //pokud je u produktu zadan relationship do uiplneho korene, vyberu prioritne jinou uroven nez tuto :-)     
                    if (product.ProductLevels[locIndex].Type != LevelType.RootStoreProducts)
                    {
                        RetVal = product.ProductLevels[locIndex];

                    }
                }
            }
        }
        catch
        {
        }

        return RetVal;
    }

    /// <summary>
    /// Calculates dynamic breadcrumb links
    /// </summary>
    private ArrayList CreateDynamicCrumbLinks(ShopManager.ShopManager SM)
    {
        //Get level
        BusinessLayer.Level level = null;
        BusinessLayer.Product product = null;

        bool isSearch = false;
        // Search mode needs a non-empty phrase, the action dosearch compared case-insensitively,
        // and no Level parameter; the crumbs then end at the product list level.
        if (!string.IsNullOrEmpty(SM.SearchPhrase) && SM.CurrectAction.ToLower() == "dosearch" && !_parameters.IsDefined("Level", string.Empty))
        {
            isSearch = true;
            level = SM.BusinessCore.GetLevel(SM.ProductListLevelID, true);
        }

        // Without a Level parameter, product detail pages take the level from GetProductLevel and
        // also add the product crumb, replacing any search level; other pages use the selected
        // level unless search already set one.
        if (!_parameters.IsDefined("Level", string.Empty))
        {
            if (SM.ActualPageIdentifier.ToLower().StartsWith("productdetail"))
            {
                if (SM.ActualSelectedProduct != null)
                {
                    level = GetProductLevel(SM.ActualSelectedProduct.Product,SM.SelectedLevel);
                    product = SM.ActualSelectedProduct.Product;
                }
            }
            else
            {
                if (level is null)
                {
                    level = SM.SelectedLevel;
                }

            }
         }
        else if (level == null)
        {
            // A Level parameter that is not an integer falls back to the current level ID; for
            // example, Level "abc" ends up using SM.SelectedLevel, and any other ID is loaded from
            // BusinessCore.
            int LevelID;
            if (!int.TryParse(_parameters["Level"].ToString(), out LevelID))
                LevelID = SM.ActualLevelID;

            if (LevelID == SM.ActualLevelID)
                level = SM.SelectedLevel;
            else
                level = SM.BusinessCore.GetLevel(LevelID, true);
        }

        //Fill in dynamic arrays from level and product
        ArrayList arrTitles, arrLinks, arrDescripts, arrImgs;
        // Fills four parallel lists in crumb order: home, ancestors, current level, product, then
        // search entries.
        GetBCLists(level, product, isSearch ,SM.SearchPhrase ,out arrTitles, out arrLinks, out arrDescripts, out arrImgs);

        //Create array list of crumb links
        return StaticFunctions.CreateCrumbLinks(arrTitles, arrLinks, arrDescripts, arrImgs);
    }

    private void GetBCLists(Level level, Product product, bool isSearch, string searchPhrase, out ArrayList arrTitles, out ArrayList arrLinks, out ArrayList arrDescripts, out ArrayList arrImgs)
    {
        arrTitles = new ArrayList();
        arrLinks = new ArrayList();
        arrDescripts = new ArrayList();
        arrImgs = new ArrayList();

        //load options
        bool withHome = bool.TryParse(_parameters["WithHome"].ToString(), out withHome) ? withHome : true;
        // Option defaults: WithHome true when it is not a valid boolean, Categorization and
        // Department true, Root false, HomeTitle and HomeDescription Home, SearchTitle Search,
        // LevelAction DoChangeLevel, LevelWithPicture false.
        bool categorization = (bool)_parameters.GetValue("Categorization", typeof(bool), true);
        bool department = (bool)_parameters.GetValue("Department", typeof(bool), true);
        bool root = (bool)_parameters.GetValue("Root", typeof(bool), false);
        string HomeTitle = (string)_parameters.GetValue("HomeTitle", typeof(string), "Home");
        string HomeDescription = (string)_parameters.GetValue("HomeDescription", typeof(string), "Home");
        string HomeUrl = (string)_parameters.GetValue("HomeUrl", typeof(string), string.Empty);
        string HomeImage = string.Empty;
        string SearchTitle = (string)_parameters.GetValue("SearchTitle", typeof(string), "Search");
        string levelAction = (string)_parameters.GetValue("LevelAction", typeof(string), "DoChangeLevel");
        bool withLevelPicture = (bool)_parameters.GetValue("LevelWithPicture", typeof(bool), false);
        string paramsToUrl = (string)_parameters.GetValue("ParamsToUrl", typeof(string), string.Empty);


        // Passed through to the friendly URL manager for every link built below.
        InShopModuleInfrastructure infrastructure = (InShopModuleInfrastructure)_parameters["Infrastructure"];
        // Reused for each link and cleared before every use.
        InShopModuleParametersTable urlParams = new InShopModuleParametersTable();

        // The app-relative path carries no query string, so the default home link is built from
        // the current page path alone.
        string inUrl = HttpContext.Current.Request.AppRelativeCurrentExecutionFilePath;
        string inQueryStr = HttpContext.Current.Request.Url.Query;

        //Add home link
        if (withHome)
        {
            string url = string.Empty;
            // An explicit HomeUrl is used as is; otherwise the current page path is converted
            // through GetFriendlyUrl.
            if (string.IsNullOrEmpty(HomeUrl))
                url = GetFriendlyUrl(null, inUrl, infrastructure, null, null);
            else
                url = HomeUrl;

            arrLinks.Add(url);
            arrTitles.Add(HomeTitle);
            arrDescripts.Add(HomeDescription);
            arrImgs.Add(HomeImage);
        }

        if (level != null)
        {
            // Ancestors are walked from the last index down to zero; Category levels are shown
            // only with Categorization, Department levels only with Department, RootStoreProducts
            // only with Root, and any other type always.
            for (int i = level.ParentLevels.Count - 1; i >= 0; i--)
            {
                //Add parent levels
                if ((level.ParentLevels[i].Type != LevelType.Category || categorization) &&
                    (level.ParentLevels[i].Type != LevelType.Department || department) &&
                    ((level.ParentLevels[i].Type != LevelType.RootStoreProducts || root)))
                {
                    urlParams.Clear();
                    urlParams.Add("Level", level.ParentLevels[i].IDLevel);
                    // GetFriendlyUrl asks the friendly URL manager for a level only when the
                    // action is DoChangeLevel; other actions get a UrlBuilder URL.
                    string url = GetFriendlyUrl(level.ParentLevels[i], null, infrastructure, urlParams, levelAction);
                    // ParamsToUrl is appended with & if the URL already has a query, else with ?;
                    // for example, /p?Level=5 with x=1 becomes /p?Level=5&x=1.
                    if (!string.IsNullOrEmpty(paramsToUrl))
                    {
                        if (url.Contains("?"))
                            url += "&";
                        else
                            url += "?";
                        url += paramsToUrl;
                    }

                    arrLinks.Add(url);
                    string title = level.ParentLevels[i].Name_PlainText;
                    string image = string.Empty;
                    if (withLevelPicture)
                    {
                        if (!string.IsNullOrEmpty( level.ParentLevels[i].Thumbnail))
                            image = getLevelThumbnailUrl(level.ParentLevels[i], infrastructure);
                    }

                    arrTitles.Add(title);
                    arrDescripts.Add(level.ParentLevels[i].Description_PlainText);
                    arrImgs.Add(image);

                    // Dictionary.Add throws when two level crumbs produce the same URL, which
                    // aborts the whole build through BuildSiteMap's catch.
                    _nodeImages.Add(url, image);
                }
            }

            //Add actual level
            if ((level.Type != LevelType.Category || categorization) &&
                (level.Type != LevelType.Department || department) &&
                ((level.Type != LevelType.RootStoreProducts || root)))
            {
                urlParams.Clear();
                urlParams.Add("Level", level.IDLevel);
                string url = GetFriendlyUrl(level, null, infrastructure, urlParams, levelAction);
                if (!string.IsNullOrEmpty(paramsToUrl))
                {
                    if (url.Contains("?"))
                        url += "&";
                    else
                        url += "?";
                    url += paramsToUrl;
                }


                arrLinks.Add(url);
                arrTitles.Add(level.Name_PlainText);
                arrDescripts.Add(level.Description_PlainText);

                string image = string.Empty;
                if (withLevelPicture)
                {
                    if (!string.IsNullOrEmpty(level.Thumbnail))
                        image = getLevelThumbnailUrl(level, infrastructure);
                }

                arrImgs.Add(image);
                _nodeImages.Add(url, image);
            }
        }

        //Add product if needed
        if (product != null)
        {
            string urlProd = string.Empty;
            // Without a query string the product link is generated from ProductID and
            // DoViewProductDetail; with one, the current path and query are converted, so the
            // crumb points at the page being viewed.
            if (inQueryStr == String.Empty)
            {
                urlParams.Clear();
                urlParams.Add("ProductID", product.IDProduct);
                urlProd = GetFriendlyUrl(product, null, infrastructure, urlParams, "DoViewProductDetail");
            }
            else
            {
                urlProd = inUrl + inQueryStr;
                urlProd = GetFriendlyUrl(null, urlProd, infrastructure, null, null);
            }
            arrLinks.Add(urlProd);
            arrTitles.Add(product.Name_PlainText);
            arrDescripts.Add(product.Description_PlainText);
            arrImgs.Add(string.Empty);
        }

        //Add search link - partly fake
        if (isSearch)
        {
            string url = string.Empty;
            arrLinks.Add(url);
            arrTitles.Add(SearchTitle);
            arrDescripts.Add("");

            arrLinks.Add(url);
            arrTitles.Add(searchPhrase);
            arrDescripts.Add(searchPhrase);
            arrImgs.Add(string.Empty);
        }
    }

    private bool getUseAutoPicture(InShopModuleInfrastructure infrastructure)
    {
        if (_useAutoPicture != null)
            return (bool)_useAutoPicture;

        // Read once per provider instance from the Basic1 section, defaulting to true.
        bool RetVal = (bool)infrastructure.BaseShopManager.GetConfigValue("Basic1", "UseLevelAutoPicture", typeof(bool), true);
        _useAutoPicture = RetVal; //kes
        return RetVal;
    }

    /// <summary>
    /// Both callers only call this when Thumbnail is non-empty, so the auto-thumbnail branch is not
    /// taken from them.
    /// </summary>
    private string getLevelThumbnailUrl(BusinessLayer.Level level, InShopModuleInfrastructure infrastructure)
    {
        bool useAutoPicture = getUseAutoPicture(infrastructure);
        bool autoThumbnail = false;
        object objThumbnail = level.Thumbnail;

        if (useAutoPicture && ((objThumbnail == null) || (objThumbnail.ToString() == string.Empty)))
        {
            objThumbnail = level.GetValue("AutoThumbnail") as string;
            autoThumbnail = true;
        }

        // Bare file names are combined under ~/catalogue with the levels folder, or the products
        // folder for an auto thumbnail, and thumbs; http and https URLs are returned unchanged.
        if ((objThumbnail.ToString() != string.Empty) &&
            !objThumbnail.ToString().StartsWith("http://") && !objThumbnail.ToString().StartsWith("https://"))
        {
            string source = "levels";
            if (autoThumbnail)
                source = "products";
            objThumbnail = UrlPath.Combine("~/catalogue", source, "thumbs", objThumbnail.ToString());
        }
        return (string)objThumbnail;
    }

    /// <summary>
    /// Returns the manager's friendly URL when one is available; otherwise it falls back to a
    /// UrlBuilder URL from inAction and inParams, as it does when there is no manager, conversion
    /// fails or the result is empty.
    /// </summary>
    private string GetFriendlyUrl(ISObjectBase inObject, string inUrl, InShopModuleInfrastructure infrastructure, InShopModuleParametersTable inParams, string inAction)
    {
        string url = string.Empty;
        IFriendlyURLManager manager = FriendlyURLManagerAccessor.Current;
        if (manager != null)
        {
            if (inObject != null)
            {
                // Level objects go to the manager only with the action dochangelevel, compared
                // case-insensitively; other objects always do.
                if (!(inObject is BusinessLayer.Level) || (inAction.ToLower() == "dochangelevel"))
                {
                    if (!manager.CreateFriendlyURLForObject(inObject, false, inParams, null, infrastructure, true, out url))
                        url = null;
                }
            }
            else if (!string.IsNullOrEmpty(inUrl))
            {
                // Relative paths are made application-absolute before conversion, since the home
                // and product links pass app-relative paths.
                if (UrlPath.IsRelativeUrl(inUrl))
                    inUrl = UrlPath.MakeVirtualPathAppAbsolute(inUrl);
                if (!manager.NativeURLToFriendlyURL(inUrl, infrastructure, true, out url))
                    url = null;
            }
        }

        //native url
        if (string.IsNullOrEmpty(url))
        {
            //javascript call
            url = new UrlBuilder(inAction, inParams).Url;
        }
        return url;
    }

    private SiteMapNode CreateRootNode(ArrayList crumbLinks)
    {
        // The chain is built in locals and handed back complete, and only then assigned to
        // _rootNode by BuildSiteMap.
        SiteMapNode rootNode = null; //We should do it this way for 2.0 to be thread safe
        SiteMapNode parentNode = null;

        //Cycle all menu links
        foreach (ArrayList crumb in crumbLinks)
        {
            CreateSiteMapNode(ref rootNode, ref parentNode, crumb);
        }
        return rootNode;
    }

    /// <summary>
    /// A crumb holds the title at index 0, the URL at 1, the description at 2 and an optional image
    /// at 3; the key is URL plus title, so /a with Home gives /aHome.
    /// </summary>
    private void CreateSiteMapNode(ref SiteMapNode result, ref SiteMapNode parentNode, ArrayList crumbItem)
    {
        //Create key
        string key = (string)crumbItem[1] + (string)crumbItem[0];
        string title = (string)crumbItem[0];
        string description = (string)crumbItem[2];
        string url = (string)crumbItem[1];
        //Check if it is absolute url
        bool isAbsolute = UrlPath.StartsHttpProtocol(url) || UrlPath.StartsHttpsProtocol(url);
        // Absolute URLs are turned into virtual paths for registration; a failed conversion leaves
        // an empty URL.
        if (isAbsolute)
        {
            url = UrlPath.AbsoluteToVirtual(url);
            if (url == null)
                url = string.Empty;
        }

        NameValueCollection imageAttributes = null;
        if (crumbItem.Count >= 4)
        {
            string imageUrl = crumbItem[3] as string;
            imageAttributes = new NameValueCollection();
            imageAttributes.Add("ImageUrl", imageUrl);
        }

        //Create new site map node
        SiteMapNode node =
            new SiteMapNode(this,
                key,
                url,
                title,
                description,
                null,
                imageAttributes,
                null,
                null);
        // A node the base rejects, for example one with a duplicate key or URL, is swallowed by
        // AddNode yet still becomes the parent of the next crumb.
        AddNode(node, parentNode);

        //Restore url back to absolute
        if (isAbsolute)
            node.Url = (string)crumbItem[1];

        //Update "result" and "parentNode"
        if (parentNode == null)
            result = node;

        // Each crumb becomes the parent of the next, so the map is one path whose first node is
        // the root.
        parentNode = node;
    }

    protected override void Clear()
    {
        // The lock on this is re-entrant, so calling it from within BuildSiteMap's lock does not
        // block.
        lock (this)
        {
            _rootNode = null;
            _nodeImages.Clear();
            base.Clear();
        }
    }

    /// <summary>
    /// Gets the root SiteMapNode from the StaticSiteMapProvider.
    /// </summary>
    /// <returns>
    /// The root <see cref="T:System.Web.SiteMapNode"/> from the <see cref="T:System.Web.StaticSiteMapProvider"/>.
    /// </returns>
    protected override SiteMapNode GetRootNodeCore()
    {          
        // Both GetRootNodeCore and RootNode go through BuildSiteMap, which rebuilds only when the
        // flag is raised.
        return BuildSiteMap();
    }

    public override SiteMapNode RootNode
    {
        get
        {
            return BuildSiteMap();
        }
    }

    public override SiteMapNode CurrentNode
    {
        get
        {
            // Does not build; before the first build _rootNode is null, and so is the result.
            return FindCurrentNode(_rootNode);
        }
    }

    public override SiteMapNode FindSiteMapNode(string rawUrl)
    {
        return base.FindSiteMapNode(rawUrl);
    }

    public override SiteMapNode FindSiteMapNodeFromKey(string key)
    {
        return base.FindSiteMapNodeFromKey(key);
    }

    /// <summary>
    /// Follows the first child at each level, which in a single chain reaches the last crumb.
    /// </summary>
    protected SiteMapNode FindCurrentNode(SiteMapNode parentNode)
    {
        //Check parameters
        if (parentNode != null && parentNode.HasChildNodes)
            return FindCurrentNode(parentNode.ChildNodes[0]);
        else
            return parentNode;
    }

	  #region Modifying methods

    /// <summary>
    /// Adds a SiteMapNode object to the collection of nodes that are
    /// managed by the SiteMap object.
    /// </summary>
    /// <param name="node">The System.Web.SiteMapNode object to add.</param>
    /// <param name="parentNode">The parent node of the node being added.</param>
    protected override void AddNode(SiteMapNode node, SiteMapNode parentNode)
    {
        try
        {
            base.AddNode(node, parentNode);
        }
        catch (System.InvalidOperationException)
        {
        }
        // Raised even when the base rejected the node, so any call here forces the next root
        // access to rebuild from scratch.
        _rebuildSiteMap = true;
    }

    public void AddNewNode(SiteMapNode node, SiteMapNode parentNode)
    {
        // Nodes added this way are discarded by the next RootNode access, because that rebuild
        // calls Clear.
        AddNode(node, parentNode);
    }

    public void Remove(SiteMapNode node)
    {
        RemoveNode(node);
    }

    /// <summary>
    /// Removes the specified SiteMapNode object from the collection of
    /// nodes that are managed by the SiteMap object.
    /// </summary>
    /// <param name="node">The System.Web.SiteMapNode object to remove.</param>
    protected override void RemoveNode(SiteMapNode node)
    {
        base.RemoveNode(node);

        // As with AddNode, a removal makes the next root access rebuild, which restores the
        // computed crumbs.
        _rebuildSiteMap = true;
    }

    #endregion
} 
}
