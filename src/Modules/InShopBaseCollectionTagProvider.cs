/*
 * Renders a shop collection as a web control. During child-control creation it asks the shop
 * manager to resolve the tag's collection, then writes the header, one body per item of the page,
 * the footer or the empty template into an HTML string, and puts that string into its controls as
 * literal text. The rendered string can be cached under a key built from the collection hash,
 * page, currency, level, template, the control's unique ID, protocol and domain. In auto mode the
 * key also gets a suffix from variable names that earlier saves recorded as read. A cache hit
 * replaces rendering. Shared shop-manager state (template chain, collection-tag chain, current
 * template, rendering tag, tag caching context, post-processing flag) is swapped in and restored
 * in finally blocks, so nested tags each see their own context. OnInit captures the template
 * context, and CreateChildControls then runs DoProcessCollectionTag and RenderControls.
 */
using Quaretix.InShop.BusinessLayer;
using Quaretix.InShop.ShopManager;
using Quaretix.InShop.Misc.Exceptions;
using Quaretix.InShop.Misc.UrlPath;
using System;
using System.Diagnostics;
using System.IO;
using System.Collections.Generic;
using System.Text;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Reflection;
using Quaretix.InShop.Misc.Cache;

namespace Quaretix.InShop.Modules
{
    /// <summary>
    /// Zakladni trida pro tagy vypisujici kolekce
    /// </summary>
    public class InShopBaseCollectionTagProvider : WebControl, INamingContainer
    {
        #region --- cachovani vypisu kolekce v tagu ---

        /// <summary>
        /// nastaveni cachovani pro tag
        /// </summary>
        public enum EnumTagCachingMode
        {
            /// <summary>
            /// tag neni mozne naplnovat z cache 
            /// </summary>
            disabled,
            /// <summary>
            /// tag je mozne naplnovat z cache
            /// </summary>
            enabled,
            /// <summary>
            /// je mozne vypnout promenne, ktere maji vliv, ale mely by se najit formulare, apod
            /// </summary>
            auto
        }

        /// <summary>
        /// struktura s daty pro cachovani
        /// </summary>
        [Serializable]
        public class CachedCollectionTag
        {
            /// <summary>
            /// Cas vytvoreni (pro kontrolu modifikace sablony a layoutu)
            /// </summary>
            public DateTime CreationTime { get; set; }

            /// <summary>
            /// Cas trvani pri vytvoreni
            /// </summary>
            public TimeSpan CreationDuration { get; set; }

            /// <summary>
            /// obsah
            /// </summary>
            public string Content { get; set; }


            /// <summary>
            /// pouzite sablony pri vypisu
            /// </summary>
            public List<string> UsedTemplates { get; set; }

            /// <summary>
            /// konstruktor
            /// </summary>
            public CachedCollectionTag()
            {
                // Only CreationTime is set here. CreationDuration stays zero, which keeps the save
                // priority at its default in SaveToCache, while Content, UsedTemplates and IDList
                // stay null until assigned.
                CreationTime = DateTime.Now;
            }

            /// <summary>
            /// pouzij v pripade neuspechu serializace
            /// </summary>
            /// <param name="content"></param>
            public CachedCollectionTag(string content, CollectionTagCachingContext cachingContext)
            {
                // CreationTime is the reference point that getIsTemplatesModified and
                // getIsRefreshRequired compare template and collection times against.
                CreationTime = DateTime.Now;
                // Duration runs from the context's start time to now. For example, a context
                // started 700 ms earlier gives 700 ms, which is over the 500 ms threshold that
                // selects priority 1 in SaveToCache.
                CreationDuration = CreationTime - cachingContext.StartTime;
                Content = content;
                // Used templates come from the caching context. RenderControlsInternal ensures
                // this list holds at least the current template when the list exists, so the
                // refresh check has files to compare.
                UsedTemplates = cachingContext.UsedTemplates;
            }

            /// <summary>
            /// ID zarazenych produktu v potomku (typicky uz je ulozeno v coll, ale pro jistotu i zde)
            /// </summary>
            public List<int> IDList { get; set; }

            /// <summary>
            /// zda je mozne provest post-Process pri cachovani
            /// </summary>
            public bool PostProcessingRequired { get; set; }
        }

        #endregion


        #region --- Instance varibles ---
        /// <summary>
        /// identifikator konkretni instance tagu
        /// </summary>
        protected string identity;
        /// <summary>
        /// duvod proc byla vytvorena nova instance z duvodu cachovani - vypisuje se v remarku
        /// </summary>
        protected string _noCacheReason = string.Empty;

        /// <summary>
        /// Holds the key of the last cache lookup made by LoadFromCache, including the variables
        /// suffix in auto mode.
        /// </summary>
        private string _cacheKeyForLoad;

        /// <summary>
        /// Prefix for page-cache keys of user variables. GetUserVariable combines it as prefix +
        /// "_" + upper-cased name.
        /// </summary>
        private const string PAGECACHE_CUSTPREFIX = "$$_$@@";

        /// <summary>
        /// Holds SM.CurrentProductItem from before the body loop, so the product set by the
        /// surrounding code is put back after the items of this collection have been made current.
        /// </summary>
        private SelectedProduct parentProduct = null;

        #endregion

        /// <summary>
        /// Resolves the shop manager lazily and keeps it in _SM. The order is the ShopManager of
        /// the enclosing ShopBasePage, then the one from the current HTTP handler, and finally a
        /// new instance. getIsRecursion and the Empty rendering read _SM directly and depend on
        /// this getter having run first, which OnInit and CreateChildControlsInternal ensure.
        /// </summary>
        public ShopManager.ShopManager SM
        {
            get
            {
                if (_SM == null)
                {
                    // FindParentPage may yield a page of another type, in which case the cast
                    // gives null and the next source is tried.
                    ShopManager.ShopBasePage p = ShopManager.ShopManager.FindParentPage(this) as ShopManager.ShopBasePage;
                    if (p != null)
                        _SM = p.ShopManager;

                    if (_SM == null)
                        _SM = ShopManager.ShopManager.GetFromCurrentHttpHandler();
                    if (_SM == null)
                    {
                        // Last resort when neither the page nor the handler supply a manager. The
                        // new instance is then reused for the rest of this control's life.
                        _SM = new ShopManager.ShopManager("InShopBaseCollectionTagProvider");
                    }
                }
                return _SM;
            }
        }

        /// <summary>
        /// identifikator konkretni instance tagu
        /// </summary>
        public string _TAGIDENT
        {
            get
            {
                // Empty until DoProcessCollectionTag stores the identity returned by
                // SM.ProcessCollectionTag. It is then used to remove, lock and unlock the
                // collection in the manager's table.
                return identity;
            }
        }

        #region CollectionItem,PageSize,PageCount,PageIdx, DataSource, datasource
        /// <summary>
        /// jmeno vypisovane kolekce
        /// </summary>
        public virtual string CollectionItem
        {
            get
            {
                // Name of the collection passed to SM.ProcessCollectionTag. The base returns an
                // empty string, so derived tags override it to choose what is listed.
                return "";
            }
        }

        /// <summary>
        /// vyhledava zda je mozne kolekci vypsat, akce, ktere potomek umoznuje
        /// </summary>
        public virtual string CollectionAction
        {
            get
            {
                // Base action is empty. PagerAction returns this value unless overridden.
                return "";
            }
            // The setter discards the value in the base class. Only overrides can store an action.
            set
            {
            }
        }

        /// <summary>
        /// vyhledava zda je mozne kolekci vypsat, akce, ktere potomek umoznuje
        /// </summary>
        public virtual string ParentCollectionAction
        {
            get
            {
                // Base parent action is empty. Derived tags override it.
                return "";
            }
        }


        /// <summary>
        /// Browsable(false) also keeps the four template properties out of the list built by
        /// getProperties, since appendProperties skips non-browsable properties.
        /// </summary>
        [System.ComponentModel.Browsable(false)]
        [System.ComponentModel.DefaultValue(null), PersistenceMode(PersistenceMode.InnerProperty)]
        public ITemplate TagHeader
        {
            // The header is instantiated once, before the items, when the count is above zero and
            // a patch has not reduced the collection to nothing.
            get { return this.tagHeader; }
            set { this.tagHeader = value; }
        }

        [System.ComponentModel.Browsable(false), System.ComponentModel.DefaultValue(null), PersistenceMode(PersistenceMode.InnerProperty)]
        public ITemplate TagBody
        {
            // The body template is instantiated once per item of the current page, up to PageSize
            // times.
            get { return this.tagBody; }
            set { this.tagBody = value; }
        }

        [System.ComponentModel.Browsable(false), System.ComponentModel.DefaultValue(null), PersistenceMode(PersistenceMode.InnerProperty)]
        public ITemplate TagFooter
        {
            // The footer is rendered after the item loop, under the same non-empty condition as
            // the header.
            get { return this.tagFooter; }
            set { this.tagFooter = value; }
        }

        [System.ComponentModel.Browsable(false), System.ComponentModel.DefaultValue(null), PersistenceMode(PersistenceMode.InnerProperty)]
        public ITemplate Empty
        {
            // Rendered when the count is zero, when Count failed with an SQL error, or when a
            // patch emptied the collection. The collection stays locked while it is rendered.
            get { return this.empty; }
            set { this.empty = value; }
        }

        private ITemplate tagHeader;
        private ITemplate tagBody;
        private ITemplate tagFooter;
        private ITemplate empty;
        #endregion

        /// <summary>
        /// Raw size text from the tag. It can be a plain number or a "shop:" expression, and
        /// DoProcessCollectionTag resolves it into PageSize.
        /// </summary>
        private string _Size = string.Empty;
        /// <summary>
        /// velikost vypisu - pocet radku na stranku v pripade vypisu seznamu. 
        /// Prednastavena hodnota se hleda v db shopModuleParameters
        /// </summary>
        [System.ComponentModel.Bindable(true), System.ComponentModel.Category("Appearance"), ParsingType(ParseType.Expression)]
        public string Size
        {
            // Read only by DoProcessCollectionTag. Values that do not resolve to a positive
            // integer leave PageSize unchanged.
            get { return _Size; }
            set { _Size = value; }
        }


        #region --- lazy loading of collection ---
        /// <summary>
        /// StopWatch pro mereni celkoveho casu
        /// </summary>
        Stopwatch _sw;

        /// <summary>
        /// Aktualne zpracovavana sablona
        /// </summary>
        private string _currentTemplate;

        /// <summary>
        /// Snapshot of SM.TemplateChain taken in OnInit. CreateChildControlsInternal switches the
        /// manager back to it while the collection is processed, and the time counters walk it from
        /// index 1.
        /// </summary>
        private string[] _parentTemplates;

        #endregion

        /// <summary>
        /// Backing field of SM. It is null until the SM getter first runs.
        /// </summary>
        private ShopManager.ShopManager _SM;

        /// <summary>
        /// promenna pro property PageSize - pocet zaznamu na strance
        /// </summary>
        private int _PageSize;
        /// <summary>
        /// Page count reported by the collection item after processing.
        /// </summary>
        private int _PageCount;
        /// <summary>
        /// One-based page index. Zero is treated as the first page by DoProcessCollectionTag and by
        /// the body loop.
        /// </summary>
        private int _PageIdx;   

        /// <summary>
        /// Upper bound of the body loop and part of the cache key. It is set from Size first and
        /// then replaced by the page size that ProcessCollectionTag reports.
        /// </summary>
        [NotParseable(true)]
        public virtual int PageSize
        {
            get { return _PageSize; }
            set { _PageSize = value; }
        }
        
        /// <summary>
        /// Filled from the processed collection item. It is not read in this class.
        /// </summary>
        [NotParseable(true)]
        public int PageCount
        {
            get { return _PageCount; }
            set { _PageCount = value; }
        }
              

        /// <summary>
        /// Used with PageSize to compute an item's absolute index in the collection and as part of
        /// the cache key.
        /// </summary>
        [NotParseable(true)]
        public int PageIdx
        {
              get { return _PageIdx; }
              set { _PageIdx = value; }
        }
              
              

        /// <summary>
        /// Same field as DataSource. RenderControlsInternal reads it both directly and through the
        /// property.
        /// </summary>
        private IInShopCollection datasource;
        /// <summary>
        /// row data source
        /// </summary>
        [NotParseable(true)]
        public IInShopCollection DataSource
        {
            // Set by DoProcessCollectionTag. A null value makes CreateChildControlsInternal skip
            // rendering and show the last new error instead.
            get { return datasource; }
            set { datasource = value; }
        }

        #region --- common tag provider function ---
        /// <summary>
        /// Captures the template context as it is when the control is initialised, because by the
        /// time child controls are created the manager may be working in another template.
        /// RenderControls compares against this snapshot.
        /// </summary>
        protected override void OnInit(EventArgs e)
        {
            // The tag's output is rebuilt on every request, so nothing is kept in view state.
            EnableViewState = false;

            _currentTemplate = SM.CurrentTemplate;
            // The chain is copied into an array, so later pushes and pops on the manager's chain
            // do not alter this snapshot.
            _parentTemplates = SM.TemplateChain.ToArray();

            base.OnInit(e);
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
        }

        /// <summary>
        /// Extra identity passed to SM.ProcessCollectionTag. The base supplies an empty string, and
        /// derived tags override it.
        /// </summary>
        protected virtual string GetCollectionIdentity()
        {
            return string.Empty;
        }
        #endregion

        /// <summary>
        /// EnsureChildControls makes sure the collection has been processed and the literals built
        /// before the base class renders the children.
        /// </summary>
        protected override void Render(HtmlTextWriter output)
        {
            EnsureChildControls();
            base.Render(output);
        }

        /// <summary>
        /// Begin and end tags are left empty, so no wrapping element is written and only the child
        /// literals reach the output.
        /// </summary>
        public override void RenderBeginTag(HtmlTextWriter writer)
        { }
        public override void RenderEndTag(HtmlTextWriter writer)
        { }

        /// <summary>
        /// Any access to Controls triggers child creation. The framework's EnsureChildControls does
        /// not re-enter CreateChildControls while creation is running, so the Controls calls made
        /// during creation reach the base collection.
        /// </summary>
        public override ControlCollection Controls
        { get { EnsureChildControls(); return base.Controls; } }

        /// <summary>
        /// returns target control container - defaul is Controls
        /// </summary>        
        protected virtual ControlCollection GetTopControl()
        {
            // Target for the body literal when the count is above zero and for content loaded from
            // the cache. Derived tags can redirect it into a nested container.
            return Controls;
        }

        /// <summary>
        /// sets parameters for currently processed item
        /// </summary>        
        protected virtual void SetCurrentItem(IInShopCollection DataSource)
        { }
        /// <summary>
        /// clears parameters for currently processed item
        /// </summary>
        protected virtual void ResetCurrentItem()
        { }

        /// <summary>
        /// Resolves the page size from Size, then lets the shop manager process the tag. Examples:
        /// "12" gives 12; "shop:..." is parsed and used if it yields an int or text that parses;
        /// "abc", "0" and "-3" leave PageSize as it was. The resolved size is set before
        /// SM.GetTagParams(this) and ProcessCollectionTag run, and it is then replaced by the page
        /// size that the returned item reports.
        /// </summary>
        protected virtual void DoProcessCollectionTag()
        {
            InshopCollectionItem ici;
            // -1 marks "no size found". Only a positive value is applied.
            int pageSizeAsInt = -1;
            string sizeText = Size;

            // A page index of zero is treated as the first page.
            if (_PageIdx == 0)
                _PageIdx = 1;

            if (!string.IsNullOrEmpty(sizeText))
            {
                // A failed TryParse sets the out value to 0, so text such as "abc" ends below the
                // positive threshold and is ignored unless it contains "shop:".
                if (!Int32.TryParse(sizeText, out pageSizeAsInt))
                {
                    // Only text containing "shop:", compared case-insensitively, goes through the
                    // parser. Other non-numeric text is ignored.
                    if (sizeText.ToLower().Contains("shop:"))
                    {
                        ShopManager.Parser parser = new ShopManager.Parser(this.SM);
                        object o = parser.Parse(sizeText);
                        if (o != null)
                        {
                            if (o is Int32)
                                pageSizeAsInt = (int)o;
                            else
                            {
                                sizeText = o.ToString();
                                // The parse result is not checked. A failure leaves 0, which the
                                // positive test below ignores.
                                Int32.TryParse(sizeText, out pageSizeAsInt);
                            }
                        }
                    }
                }
            }

            if (pageSizeAsInt > 0)
                this.PageSize = pageSizeAsInt;

            InShopModuleParametersTable inShopModuleParameters = SM.GetTagParams(this);

            // Returns the identity of this tag instance and, through ici, the collection, its page
            // count and its page size. A null ici leaves DataSource unchanged.
            identity = SM.ProcessCollectionTag(this.GetType().Name, CollectionItem,
                this.GetCollectionIdentity(), inShopModuleParameters, out ici);

            if (ici != null)
            {
                DataSource = ici.Collection;
                PageCount = ici.PageCount;
                PageSize = ici.PageSize;

                // For collections of SelectedProduct with attribute caching on, object caching is
                // selected. RenderControlsInternal later saves such a collection to the cache when
                // it can be cached and is not random.
                if (ici.Collection is BasicCollection)
                {
                    BasicCollection bc = ici.Collection as BasicCollection;
                    if (bc.SubItemType == typeof(Quaretix.InShop.BusinessLayer.SelectedProduct) && bc.AttributesCachingEnabled)
                    {
                        bc.CachingType = BasicCollection.EnumCollectionCachingType.ObjectCaching;
                    }
                }
            }

        }


        #region --- ShowFormBeforeHeader ---

        /// <summary>
        /// The setter also records that the value came from the tag, which stops
        /// CreateChildControlsInternal from replacing it with the pricelist detection.
        /// </summary>
        [System.ComponentModel.Bindable(true)]
        public bool ShowFormBeforeHeader
        {
            get
            {
                return this._ShowFormBeforeHeader;
            }
            set
            {
                this._ShowFormBeforeHeader = value;
                _ShowFormBeforeHeaderIsSet = true;
            }
        }
        /// <summary>
        /// zobrazuje uvodni formular pred headerem. Nastavuje se automaticky - v pripade zobrazeni pricelisty na true - v opacnem pripade na false
        /// </summary>
        protected bool _ShowFormBeforeHeader = true;
        /// <summary>
        /// jestli se property nastavovala z tagu. Bylo-li, je v _ShowFormBeforeHeaderIsSet true
        /// </summary>
        protected bool _ShowFormBeforeHeaderIsSet = false;

        #endregion

        /// <summary>
        /// Walks from the given control, itself included, up through its parents to the first one
        /// implementing ICalledTemplate. It returns null when there is none.
        /// </summary>
        public Control FindParentCallTemplate(Control control)
        {
            return FindParentCallTemplateEx(control);
        }

        private static Control FindParentCallTemplateEx(Control control)
        {
            // Reaching a null parent ends the walk with null.
            if (control == null)
                return control;

            ICalledTemplate iCT = control as ICalledTemplate;
            if (iCT != null)
                return control;

            return FindParentCallTemplateEx(control.Parent);
        }

        /// <summary>
        /// Forces collection processing no later than PreRender, so controls that read this tag's
        /// output during PreRender or Render find it built.
        /// </summary>
        protected override void OnPreRender(EventArgs e)
        {
            this.EnsureChildControls();
            base.OnPreRender(e);
        }

        /// <summary>
        /// All work is delegated to CreateChildControlsInternal, which the framework reaches
        /// through EnsureChildControls.
        /// </summary>
        protected override void CreateChildControls()
        {
            CreateChildControlsInternal();
        }

        #region CreateChildControlsInternal
        /// <summary>
        /// Runs the whole tag. It pushes this tag onto the collection-tag chain, switches to the
        /// template chain captured at init, processes the collection, and then renders it or shows
        /// the error. The finally block restores the chain, the template chain and the
        /// call-template parameters whether or not processing throws.
        /// </summary>
        private void CreateChildControlsInternal()
        {
            string tagName = this.GetType().Name;
            // Paired with TimeLogStop in the finally block, and _sw runs until RenderControls
            // stops it.
            SM.TimeLogStart(tagName);
            _sw = Stopwatch.StartNew();

            ICalledTemplate iCalledTemplate = null;
            // ukladam do cache context parametru z parent <CallTemplate
            // *** Context parameters to cache
            iCalledTemplate = FindParentCallTemplate(this) as ICalledTemplate;
            // getTemplateParameter reads these parameters back under the same page-cache key when
            // the cache key is built.
            if (iCalledTemplate != null)
            {
                SM.SaveDataToPageCache("CallTemplateParameters", iCalledTemplate.CurrentParameters);
            }

            // The chain lets getIsRecursion detect a tag of the same type further out. It is
            // popped in the finally block.
            SM.CollTagChain.Push(this);
            // Falls back to the current chain when OnInit did not capture one.
            if (_parentTemplates == null)
            {
                _parentTemplates = SM.TemplateChain.ToArray();
            }

            // The original chain is kept so the finally block can switch back to it.
            string[] originalChain = SM.SwitchTemplateChain(_parentTemplates);
            try
            {
                // Error count before processing, so only errors raised while this tag is processed
                // are shown.
                int errorCount = SM.ErrorList.Count;

                DoProcessCollectionTag();

                // Without an explicit value from the tag, the form is shown before the header only
                // when the actual product list display type is "pricelist", in any letter case.
                if (!_ShowFormBeforeHeaderIsSet)
                    _ShowFormBeforeHeader = SM.ActualProductListDisplayType.ToLower() == "pricelist";

                // Removes anything created earlier, so the output holds only this pass's literals.
                Controls.Clear();

                if (DataSource != null)
                {
                    RenderControls();
                }
                else
                {
                    // With no collection, the last error is shown only if processing added one.
                    if (SM.ErrorList.Count > errorCount)
                    {
                        Error lastErr = SM.GetLastError();
                        if (lastErr != null)
                        {
                            string errorDescr = string.Empty;
                            // The user message is HTML-encoded. The exception message is added
                            // after a "<br />" only when its encoded text differs; a user message
                            // "Not found" and an exception "Not found" give a single "Not found".
                            if (!string.IsNullOrEmpty(lastErr.UserMessage))
                                errorDescr += System.Web.HttpUtility.HtmlEncode(lastErr.UserMessage);
                            if (lastErr.LastException != null && System.Web.HttpUtility.HtmlEncode(lastErr.LastException.Message) != errorDescr)
                            {
                                if (!string.IsNullOrEmpty(errorDescr))
                                    errorDescr += "<br />";

                                errorDescr += System.Web.HttpUtility.HtmlEncode(lastErr.LastException.Message);
                            }
                            LiteralControl l = new LiteralControl(errorDescr);
                            Controls.Add(l);
                        }

                    }
                }
                // The collection is removed from the manager's table once rendering is over, and
                // this also happens when DataSource is null.
                SM.RemoveCollectionFromTable(identity);
            }
            finally
            {
                // Restores the manager's shared state in reverse order of setup, so nested tags
                // leave their parent's context as they found it.
                SM.CollTagChain.Pop();
                SM.SwitchTemplateChain(originalChain);

                // obnoveni puvodnich parametru v context v pripade zvorovani <ShowIf uvnitr <Calltemplate
                // a v pripade taky <calltemplate uvnitr <calltemplate
                if (iCalledTemplate != null)
                    SM.SaveDataToPageCache("CallTemplateParameters", iCalledTemplate.ParentParameters);

                SM.TimeLogStop(tagName);
            }
        }
        #endregion

        #region -- RenderControls  ---
        /// <summary>
        /// Tries the tag cache first for the enabled and auto modes and renders the collection if
        /// the cache gives nothing. With time debugging on, it records timings. The manager's
        /// current template and rendering tag are switched to this tag for the duration and
        /// restored in the finally block.
        /// </summary>
        private void RenderControls()
        {
            EnumTagCachingMode currentCachingMode = getTagCachingMode();

            // The manager may have moved to another template since OnInit. In that case the
            // captured template is made current, so template-dependent tags inside resolve against
            // the one this tag belongs to.
            bool templateChanged = (SM.CurrentTemplate != _currentTemplate);
            string oldCurrentTemplate = SM.CurrentTemplate;
            if (templateChanged)
            {
                SM.CurrentTemplate = _currentTemplate;
            }

            // The previously rendering tag is kept so a nested collection tag can hand control
            // back to its parent.
            InShopBaseCollectionTagProvider saveRenderingTag = SM.RenderingCollectionTag as InShopBaseCollectionTagProvider;
            SM.RenderingCollectionTag = this;
            try
            {
                bool isLoadedFromCache = false;
                bool isRandomInTag = false;
                TimeSpan loadingFromCacheDuration = TimeSpan.Zero;
                Stopwatch sw = null;
                // Auto mode adds the variables key to the lookup. The level used in the key comes
                // from getCachingForLevel.
                if (currentCachingMode == EnumTagCachingMode.enabled || currentCachingMode == EnumTagCachingMode.auto)
                {
                    EnumCachingByLevel currCachingLevel = getCachingForLevel(currentCachingMode);
                    bool isAutoMode = currentCachingMode == EnumTagCachingMode.auto;
                    sw = Stopwatch.StartNew();
                    isLoadedFromCache = this.LoadFromCache(currCachingLevel, isAutoMode);
                    sw.Stop();
                    loadingFromCacheDuration = sw.Elapsed;
                }
                else
                    _noCacheReason = "caching disabled";

                TimeSpan beforeOpeningTime = TimeSpan.Zero;
                BasicCollection bc = null;
                // The collection's opening time is read before rendering, so the part of the
                // render time spent opening the collection can be separated out.
                if (DataSource is BasicCollection)
                {
                    bc = DataSource as BasicCollection;
                    beforeOpeningTime = bc.OpeningTime;
                }

                TimeSpan openingDuration = TimeSpan.Zero;
                TimeSpan afterOpeningTime = TimeSpan.Zero;
                TimeSpan totalOpeningDuration = TimeSpan.Zero;
                bool collectionLoadedFromCache = false;
                string usedQuery = string.Empty;
                if (!isLoadedFromCache)
                {
                    sw = Stopwatch.StartNew();
                    this.RenderControlsInternal(currentCachingMode);
                    sw.Stop();
                    openingDuration = sw.Elapsed;

                    if (bc != null)
                    {
                        afterOpeningTime = bc.OpeningTime;
                        collectionLoadedFromCache = bc.LoadedFromCache;
                        usedQuery = bc.UsedQuery;
                        isRandomInTag = bc.IsRandom;
                        // For example, an opening time of 120 ms before and 200 ms after gives 80
                        // ms of opening. The counter receives the render time minus these 80 ms.
                        // After a cache hit both stay zero.
                        totalOpeningDuration = afterOpeningTime - beforeOpeningTime;
                    }
                }

                // The log label is "template#ID", or just the ID when no template was captured.
                string logText = _currentTemplate;
                if (!string.IsNullOrEmpty(logText)) logText += "#";
                logText += ID;
                // Stops the stopwatch started in CreateChildControlsInternal, so the elapsed time
                // covers processing and rendering of this tag.
                _sw.Stop();
                if (SM.IsTimeDebug)
                {
                    bool isRecursion = getIsRecursion();
                    CollectionTagCounterArgs cca = new CollectionTagCounterArgs(
                        logText, isRecursion, isLoadedFromCache, collectionLoadedFromCache, isRandomInTag, _sw.Elapsed, openingDuration - totalOpeningDuration, afterOpeningTime, loadingFromCacheDuration, usedQuery);
                    cca.NoCacheReason = _noCacheReason;
                    // Adds the query as an HTML comment only when getShowQuery allows it.
                    AppendQuery(usedQuery);
                    SM.IncCollectionCounter(this.GetType(), cca);
                    
                    // When the template was switched, the elapsed time is also charged to the
                    // captured template and to each parent from index 1 that is neither that
                    // template nor the one that was current before. For example, with parents A,
                    // B, C, captured A and previous C, A and B are charged.
                    if (templateChanged)
                    {
                        TemplateTagCounterArgs ttca = new TemplateTagCounterArgs(false, _sw.Elapsed, false);
                        SM.IncTimeOfTemplateCounter(_currentTemplate, ttca);
                        if (_parentTemplates != null)
                        {
                            for (int t = 1; t < _parentTemplates.Length; t++)
                            {
                                string pTemplate = _parentTemplates[t];
                                if (pTemplate != _currentTemplate && pTemplate != oldCurrentTemplate)
                                    SM.IncTimeOfTemplateCounter(pTemplate, ttca);
                            }
                        }
                    }
                }
            }
            finally
            {
                // Restored even when rendering throws, so the parent tag continues in its own
                // template.
                SM.CurrentTemplate = oldCurrentTemplate;
                SM.RenderingCollectionTag = saveRenderingTag;
            }
        }

        /// <summary>
        /// returns true if in chain the same tag type is detected, Note that SM.CollTagChain must be loaded
        /// </summary>
        /// <returns></returns>
        private bool getIsRecursion()
        {
            // Skips element 0 of the chain array and reports whether any other tag in the chain
            // has exactly this runtime type. Derived and base types do not count as equal.
            Control[] arrControls = _SM.CollTagChain.ToArray();
            for (int i = 1; i < arrControls.Length; i++)
            {
                Control ctl = arrControls[i];
                if (ctl.GetType() == this.GetType())
                    return true;
            }
            return false;
        }

        #region ShowQuery


        /// <summary>
        /// zobreazuje se pro ProductList v pripade, ze url obsahuje ShowQuery=true
        /// </summary>
        /// <returns></returns>
        protected virtual bool getShowQuery()
        {
            // True only when the query string has ShowQuery set to "1" or "true" in any case and
            // the runtime type is named exactly "ProductList". Overrides can change this.
            bool result = false;
            if (HttpContext.Current != null && HttpContext.Current.Request != null)
            {
                string showQueryText = HttpContext.Current.Request.QueryString["ShowQuery"];
                if (!string.IsNullOrEmpty(showQueryText))
                {
                    bool show = false;
                    if (showQueryText == "1" || showQueryText.ToLower() == "true")
                        show = true;

                    if (show)
                    {
                        if (this.GetType().Name == "ProductList")
                        {
                            result = true;
                        }
                        else
                            result = false;
                    }
                }
            }
            return result;
        }


        /// <summary>
        /// appends query into output string if ShowQuery URL param is specified and true
        /// </summary>
        /// <param name="sql"></param>
        private void AppendQuery(string sql)
        {
            // A comment is emitted only when getShowQuery allows it.
            bool showQuery = getShowQuery();
            if (showQuery)
            {
                AppendRemark("Query:", sql);
            }
        }

        private void AppendRemark(string label, string remark)
        {
            // The label and text are wrapped in an HTML comment and added to the controls after
            // the rendered literals.
            LiteralContainer container = new LiteralContainer();
            container.Text = "<!-- " + label + " " + remark + "\r\n -->";
            IncludeContainer(container);
        }

        private void IncludeContainer(LiteralContainer container)
        {
            // A null container is skipped.
            if (container != null)
                Controls.Add(container);
        }
        #endregion
        #region RenderControlsInternal
        /// <summary>
        /// Renders the templates into one HTML string through a writer that is separate from the
        /// page. Instantiated containers are added to Controls only so they render with the right
        /// parent, and they are cleared at the end in favour of one or two literals. The string is
        /// saved to the tag cache when the mode and the checks allow it.
        /// </summary>
        private void RenderControlsInternal(EnumTagCachingMode cachingMode)
        {
            ITagCachingContext savedTagCachingContext = SM.TagCachingContext;
            CollectionTagCachingContext createdContext = null;
            List<int> idList = null;
            // Disabled mode uses no context. Without an outer context, one is created. Inside an
            // outer context, auto mode is turned off for this call so the outer tag's context
            // keeps collecting, while enabled mode creates its own context that replaces the outer
            // one until the finally block.
            if (cachingMode != EnumTagCachingMode.disabled)
            {
                bool createContext = false;
                if (SM.TagCachingContext == null)
                {
                    createContext = true;
                }
                else
                {
                    if (cachingMode == EnumTagCachingMode.auto)
                        cachingMode = EnumTagCachingMode.disabled;
                    else
                    {
                        createContext = true;
                    }
                }

                if (createContext)
                {
                    createdContext = createTagCachingContext();
                    // IDs of rendered items are collected only when this call owns a context, and
                    // that list becomes the IDList stored with the cache entry.
                    idList = new List<int>();
                    SM.TagCachingContext = createdContext;
                }
            }

            try
            {
                int cnt = 0;
                StringBuilder sb = new StringBuilder();
                string contentString = string.Empty;
                StringWriter s = new StringWriter(sb);
                HtmlTextWriter o = new HtmlTextWriter(s);
                LiteralControl beforeHeader = null;
                try
                {
                    // An SQL error while counting is written into the output as an HTML comment.
                    // The count stays 0, so the empty template is used.
                    cnt = DataSource.Count;
                }
                catch (ESQLError ex)
                {
                    sb.AppendLine(string.Format("<!--{0}-->", ex.Message));
                }
                bool empty = false;
                if (cnt > 0)
                {
                    // v pripade patche se muze vytvorit prazdna kolekce, ale i tak bude count > 0
                    // proto testuju zde...
                    if (TagHeader != null)
                    {
                        if (DataSource is BasicCollection)
                        {
                            BasicCollection bc = DataSource as BasicCollection;
                            // With a patch, reading the current item reveals whether the patch
                            // brought the count to zero. An invalid-item error is rethrown unless
                            // that is the case.
                            if (bc.HasPatch)
                            {
                                try
                                {
                                    datasource.CurrentItem();
                                    if (bc.IsCountChangedByPatch && bc.Count == 0)
                                        empty = true;
                                }
                                catch (EInvalidItemInCollection) // pokud by byl collction prazdna, pri vytvoreni objektube podil EInvalidItemInCollection protoze reseny CurrentItem
                                {
                                    if (bc.IsCountChangedByPatch && bc.Count == 0)
                                        empty = true;
                                    else
                                        throw;
                                }
                            }
                        }
                        // With an emptied collection the header is skipped, and later the body and
                        // footer are skipped too.
                        if (!empty)
                        {
                            Container container = new Container();
                            TagHeader.InstantiateIn(container);
                            this.Controls.Add(container);
                            container.RenderControl(o);
                        }

                    }
                    // When the form is not shown before the header, the header written so far is
                    // split off into its own literal, and a fresh writer collects the body and
                    // footer.
                    if (!_ShowFormBeforeHeader)
                    {
                        if (cachingMode != EnumTagCachingMode.disabled)
                        {
                            // In a caching mode the header text is kept in contentString, and it
                            // is stored ahead of the body when the result is saved.
                            contentString = sb.ToString();
                            if (createdContext != null && createdContext.PostProcessingRequired)
                            {
                                // Post-processing runs under the outer caching context with the
                                // post-processing flag on. This call's own context is put back
                                // afterwards.
                                SM.TagCachingContext = savedTagCachingContext;
                                SM.IsPostProcessing = true;
                                try
                                {
                                    contentString = SM.RenderFromString(contentString);
                                }
                                finally
                                {
                                    SM.TagCachingContext = createdContext;
                                    SM.IsPostProcessing = false;
                                }
                            }
                            beforeHeader = new LiteralControl(contentString);
                        }
                        else
                            beforeHeader = new LiteralControl(sb.ToString());

                        // Closes the header writer and starts a new buffer, so bodyString later
                        // contains only body, footer or empty output.
                        o.Close();
                        sb = new StringBuilder();
                        s = new StringWriter(sb);
                        o = new HtmlTextWriter(s);
                    }
                    if (!empty && (TagBody != null || TagFooter != null))
                    {
                        // pro zachovani currentProduct - nebot v tagHeader nebo TagFooter se
                        // naplni hodnoty z nejakeho produktu, ktery uz mohl byt naplnen puvodni vstupni kolekci
                        parentProduct = SM.CurrentProductItem;

                        // The index is corrected to the first page before it is used to compute
                        // absolute item indexes.
                        if (PageIdx <= 0)
                            PageIdx = 1;

                        // Renders at most PageSize items of the current page. A PageSize of zero
                        // renders no body at all.
                        for (int i = 1; i <= PageSize; i++)
                        {
                            try
                            {
                                SetCurrentItem(DataSource);
                            }
                            catch (EInvalidItemInCollection)
                            {
                                // At the end of the collection, a count changed by a patch ends
                                // the loop early. A failure when not at the end is rethrown.
                                if (DataSource.Eof())
                                {
                                    if (DataSource is BasicCollection)
                                    {
                                        BasicCollection bc = DataSource as BasicCollection;
                                        if (bc.IsCountChangedByPatch)
                                        {
                                            // zvyseno (snizeno) o monitorovani zmen
                                            break;
                                        }
                                    }
                                }
                                else
                                    throw; // zatim nevim proc by se mohla objevit
                            }

                            if (TagBody != null)
                            {
                                Container container = new Container();
                                TagBody.InstantiateIn(container);
                                // Absolute index of the item in the whole collection. For example,
                                // page 3 with size 10 gives 20 for the first row.
                                int realIdx = i - 1 + (PageIdx - 1) * PageSize;
                                if (idList != null && DataSource is BasicCollection && DataSource.Count > 0 && realIdx < DataSource.Count)
                                {
                                    try
                                    {
                                        // Item IDs are collected only for BasicCollection items
                                        // that are business objects. Any failure while reading one
                                        // is ignored.
                                        int id = ((DataSource as BasicCollection)[realIdx] as BaseBusinessObject).PrimaryKey;
                                        idList.Add(id);
                                    }
                                    catch (Exception) // co kdyz to nebude basicCollection a basebuinessObject?
                                    {
                                    }
                                }

                                this.Controls.Add(container);
                                container.RenderControl(o);
                            }

                            // When there is no next item, the current item parameters are cleared
                            // before the loop ends.
                            if (!DataSource.Next())
                            {
                                ResetCurrentItem();
                                break;
                            }
                        }
                        // Puts back the product that was current before the items of this
                        // collection replaced it.
                        SM.CurrentProductItem = parentProduct;
                    }

                    if (datasource is BasicCollection)
                    {
                        BasicCollection bc = datasource as BasicCollection;
                        // The collection object itself is cached only when attribute caching is
                        // on, it can be cached, object caching is selected and it is not random.
                        if (bc.AttributesCachingEnabled && bc.CanBeCached() && bc.CachingType == BasicCollection.EnumCollectionCachingType.ObjectCaching && !bc.IsRandom)
                        {
                            bc.SaveCollectionToCache(BasicCollection.EnumCollectionCachingType.ObjectCaching);
                        }
                    }

                    if (!empty && TagFooter != null)
                    {
                        Container container = new Container();
                        TagFooter.InstantiateIn(container);
                        this.Controls.Add(container);
                        container.RenderControl(o);
                    }

                }
                else
                    empty = true; // na jistotu, plus nastavim TagEmpty

                if (empty)
                {
                    if (Empty != null)
                    {
                        try
                        {
                            // The collection is locked while the empty template renders and is
                            // unlocked in the finally block, even if rendering throws.
                            _SM.LockOrUnLockCollection(identity, true);
                            Container container = new Container();
                            Empty.InstantiateIn(container);
                            Controls.Add(container);
                            container.RenderControl(o);
                        }
                        finally
                        {
                            _SM.LockOrUnLockCollection(identity, false);
                        }

                    }
                }

                string bodyString = sb.ToString();

                string postProcessedString = bodyString;
                // Only a context created by this call can require post-processing. Its body is
                // re-rendered through SM.RenderFromString under the outer context.
                if (createdContext != null && createdContext.PostProcessingRequired)
                {
                    SM.IsPostProcessing = true;
                    ITagCachingContext oldContext = SM.TagCachingContext;
                    try
                    {
                        SM.TagCachingContext = savedTagCachingContext;
                        postProcessedString = SM.RenderFromString(postProcessedString);
                    }
                    finally
                    {
                        SM.IsPostProcessing = false;
                        SM.TagCachingContext = oldContext;
                    }
                }

                LiteralControl afterHeader = new LiteralControl(postProcessedString);
                // Drops the instantiated containers and keeps only the rendered text, so the
                // control tree holds literals.
                Controls.Clear();
                if (beforeHeader != null)
                    Controls.Add(beforeHeader);
                // With items, the body goes into GetTopControl; otherwise it goes straight into
                // Controls.
                if (cnt > 0)
                    GetTopControl().Add(afterHeader);
                else
                    Controls.Add(afterHeader);

                // ukladani retezce do cache
                bool createCachingData = false;

                // Enabled always tries to save. Auto saves only if the current caching context
                // reports that caching is possible. Disabled, including auto turned off inside an
                // outer context, never saves.
                switch (cachingMode)
                {
                    case EnumTagCachingMode.enabled:
                        createCachingData = true;
                        break;
                    case EnumTagCachingMode.auto:
                        createCachingData = detectIsCachingPossible();
                        if (!createCachingData)
                        {
                            if (!string.IsNullOrEmpty(_noCacheReason))
                                _noCacheReason += ", ";
                            _noCacheReason += "disabled by template tags";
                        }

                        break;
                }

                if (createCachingData)
                {
                    // Nothing is saved right after a cache clear, when there is no
                    // FriendlyURLManager accessor, or when it is enabled but not initialised. Each
                    // reason is added to the no-cache reason.
                    if (!SM.BusinessCore.IsCacheClearedRecently)
                    {
                        if (FriendlyURLManagerAccessor.Current == null ||
                            (!FriendlyURLManagerAccessor.Current.IsInitialized && FriendlyURLManagerAccessor.Current.Enabled))
                        {
                            createCachingData = false;
                            if (!string.IsNullOrEmpty(_noCacheReason))
                                _noCacheReason += ", ";
                            _noCacheReason += "FriendlyUrlManager missing";
                        }
                    }
                    else
                    {
                        _noCacheReason = "Recent ClearCache invoked";
                        createCachingData = false;
                    }
                    
                    // premazanej cache kvuli chybe se taky neukladne
                    if (createCachingData && SM.BusinessCore.WasError)
                    {
                        if (!string.IsNullOrEmpty(_noCacheReason))
                            _noCacheReason += ", ";
                        _noCacheReason += "error processing";
                        createCachingData = false;
                    }
                }

                if (createCachingData)
                {
                    // Derived tags can veto the save based on the collected item IDs.
                    createCachingData = !isSaveToCacheDisabled(idList);
                }

                if (createCachingData)
                {
                    createdContext.IDList = idList;
                    if (createdContext.UsedTemplates != null)
                    {
                        // An empty list of used templates gets the current template, so
                        // getIsTemplatesModified has at least one file to check.
                        if (createdContext.UsedTemplates.Count == 0)
                            createdContext.UsedTemplates.Add(getCurrentTemplate());
                    }
                    // The stored content is the split-off header, when present, followed by the
                    // body string.
                    SaveToCache(contentString + bodyString, cachingMode, createdContext);
                }

            }
            finally
            {
                // The outer context is restored only if the manager still holds the context this
                // call installed.
                if (SM.TagCachingContext != null && SM.TagCachingContext == createdContext)
                {
                    SM.TagCachingContext=savedTagCachingContext;
                }
            }
        }
        /// <summary>
        /// rozhoduje, zda se vysledek zpracovani tagu bude ukladat do cache
        /// </summary>
        /// <param name="idList"></param>
        /// <returns></returns>
        protected virtual bool isSaveToCacheDisabled(List<int> idList)
        {
            // The base never vetoes saving.
            return false;
        }

        /// <summary>
        /// returns tag caching mode
        /// </summary>        
        protected virtual EnumTagCachingMode getTagCachingMode()
        {
            // The base disables caching, so a tag caches only if a derived type returns enabled or
            // auto.
            return EnumTagCachingMode.disabled;
        }

        /// <summary>
        /// returns true if sucessfullt loaded from cache.
        /// </summary>
        /// <param name="isAutoMode">adds the key of the used variables to the cache key</param>
        /// <returns></returns>
        protected bool LoadFromCache(EnumCachingByLevel forCurrentLevel, bool isAutoMode)
        {
            if (DataSource == null)
                return false;

            // A null or empty hash, for example for a collection that is not a BasicCollection,
            // means no cache lookup.
            string hashCode = getCacheHashCode(DataSource, forCurrentLevel, isAutoMode);
            if (string.IsNullOrEmpty(hashCode))
                return false;


            _cacheKeyForLoad = hashCode;
            string cacheObjectType = getCacheObjectType();
            int idAccount = SM.BusinessCore.UserSession.IDAccount;
            int idLanguage = SM.ActualLanguageID;

            object obj = SM.CacheManager.Get(cacheObjectType, hashCode, idAccount, idLanguage, 0, 0, 0);

            if (obj != null && obj is CachedCollectionTag)
            {
                CachedCollectionTag cachedData = obj as CachedCollectionTag;
                bool updateCache;
                // updateCache is only set by overrides, since the base getIsRefreshRequired leaves
                // it false.
                bool getResultFromCache = !getIsRefreshRequired(cachedData, out updateCache);

                if (getResultFromCache)
                {
                    LiteralContainer lc = new LiteralContainer();
                    if (cachedData.PostProcessingRequired)
                    {
                        SM.IsPostProcessing = true;
                        try
                        {
                            lc.Text = SM.RenderFromString(cachedData.Content);
                        }
                        finally
                        {
                            SM.IsPostProcessing = false;
                        }
                    }
                    else
                        lc.Text = cachedData.Content;

                    // Cached content replaces whatever the controls held.
                    Controls.Clear();
                    GetTopControl().Add(lc);

                    if (updateCache)
                    {
                        // Re-saving under the same key with a new creation time extends the
                        // entry's life.
                        cachedData.CreationTime = DateTime.Now;
                        int validTime = getCacheValidMinutes(forCurrentLevel == EnumCachingByLevel.ForCurrentLevel);
                        SaveToCache(hashCode, cachedData, validTime);

                    }

                    return true;
                }
            }
            else
            {
                _noCacheReason = "not found in cache, hashCode=" + hashCode;
            }
            return false;

        }
        /// <summary>
        /// Reports whether any used template file has a time at or after the cached creation time.
        /// A template written after the entry was created returns true, and its path and time go
        /// into changedTemplates. A null list or a missing page gives false.
        /// </summary>
        private bool getIsTemplatesModified(DateTime cachedTime, List<string> usedTemplates, out List<string> changedTemplates)
        {
            changedTemplates = new List<string>();
            if (usedTemplates == null)
                return false;

            if (this.Page == null)
                return false;


            foreach (string t in usedTemplates)
            {
                if (!string.IsNullOrEmpty(t))
                {
                    bool isAvailable;
                    DateTime prevTime;
                    string existingPath = SM.GetPhysTemplatePath(t, out isAvailable, out prevTime);
                    // Templates that are not available are skipped rather than treated as changed.
                    if (isAvailable)
                    {
                        DateTime currTime = prevTime;
                        if (currTime >= cachedTime)
                        {
                            changedTemplates.Add(existingPath + ", " + currTime.ToString());
                            return true;
                        }
                    }
                }
            }
            return false;
        }
        /// <summary>
        /// A refresh is needed when caching of this tag type is disabled, when a used template
        /// changed, when the collection's cache expiration time is later than the entry's creation,
        /// or when a patch was invalidated after it.
        /// </summary>
        protected virtual bool getIsRefreshRequired(CachedCollectionTag cachedData, out bool updateCache)
        {
            updateCache = false;

            if (SM.IsCachePartDisabled(this.GetType().Name))
                return true;

            bool refreshRequired = false;
            List<string> changedTemplates;
            refreshRequired = getIsTemplatesModified(cachedData.CreationTime, cachedData.UsedTemplates, out changedTemplates);
            if (refreshRequired)
            {
                _noCacheReason = "templates modified (since " + cachedData.CreationTime.ToString() + ")";
                if (changedTemplates != null && changedTemplates.Count > 0)
                    _noCacheReason += ":" + string.Join(", ", changedTemplates.ToArray());
            }

            if (!refreshRequired)
            {
                if (DataSource is BasicCollection)
                {
                    BasicCollection bc = DataSource as BasicCollection;
                    // DateTime.MinValue means no expiration time has been set, so it never forces
                    // a refresh.
                    if (bc.CacheExpirationTime > DateTime.MinValue && bc.CacheExpirationTime > cachedData.CreationTime)
                        refreshRequired = true;
                    if (bc.HasPatch)
                    {
                        // v pripade ze dojde k nejake zmene stav patches, je mozne vyvolat cache akce,
                        // ktere nemusi zajistit correct flow. data budou stejne nactena, ale pri nacteni ze cache se
                        // nactou jiz patchnute data.. 
                        if (bc.MaxPatchInvalidationTime > cachedData.CreationTime)
                            refreshRequired = true;
                    }
                }
            }
            return refreshRequired;
        }

        /// <summary>
        /// vraci hash kod pro ulozeni do cache. Pouzito v razeni podle ceny
        /// </summary>
        /// <param name="data"></param>
        /// <param name="forCurrentLevel"></param>        
        /// <param name="withVariablesKey">pokud je true, zjisti zda se nejedna o running tag a navrati i jeho typ a sablonu volani
        /// pokud se nejdna o running template, pokusi se zjistit hodnotu promennych z parenta</param>
        /// <remarks>v pripade ned nedostatku informaci (napriklad vstupni collektion je prazdna) vrati string.empty</remarks>
        /// <returns></returns>
        /// Nekdy umoznuje vrati null, ale i string.empty
        protected virtual string getCacheHashCode(IInShopCollection data, EnumCachingByLevel forCurrentLevel, bool withVariablesKey)
        {
            string hash = getMainCacheHashCode(data, forCurrentLevel);
            if (string.IsNullOrEmpty(hash))
                return hash;

            string result = hash;
            if (withVariablesKey)
            {
                string variablesKey = getStartupVariablesKey(hash);
                if (!string.IsNullOrEmpty(variablesKey))
                    result = result + "?" + variablesKey;
            }
            return result;
        }

        /// <summary>
        /// zda je nutne dat do cacheid cely query string, jinak se to zmeni jen pri PageIndex a SqlClearSearch
        /// </summary>
        /// <returns></returns>
        protected virtual bool isFullQueryInCacheKeyRequired()
        {
            // When true, a hash of the query and form values goes into the main key, and form
            // fields are left out of the variables key.
            return false;
        }

        /// <summary>
        /// Builds the variables suffix for a lookup from the current values of the names that
        /// earlier saves recorded under the common key and language. The order is user variables,
        /// "par-" template parameters, "state-" values and "form-" fields, joined by "&amp;". An
        /// "&amp;" inside a pair becomes "&lt;amp&gt;", so "red&amp;blue" is stored as
        /// "red&lt;amp&gt;blue".
        /// </summary>
        private string getStartupVariablesKey(string mainHashCode)
        {
            int idLanguage = SM.ActualLanguageID;
            bool queryInKey = isFullQueryInCacheKeyRequired();
            
            string variablesKey = string.Empty;
            string commonHashCode = getCommonPartHashCode(mainHashCode);
            string[] variables = SM.CacheManager.Get("VariablesInKey", commonHashCode, 0, idLanguage, 0, 0, 0) as string[];
            if (variables != null)
            {
                foreach (string s in variables)
                {
                    string kvp = s + "=" + GetUserVariable(s);
                    if (!string.IsNullOrEmpty(variablesKey))
                        variablesKey += "&";
                    variablesKey += kvp.Replace("&", "<amp>");
                }
            }

            variables = SM.CacheManager.Get("TemplateParametersInKey", commonHashCode, 0, idLanguage, 0, 0, 0) as string[];
            if (variables != null)
            {
                foreach (string s in variables)
                {
                    string kvp = "par-" + s + "=" + getTemplateParameter(s);
                    if (!string.IsNullOrEmpty(variablesKey))
                        variablesKey += "&";
                    variablesKey += kvp.Replace("&", "<amp>");
                }
            }

            variables = SM.CacheManager.Get("StateVarsInKey", commonHashCode, 0, idLanguage, 0, 0, 0) as string[];
            if (variables != null)
            {
                foreach (string s in variables)
                {
                    string kvp = "state-" + s + "=" + getCurrentStateValue(s);
                    if (!string.IsNullOrEmpty(variablesKey))
                        variablesKey += "&";
                    variablesKey += kvp.Replace("&", "<amp>");
                }
            }

            // Form fields are covered by the query hash when the full query is in the key.
            if (!queryInKey)
            {
                variables = SM.CacheManager.Get("FormFieldsInKey", commonHashCode, 0, idLanguage, 0, 0, 0) as string[];
                if (variables != null)
                {
                    foreach (string s in variables)
                    {
                        string kvp = "form-" + s + "=" + getFormFieldValue(s);
                        if (!string.IsNullOrEmpty(variablesKey))
                            variablesKey += "&";
                        variablesKey += kvp.Replace("&", "<amp>");
                    }
                }
            }
            return variablesKey;

        }

        /// <summary>
        /// Cuts the main hash down to the part from "Template=" up to "$Rnd=", prefixed with the
        /// type name. Name lists are therefore shared across collection hash, page, currency, level
        /// and random version. Without "$Template=" after the start, only the type name is used.
        /// </summary>
        private string getCommonPartHashCode(string mainHashCode)
        {
            int idx = mainHashCode.IndexOf("$Template=");
            if (idx > 0)
            {
                string subStr = mainHashCode.Substring(idx + 1);
                int idxR = subStr.IndexOf("$Rnd=");
                if (idxR > 0)
                    subStr = subStr.Substring(0, idxR);

                return this.GetType().Name + ":" + subStr;

            }
            else
                return this.GetType().Name;
        }

        private string getTemplateParameter(string paramName)
        {
            AttributeCollection attributes = SM.LoadDataFromPageCache("CallTemplateParameters") as AttributeCollection;
            if (attributes != null && paramName != null)
            {
                // Parameters saved from the enclosing CallTemplate are looked up by lower-cased
                // name.
                return attributes[paramName.ToLower()];

            }
            else
                return string.Empty;
        }
        /// <summary>
        /// Reads a state value through the "getValue" tag. The caching context is cleared during
        /// the call and restored in the finally block, so the lookup runs with no context active.
        /// </summary>
        private string getCurrentStateValue(string varName)
        {
            ITagCachingContext tmpContext = SM.TagCachingContext;
            SM.TagCachingContext = null;
            try
            {
                InShopModuleParametersTable inShopModuleParameters = new InShopModuleParametersTable();
                inShopModuleParameters.Add("PropertyName", varName);

                object result = SM.ProcessTag("getValue", inShopModuleParameters);
                if (result != null)
                    return result.ToString();
                else
                    return string.Empty;
            }
            finally
            {
                SM.TagCachingContext = tmpContext;
            }

        }

        /// <summary>
        /// Like getCurrentStateValue, but reads a form value through the "GetFormValue" tag.
        /// </summary>
        private string getFormFieldValue(string varName)
        {
            ITagCachingContext tmpContext = SM.TagCachingContext;
            SM.TagCachingContext = null;
            try
            {
                InShopModuleParametersTable inShopModuleParameters = new InShopModuleParametersTable();
                inShopModuleParameters.Add("Property", varName);

                object result = SM.ProcessTag("GetFormValue", inShopModuleParameters);
                if (result != null)
                    return result.ToString();
                else
                    return string.Empty;
            }
            finally
            {
                SM.TagCachingContext = tmpContext;
            }
        }
        private string GetUserVariable(string name)
        {
            // User variables are stored in the page cache under the prefix and the upper-cased
            // name. A missing or null value gives an empty string.
            string nameToSave = PAGECACHE_CUSTPREFIX + "_" + name.ToUpper();

            if (SM.PageCache.ContainsKey(nameToSave))
            {
                object value = SM.PageCache[nameToSave];
                if (value != null)
                    return value.ToString();
                else
                    return string.Empty;
            }
            else
                return string.Empty;
        }

        private string getCurrentProtocol()
        {
            // Makes secure and plain requests produce different cache keys.
            if (System.Web.HttpContext.Current != null && System.Web.HttpContext.Current.Request.IsSecureConnection)
                return "https:";
            else
                return "http:";
        }
        /// <summary>
        /// vraci kod, pomoci ktereho je data od jineho page zjistitelne
        /// </summary>
        /// <param name="data">instance kolekce</param>
        /// <param name="forCurrentLevel">detekuje sablonu reprezentujici aktualni uroven a pouzivaji kod pouze pro ni.
        /// Je to pro pripady, kdy jsou vypsany produkty s razenim dle ceny v aktualni i 
        /// vsech nizsich urovnich v jedne sablone. Jedna se v podstate o TR1. HTTP requesty obsahuji
        /// pouze IdLevel a meli by obsahovat i IdLevel next (pokud je simple), dopreda se predpoklada</param>
        /// <returns></returns>
        protected virtual string getMainCacheHashCode(IInShopCollection data, EnumCachingByLevel forCurrentLevel)
        {
            if (data is BasicCollection)
            {
                BasicCollection bc = data as BasicCollection;
                int? rndVer = null;
                // Current-level and first-level keys pick among 10 random versions, and
                // categorization keys among 50.
                if (bc.IsRandom)
                    rndVer = getRndVersion(forCurrentLevel != EnumCachingByLevel.ForCategorization);

                string result = bc.getHash(false, true, rndVer);
                if (PageSize > 0)
                {
                    result = result + "$Page=" + PageIdx.ToString() + "-" + PageSize.ToString();
                }
                result += "$CurID=" + SM.ActualCurrencyID.ToString();

                int idLevel = 0;

                switch (forCurrentLevel)
                {
                    case EnumCachingByLevel.ForCurrentLevel:
                        idLevel = SM.ActualLevelID;
                        break;
                    case EnumCachingByLevel.ForFirstLevel:
                        idLevel = SM.ActualLevelID;
                        // First-level keys use the level's first level when it can be found and
                        // otherwise fall back to the actual level.
                        Level lv = SM.BusinessCore.GetLevel(SM.ActualLevelID, false);
                        if (lv != null && lv.FirstLevel != null)
                            idLevel = lv.FirstLevel.IDLevel;
                        break;
                    case EnumCachingByLevel.ForCategorization:
                        idLevel = SM.ActualCategorizationID;
                        break;
                }

                result += "$L" + idLevel.ToString();

                string curTemplate = getCurrentTemplate();
                if (!string.IsNullOrEmpty(curTemplate))
                    result += "$Template=" + curTemplate;

                result += "$$" + this.UniqueID;
                result += "$" + getCurrentProtocol() + getCurrentDomain();

                bool queryInKey = isFullQueryInCacheKeyRequired();
                if (queryInKey)
                {
                    string query = getFullQueryCode();
                    if (!string.IsNullOrEmpty(query))
                        result += "$?" + query;
                }


                if (bc.IsRandom)
                {
                    result += "$Rnd=" + rndVer.Value;
                }
                return result;
            }
            else
                return string.Empty;
        }

        /// <summary>
        /// -1 means no version has been picked yet. Once picked, the version is reused, so the load
        /// and save keys of one instance match.
        /// </summary>
        private int _rndVersion = -1;

        /// <summary>
        /// returns variaton of collection - use only generaring rndCode
        /// </summary>
        /// <param name="forCurrentLevel"></param>
        /// <returns></returns>
        private int getRndVersion(bool forCurrentLevel)
        {
            if (_rndVersion != -1)
                return _rndVersion;

            int maxVersions = 50;
            if (forCurrentLevel)
            {
                maxVersions = 10;
            }
            _rndVersion = new Random().Next(maxVersions);
            return _rndVersion;
        }
        /// <summary>
        /// vytvari code udajuci query. Pouzito v razeni dle ceny, kdy se pri navratu na stranku nerestartuje,
        /// ale pousdi to na cache. Musi se zakazat v pripade, pokud se produkty vypisuje podle zadaneho query
        /// napriklad pri detailu produktu v layoutech, ktere pouzivaji nastaveni ShopData properties
        /// ktere nastavuje query.
        /// </summary>
        /// <returns></returns>
        private string getFullQueryCode()
        {
            string query = string.Empty;
            if (this.Page != null && this.Page.Request != null)
            {
                query += this.Page.Request.QueryString.ToString().ToLower();
                if (query.Contains("pageindex=") || query.Contains("clearsearch="))
                {
                    Dictionary<string, string> dict = UrlPath.GetQueryParameters("?" + query);
                    dict.Remove("pageindex");
                    dict.Remove("profile");
                    dict.Remove("showtimes");
                    dict.Remove("showtemplates");
                    dict.Remove("clearsearch");
                    query = UrlPath.CreateQSFromDictionary(dict);
                    if (query.StartsWith("?"))
                        query = query.Substring(1);
                }

                if (this.Page.Request.Form != null)
                {
                    foreach (string key in this.Page.Request.Form)
                    {
                        // Paging and clearsearch form fields are left out, as in the query string.
                        if( key.ToLower() != "pageindex" && key.ToLower() != "clearsearch")
                            query += "&" + key + "=" + this.Page.Request.Form[key].ToString();
                    }
                }
            }
            if (!string.IsNullOrEmpty(query))
            {
                int hash = query.ToLower().GetHashCode();
                return hash.ToString();
            }
            else
                return string.Empty;
        }

        private string getCurrentDomain()
        {
            return SM.getCurrentDomain();
        }

        /// <summary>
        /// Prefers the template captured at init and falls back to the manager's current template.
        /// </summary>
        private string getCurrentTemplate()
        {
            string template = _currentTemplate;
            if (string.IsNullOrEmpty(template))
                template = SM.CurrentTemplate;
            return template;
        }
        /// <summary>
        /// Walks up the parents to the first IncludeTagProvider with a non-empty used template
        /// path, or to a CallTemplate tag whose TemplatePath property is read by reflection. It
        /// returns null when there is none.
        /// </summary>
        private string getParentTemplatePath()
        {
            for(Control ctrl = this.Parent ; ctrl != null ; ctrl=ctrl.Parent)
            {
                if (ctrl is IncludeTagProvider)
                {
                    if (!string.IsNullOrEmpty((ctrl as IncludeTagProvider).UsedTemplatePath))
                        return (ctrl as IncludeTagProvider).UsedTemplatePath;
                }
                if (ctrl is EvaluateTagProvider)
                {
                    string tagName = ctrl.GetType().Name;
                    if (tagName == "CallTemplate")
                    {
                        PropertyInfo p = ctrl.GetType().GetProperty("TemplatePath");
                        if (p != null)
                            return (string)p.GetValue(ctrl, null);
                    }
                }
            }
            return null;

        }
        /// <summary>
        /// Wraps the content with the context's timing, templates, IDs and post-processing flag
        /// before saving. A null DataSource saves nothing.
        /// </summary>
        private bool SaveToCache(string content, EnumTagCachingMode cachingMode, CollectionTagCachingContext cachingContext)
        {
            if (DataSource == null)
                return false;

            CachedCollectionTag saveData = new CachedCollectionTag(content, cachingContext);
            saveData.IDList = cachingContext.IDList;
            saveData.PostProcessingRequired = cachingContext.PostProcessingRequired;

            return SaveToCache(saveData, cachingMode, cachingContext);
        }
        /// <summary>
        /// Builds the same suffix format as getStartupVariablesKey, but takes values from the
        /// context's initial values seen during rendering. Form fields are read afresh. This lets
        /// the key saved after rendering match a later lookup that uses current values.
        /// </summary>
        private string getVariablesKey(string mainHashCode, string[] userVariables, string[] templateParameters, string[] stateVariables, string[] formFields, ITagCachingContext cachingContext)
        {
            string variablesKey = string.Empty;
            if (userVariables != null)
            {
                foreach (string varName in userVariables)
                {
                    string value = cachingContext.GetInitialVariableValue(varName, EnumVariableTypeForCachingContext.VariableObject);
                    string kvp = varName + "=" + value;
                    if (!string.IsNullOrEmpty(variablesKey))
                        variablesKey += "&";
                    variablesKey += kvp.Replace("&", "<amp>");
                }
            }

            if (templateParameters != null)
            {
                foreach (string varName in templateParameters)
                {
                    string value = cachingContext.GetInitialVariableValue(varName, EnumVariableTypeForCachingContext.TemplateParameter);
                    string kvp = "par-" + varName + "=" + value;
                    if (!string.IsNullOrEmpty(variablesKey))
                        variablesKey += "&";
                    variablesKey += kvp.Replace("&", "<amp>");
                }
            }

            if (stateVariables != null)
            {
                foreach (string varName in stateVariables)
                {
                    string value = cachingContext.GetInitialVariableValue(varName, EnumVariableTypeForCachingContext.State);
                    string kvp = "state-" + varName + "=" + value;
                    if (!string.IsNullOrEmpty(variablesKey))
                        variablesKey += "&";
                    variablesKey += kvp.Replace("&", "<amp>");
                }
            }

            if (formFields != null && !isFullQueryInCacheKeyRequired())
            {
                foreach (string varName in formFields)
                {
                    string value = getFormFieldValue(varName);
                    string kvp = "form-" + varName + "=" + value;
                    if (!string.IsNullOrEmpty(variablesKey))
                        variablesKey += "&";
                    variablesKey += kvp.Replace("&", "<amp>");
                }
            }

            return variablesKey;
        }

        /// <summary>
        /// Merges two name lists into a lower-cased, de-duplicated, sorted array. For example,
        /// ["b","a"] and ["A","c"] give ["a","b","c"] with isChange true. isChange is set only when
        /// the current list adds a new name.
        /// </summary>
        string[] mergeVariables(string[] prevVariables, string[] currentVariables, out bool isChange)
        {
            isChange = false;
            List<string> result = new List<string>();
            Dictionary<string, bool> existings = new Dictionary<string, bool>();
            if (prevVariables != null)
            {
                foreach (string s in prevVariables)
                {
                    if (!existings.ContainsKey(s.ToLower()))
                    {
                        result.Add(s.ToLower());
                        existings.Add(s.ToLower(), true);
                    }
                }
            }
            if (currentVariables != null)
            {
                foreach (string s in currentVariables)
                {
                    if (!existings.ContainsKey(s.ToLower()))
                    {
                        result.Add(s.ToLower());
                        existings.Add(s.ToLower(), true);
                        isChange = true;
                    }
                }
            }
            result.Sort();
            return result.ToArray();
        }
        /// <summary>
        /// In auto mode, merges the names the context reports as unset into the stored name lists.
        /// Changed lists are stored for 12 hours, and the variables key is built from the merged
        /// lists. The sorted order keeps the key stable between saves and lookups.
        /// </summary>
        private bool SaveToCache(CachedCollectionTag saveData, EnumTagCachingMode cachingMode, ITagCachingContext cachingContext)
        {
            EnumCachingByLevel forLevel = getCachingForLevel(cachingMode);
            string hashCode = getCacheHashCode(DataSource, forLevel, false);
            if (string.IsNullOrEmpty(hashCode))
                return false;

            string variablesKey = string.Empty;
            if (cachingMode == EnumTagCachingMode.auto)
            {
                int idLanguage = SM.ActualLanguageID;

                string commonHashCode = getCommonPartHashCode(hashCode);
                string[] formFields = SM.CacheManager.Get("FormFieldsInKey", commonHashCode, 0, idLanguage, 0, 0,0) as string[];
                string[] variables = SM.CacheManager.Get("VariablesInKey", commonHashCode, 0, idLanguage, 0, 0,0) as string[];
                string[] templateParameters = SM.CacheManager.Get("TemplateParametersInKey", commonHashCode, 0, idLanguage, 0, 0, 0) as string[];
                string[] stateVariables = SM.CacheManager.Get("StateVarsInKey", commonHashCode, 0, idLanguage, 0, 0, 0) as string[];

                bool update = false;
                string[] unsetVariables = cachingContext.GetUnsetVariables(EnumVariableTypeForCachingContext.VariableObject);
                variables = mergeVariables(variables, unsetVariables, out update);
                if (update)
                    SM.CacheManager.Add("VariablesInKey", commonHashCode, variables, 0, idLanguage, 0, 0, 0, 1, DateTime.Now.AddHours(12), CacheType.Self);

                unsetVariables = cachingContext.GetUnsetVariables(EnumVariableTypeForCachingContext.TemplateParameter);
                templateParameters = mergeVariables(templateParameters, unsetVariables, out update);
                if (update)
                    SM.CacheManager.Add("TemplateParametersInKey", commonHashCode, templateParameters, 0, idLanguage, 0, 0, 0, 1, DateTime.Now.AddHours(12), CacheType.Self);

                unsetVariables = cachingContext.GetUnsetVariables(EnumVariableTypeForCachingContext.State);
                stateVariables = mergeVariables(stateVariables, unsetVariables, out update);
                if (update)
                    SM.CacheManager.Add("StateVarsInKey", commonHashCode, stateVariables, 0, idLanguage, 0, 0, 0, 1, DateTime.Now.AddHours(12), CacheType.Self);

                unsetVariables = cachingContext.GetUnsetVariables(EnumVariableTypeForCachingContext.FormField);
                formFields = mergeVariables(formFields, unsetVariables, out update);
                if (update)
                    SM.CacheManager.Add("FormFieldsInKey", commonHashCode, formFields, 0, idLanguage, 0, 0, 0, 1, DateTime.Now.AddHours(12), CacheType.Self);

                variablesKey = getVariablesKey(hashCode, variables, templateParameters, stateVariables, formFields, cachingContext);
            }
            // The valid time depends on whether the key is per current level.
            int validTimeInMinutes = getCacheValidMinutes(forLevel == EnumCachingByLevel.ForCurrentLevel);

            if (!string.IsNullOrEmpty(variablesKey))
                hashCode = hashCode + "?" + variablesKey;

            // The saved key is appended to the reason, so time debugging shows where the entry
            // went.
            _noCacheReason = _noCacheReason + ", saved with hashCode=" + hashCode;
            return SaveToCache(hashCode, saveData, validTimeInMinutes);
        }

        /// <summary>
        /// Returns 20 minutes by default and 720 for anonymous users. A random collection not keyed
        /// per current level gets 180 either way.
        /// </summary>
        private int getCacheValidMinutes(bool forCurrentLevel)
        {
            BasicCollection bc = DataSource as BasicCollection;

            int validTimeInMinutes = 20;
            if (SM.IsAnonymousUser)
                validTimeInMinutes = 720;

            bool isRandom = false;
            if (bc != null)
            {
                isRandom = bc.IsRandom;
            }

            if (isRandom && !forCurrentLevel)
                validTimeInMinutes = 180;


            return validTimeInMinutes;
        }

        /// <summary>
        /// navrati jaky nastaveni caching je nastaveno na aktualni
        /// znamena to ze je tag je zacachovavan na urovni current, ale v cyklu while procesting se 
        /// hledaji data na urovni parent pro uvedeni v sekci zavisle na runningu
        /// </summary>
        /// <param name="cachingMode"></param>
        /// <returns></returns>
        protected virtual EnumCachingByLevel getCachingForLevel(EnumTagCachingMode cachingMode)
        {
            // pokud nenajdu, nebo je productList vnoreny, dam najit hodnotu cache pro aktualni level,
            // ktery muze byt v pripade vnorenot tagu ProductList jiny nez ActualLevel
            if (cachingMode == EnumTagCachingMode.auto)
                return EnumCachingByLevel.ForCurrentLevel;
            else
                return EnumCachingByLevel.ForCategorization;


        }

        /// <summary>
        /// Stores the entry for this tag type, account and language. Priority 1 is used when
        /// creation took over 500 ms and priority 2 otherwise. Validity ends at the earlier of now
        /// plus the given minutes and the context's ValidTo, and a BasicCollection adds its
        /// "CatalogTag-" cache subsets.
        /// </summary>
        private bool SaveToCache(string hashCode, CachedCollectionTag saveData, int cachingMinutes)
        {
            string cacheObjectType = getCacheObjectType();
            int idAccount = SM.BusinessCore.UserSession.IDAccount;
            int idLanguage = SM.ActualLanguageID;
            int priority = 2; // default medium
            if (saveData.CreationDuration.TotalMilliseconds > 500.0)
                priority = 1;
            
            BasicCollection bc =DataSource as BasicCollection;
            DateTime validTo = DateTime.Now.AddMinutes(cachingMinutes);
            
            if (SM.TagCachingContext != null && SM.TagCachingContext.ValidTo.HasValue)
            {
                if (SM.TagCachingContext.ValidTo.Value < validTo)
                {
                    validTo = SM.TagCachingContext.ValidTo.Value;
                }
            }
            if (bc == null)
            {
                return SM.CacheManager.Add(cacheObjectType, hashCode, saveData, idAccount, idLanguage, 
                    0, 0, 0, priority, validTo, CacheType.Collection, false);
            }
            else
            {

                List<CacheSubset> subsets = bc.GetCacheSubsets("CatalogTag-", false);
                
                return SM.CacheManager.Add(cacheObjectType, hashCode, saveData, idAccount, idLanguage,
                    0, 0, 0, priority, validTo, CacheType.Collection, subsets);
            }
        }
        /// <summary>
        /// The object type is "$$__" + upper-cased type name + "_&amp;_". Names starting with the
        /// module namespace are shortened by a fixed count of characters first.
        /// </summary>
        private string getCacheObjectType()
        {
            Type controlType = this.GetType();
            string type = controlType.ToString().ToUpper();
            if (type.StartsWith("QUARETIX.INSHOP.MODULES"))
                type = type.Substring(20);

            type = string.Format("$$__{0}_&_", type);
            return type;

        }
        private bool detectIsCachingPossible()
        {
            // Without a caching context, auto mode never saves.
            if (SM.TagCachingContext != null)
            {
                return SM.TagCachingContext.IsCachingPossible;
            }
            return false;
        }

        #endregion
        #endregion
        

        #region ---- tohle je z InShopModuleTagProvider
        public virtual string PagerAction
        {
            get
            {
                // Pager actions follow the collection action unless overridden.
                return CollectionAction;
            }
        }

        #region --- control reference ---

        /// <summary>
        /// vyhleda ID v aktualnim nebo parent Control v pripade ze nenajda referenci na ID pouzije rekurzivni fci
        /// </summary>
        protected Control FindControlRecursiveUp(Control ctrl, string id)
        {
            if (ctrl == null)
                return null;

            if (ctrl.ID == id)
                return ctrl;
            else
            {
                return FindControlRecursiveUp(ctrl.Parent, id);
            }
        }

        /// <summary>
        /// vyhleda reference podle urceneho typu v aktualni nebo parent Control v pripade ze nenajda referenci na ID pouzije rekurzivni fci
        /// </summary>
        /// <param name="ctrl">kontrola od ktere se hleda</param>
        /// <param name="RequestedBaseType">hledany typ</param>
        /// <returns>ukazatel na kontrolu</returns>
        protected Control FindControlRecursiveUp(Control ctrl, Type RequestedBaseType)
        {
            if (ctrl == null)
                return null;

            if (ctrl.GetType().IsSubclassOf(RequestedBaseType))
                return ctrl;
            else
            {
                return FindControlRecursiveUp(ctrl.Parent, RequestedBaseType);
            }
        }

        /// <summary>
        /// vyhleda Control s id jako prvni parametr v kontrole predanem v druhem parametru
        /// </summary>
        /// <param name="container">v ceho bude hledat</param>
        /// <param name="id">hledane id</param>
        /// <returns>ukazatel na destinaci</returns>
        protected Control FindControlRecursiveDown(Control container, string id)
        {
            if (container.ID == id)
                return container;
            else
            {
                Control c;
                foreach (Control ctl in container.Controls)
                {
                    if (ctl.ID == id)
                        return ctl;
                    else
                        if (ctl.HasControls())
                    {
                        c = FindControlRecursiveDown(ctl, id);
                        if (c != null && c.ID == id)
                            return c;
                    }
                }
                return null;
            }
        }
        #endregion
        #endregion

        /// <summary>
        /// zajistuje serazeni properties dle tridy. Reflection metoda GetProperties neni zarucene se stejnym poradim.
        /// </summary>
        protected static Dictionary<Type, PropertyInfo[]> _propertiesList = new Dictionary<Type, PropertyInfo[]>();
        /// <summary>
        /// Adds each property once by name, in the order found. Since getProperties starts at the
        /// runtime type, a derived declaration wins over a base one. Non-browsable properties,
        /// Controls and SM are left out.
        /// </summary>
        private static void appendProperties(
              Dictionary<string, PropertyInfo> table, List<PropertyInfo> list, PropertyInfo[] arr)
        {
            foreach (PropertyInfo p in arr)
            {
                if (!table.ContainsKey(p.Name))
                {
                    bool browsable = true;

                    object[] atts = p.GetCustomAttributes(typeof(System.ComponentModel.BrowsableAttribute), true);
                    if (atts != null && atts.Length > 0)
                    {
                        System.ComponentModel.BrowsableAttribute a = atts[0] as System.ComponentModel.BrowsableAttribute;
                        browsable = a.Browsable;
                    }

                    if (browsable && p.Name != "Controls" && p.Name != "SM")
                    {
                        table.Add(p.Name, p);
                        list.Add(p);
                    }
                }
            }
        }

        /// <summary>
        /// Reads the cached list for the runtime type under a lock. It returns null when none has
        /// been built.
        /// </summary>
        private PropertyInfo[] getPropertyInfoList()
        {
            Type t = this.GetType();
            lock (_propertiesList)
            {
                if (_propertiesList.ContainsKey(t))
                    return _propertiesList[t];
                else
                    return null;
            }
        }
        /// <summary>
        /// Builds the property list of the runtime type, walking from it up to this base class with
        /// declared-only public instance properties, and caches the result per type. Two threads
        /// may build the list at the same time, and the later one overwrites the entry.
        /// </summary>
        public virtual PropertyInfo[] getProperties()
        {
            PropertyInfo[] arr = this.getPropertyInfoList();
            if (arr != null)
                return arr;

            Dictionary<string, PropertyInfo> table = new Dictionary<string, PropertyInfo>();
            List<PropertyInfo> list = new List<PropertyInfo>();
            PropertyInfo[] props = null;

            Type t = this.GetType();
            Type typeStart = t;
            while (true)
            {
                props = t.GetProperties(BindingFlags.Public | BindingFlags.DeclaredOnly | BindingFlags.Instance);
                appendProperties(table, list, props);
                if (t == typeof(InShopBaseCollectionTagProvider))
                    break;

                t = t.BaseType;
            }
            PropertyInfo[] result = list.ToArray();
            lock (_propertiesList)
            {
                if (!_propertiesList.ContainsKey(typeStart))
                    _propertiesList.Add(typeStart, result);
                else
                    _propertiesList[typeStart] = result;
            }

            return result;

        }

        /// <summary>
        /// do thet potomka - vytvoreni objektu obsahujici kontext cachovani, tj. detekovane promenne, tag parametry
        /// a pouzitou kolekci
        /// </summary>        
        /// <returns></returns>
        protected virtual CollectionTagCachingContext createTagCachingContext()
        {
            CollectionTagCachingContext createdContext = new CollectionTagCachingContext();
            string currentTemplate = getCurrentTemplate();
            if (!string.IsNullOrEmpty(currentTemplate))
                createdContext.AddTemplatePath(currentTemplate);

            return createdContext;
        }
    }
}
