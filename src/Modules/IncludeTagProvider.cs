/*
 * Places a shop template into the page where the tag stands. It builds its child controls once,
 * started from OnInit or from the first read of Controls. DoProcessTag works out a template path,
 * either from the "TemplatePath" tag parameter or property, or from the layout's map of positions.
 * CreateChildControls then chooses a control by file extension: a compiled or cached .ascx, parsed
 * HTML or text, or an Image. While it works it swaps the ShopManager's CurrentTemplate, pushes the
 * path onto TemplateChain so a template cannot include itself, and updates the template counters.
 * Rendering emits only the children, with no wrapping tag.
 */
namespace Quaretix.InShop.Modules
{
    /**
        <summary>define action of template tag</summary>
    */
    public class IncludeTagProvider : System.Web.UI.WebControls.WebControl, System.Web.UI.INamingContainer
    {
        #region properties
        /**
            <summary>handle to current InteShop ShopManager</summary>
        */
        private Quaretix.InShop.ShopManager.ShopManager _SM;
        /**
            <summary>handle to current InteShop ShopManager</summary>
        */
        public Quaretix.InShop.ShopManager.ShopManager SM
        {
            // Resolved lazily from the control tree on first read. CreateChildControls sets the
            // field back to null at its end, so a later read resolves the ShopManager again.
            get
            {
                if (_SM == null)
                {
                    _SM = Quaretix.InShop.ShopManager.ShopManager.GetShopManagerForControl(this);
                }

                return _SM;
            }
        }

        /**
            <summary>state of <see cref="Quaretix.InShop.Misc.GlobalConstants.TemplatePosition"/></summary>
            <remarks>off course, all positions are not supported. Supported are: HeaderBottom, FooterTop</remarks>
        */
        private Quaretix.InShop.Misc.GlobalConstants.TemplatePosition _templatePosition = Quaretix.InShop.Misc.GlobalConstants.TemplatePosition.HeaderBottom;
        /**
            <summary>state of <see cref="Quaretix.InShop.Misc.GlobalConstants.TemplatePosition"/></summary>
            <remarks>off course, all positions are not supported. Supported are: HeaderBottom, FooterTop</remarks>
        */
        [System.ComponentModel.Bindable(true)]
        [System.ComponentModel.Category("Data")]
        [NotParseableAttribute(true)]
        public virtual Quaretix.InShop.Misc.GlobalConstants.TemplatePosition TemplatePosition
        {
            get { return _templatePosition; }
            set { _templatePosition = value; }
        }

        /**
            <summary>Path to included template relative to root of an application</summary>
            <remarks>If filled, checking of <see cref="TemplatePosition"/> is suppressed</remarks>
        */
        private string _templatePath = string.Empty;
        /**
            <summary>Path to included template relative to root of an application</summary>
            <remarks>If filled, checking of <see cref="TemplatePosition"/> is suppressed</remarks>
        */
        [System.ComponentModel.Bindable(true)]
        [System.ComponentModel.Category("Data")]
        [ParsingTypeAttribute(ParseType.String)]
        public virtual string TemplatePath
        {
            // The getter returns the path in lower case while the field keeps the case it was
            // given. DoProcessTag therefore passes a lower-case path on, and that is also the path
            // pushed onto TemplateChain.
            get { return _templatePath.ToLower(); }
            set { _templatePath = value; }
        }
        /**
            <summary>Path to included template relative to root of an application</summary>
            <remarks>Provides applied value from TemplatePath or TemplatePosition</remarks>
        */
        public string UsedTemplatePath
        {
            // Written by CreateChildControls from DoProcessTag's result. It stays empty before
            // that, or when no template was resolved, and OnBubbleEvent relies on that emptiness
            // to choose its counter path.
            get { return _usedTemplatePath; }
        }
        private string _usedTemplatePath = string.Empty;

        /**
            <summary>controls collection, where tag provider could store rendered text</summary>
        */
        public override System.Web.UI.ControlCollection Controls
        {
            // Any read of Controls first runs EnsureChildControls, so outside code that touches
            // the collection also triggers CreateChildControls.
            get { this.EnsureChildControls(); return base.Controls; }
        }

        /**
            <summary>State of truncation of rendered template witch source file</summary>
            <remarks>It changes way, how template source file is rendered. Carriage returns are removed, the source is rendered by the tags parser and HTML tags are removed. </remarks>
        */
        private bool _Truncate = false;
        /**
            <summary>State of truncation of rendered template witch source file</summary>
            <remarks>See doc of <see cref="_Truncate"/> variable</remarks>
        */
        [System.ComponentModel.Bindable(true)]
        [System.ComponentModel.Category("Data")]
        [NotParseableAttribute(true)]
        public bool Truncate
        {
            // Only the .ascx branch of CreateChildControls checks this flag; other extensions
            // ignore it.
            get { return _Truncate; }
            set { _Truncate = value; }
        }

        /**
            <summary>State, if caching of template tag should be applied</summary>
            <remarks>If enabled, cache is used always. Cache expiration is 20 minutes, for anonymous user 720 minutes. Cacahe type is PageCache. </remarks>
        */
        private string _cachingEnabled = "false";
        /**
            <summary>State, if caching of template tag should be applied</summary>
            <remarks>If enabled, cache is used always. Cache expiration is 20 minutes, for anonymous user 720 minutes. Cacahe type is PageCache.</remarks>
        */
        [System.ComponentModel.Bindable(true)]
        [System.ComponentModel.Category("Data")]
        [NotParseableAttribute(true)]
        public string CachingEnabled
        {
            // Kept as a string and read through getCachingEnabled, where null or empty counts as
            // false.
            get { return _cachingEnabled; }
            set { _cachingEnabled = value; }
        }

        /**
            <summary>How much versions of Tag output should be cached</summary>
            <remarks>Cached object key contains the template file path followed by -# and a random version lower than MaxCachedVersions. </remarks>
        */
        private string _maxCachedVersions = "1";
        /**
            <summary>How much versions of Tag output should be cached</summary>
            <remarks>Cached object key contains the template file path followed by -# and a random version lower than MaxCachedVersions. </remarks>
        */
        [System.ComponentModel.Bindable(true)]
        [System.ComponentModel.Category("Data")]
        [NotParseableAttribute(true)]
        public string MaxCachedVersions
        {
            // Parsed by getMaxCachedVersions, which falls back to 1 on empty or unconvertible
            // text. Only a value above 1 adds a random version suffix to the cache key.
            get { return _maxCachedVersions; }
            set { _maxCachedVersions = value; }
        }

        /**
            <summary>State, if cached tag output should be per Level</summary>
            <remarks>Applied only if caching is enabled. </remarks>
        */
        private string _cachingForLevel = "false";
        /**
            <summary>State, if cached tag output should be per Level</summary>
            <remarks>Applied only if caching is enabled.</remarks>
        */
        [System.ComponentModel.Bindable(true)]
        [System.ComponentModel.Category("Data")]
        [NotParseableAttribute(true)]
        public string CachingForLevel
        {
            // When this is true it takes precedence over CachingForDepartment in
            // getTemplateCacheKey, and the department id is then not added.
            get { return _cachingForLevel; }
            set { _cachingForLevel = value; }
        }

        /**
            <summary>State, if cached tag output should be per Department</summary>
            <remarks>Applied only if caching is enabled.</remarks>
        */
        private string _cachingForDepartment = "true";
        /**
            <summary>State, if cached tag output should be per Department</summary>
            <remarks>Applied only if caching is enabled.</remarks>
        */
        [System.ComponentModel.Bindable(true)]
        [System.ComponentModel.Category("Data")]
        [NotParseableAttribute(true)]
        public string CachingForDepartment
        {
            get { return _cachingForDepartment; }
            set { _cachingForDepartment = value; }
        }
        #endregion


        /// <summary>
        /// When true, CreateChildControls clears any existing children before it builds new ones. A
        /// derived class can set it false to keep earlier children.
        /// </summary>
        protected bool _clearControlsEnabled = true;
        private System.Diagnostics.Stopwatch _sw = null;

        #region HTML code construction
        /**
            <summary>helper for render, obtain template path and parameters</summary>
        */
        protected virtual string DoProcessTag()
        {
            string result = string.Empty;
            // Tag parameters are read before the try block, so a failure here is not caught by the
            // error handler below.
            InShopModuleParametersTable tagParams = SM.GetTagParams(this);

            try
            {
                // The layout info is loaded even when an explicit path is set, because only the
                // else branch uses it.
                LayoutInfo layoutInfo = EnsureLayoutInfo();

                // A "TemplatePath" tag parameter overwrites the field and so takes priority over
                // any value set as a property.
                if (tagParams.Contains("TemplatePath")) _templatePath = ((string)(tagParams["TemplatePath"]));

                // An explicit path skips the TemplatePosition lookup completely.
                if (TemplatePath.Length > 0)
                {
                    bool doAdd = true;
                    bool isNoLog = getIsNoLogParam();

                    // With ?NoLog=1 three template names are suppressed. For example
                    // "~/templates/SendLink.ascx" gives the lowered name "sendlink", doAdd becomes
                    // false and the result stays empty, so nothing is included.
                    if (isNoLog)
                    {
                        string fileName = UrlPath.GetFileNameWithoutExtension(TemplatePath);
                        switch (fileName.ToLower())
                        {
                            case "betterprice":
                            case "productqueryform":
                            case "sendlink":
                                doAdd = false;
                                break;
                        }
                    }

                    // An explicit path is always resolved with HeaderBottom as the position,
                    // inside the currently active template set directory.
                    if (doAdd) result = SM.GetTemplatePath(TemplatePath, Quaretix.InShop.Misc.GlobalConstants.TemplatePosition.HeaderBottom,
                            SM.ActualTemplateSetDirectory);
                }
                else
                {
                    // The position's enum name is the key, for example "FooterTop". A position
                    // missing from the map leaves the result empty.
                    if (layoutInfo.TemplatesPath.Contains(TemplatePosition.ToString())) result = ((string)(layoutInfo.TemplatesPath[TemplatePosition.ToString()]));
                }
            }
            catch (System.Exception err)
            {
                ((Quaretix.InShop.ShopManager.ShopBasePage)this.Page).ShopManager.SetLastError(err);
            }

            // Returns an empty string when nothing was resolved or when an exception was recorded
            // through the page's ShopManager. CreateChildControls treats empty as "include
            // nothing".
            return result;
        }

        private bool getIsNoLogParam()
        {
            // True only when the query string has NoLog exactly equal to "1". It is false when
            // there is no page or no request.
            if (SM.Page != null && SM.Page.Request != null)
                return (SM.Page.Request.QueryString["NoLog"] == "1");

            return false;
        }

        /**
            <summary>obtain layout info for the current page</summary>
         */
        private LayoutInfo EnsureLayoutInfo()
        {
            // The request can stay null outside an HTTP context, and it is passed on to
            // GetLayoutInfo as it is.
            System.Web.HttpRequest request = null;
            if (System.Web.HttpContext.Current != null)
                request = System.Web.HttpContext.Current.Request;

            LayoutInfo layoutInfo = null;
            // With no template set directory in the front-end session, the layout is computed from
            // the request alone. Otherwise a LayoutInfo stored in the page cache is reused, and it
            // is computed for the current page identifier only when that cache entry is missing.
            if (string.IsNullOrEmpty(SM.FrontEndSession["TemplateSet.Directory"].ToString()))
            {
                layoutInfo = SM.GetLayoutInfo(request);
            }
            else
            {
                layoutInfo = (LayoutInfo)(SM.LoadDataFromPageCache("LayoutInfo"));
                if (layoutInfo == null)
                {
                    layoutInfo = SM.GetLayoutInfo(SM.ActualPageIdentifier, request);
                }
            }

            return layoutInfo;
        }

        protected override void OnInit(System.EventArgs e)
        {
            // Building the children during Init makes the included template's controls exist
            // before Load. They then take part in the rest of the page lifecycle, including
            // postback and bubbled events.
            this.EnsureChildControls();
            base.OnInit(e);
        }


        protected override void OnLoad(System.EventArgs e)
        {
            base.OnLoad(e);
        }

        /// <summary>
        /// Left empty on purpose, together with RenderEndTag, so that no span or other wrapper
        /// element is written around the included markup.
        /// </summary>
        public override void RenderBeginTag(System.Web.UI.HtmlTextWriter writer)
        {
        }

        public override void RenderEndTag(System.Web.UI.HtmlTextWriter writer)
        {
        }

        protected override void RenderContents(System.Web.UI.HtmlTextWriter writer)
        {
            this.EnsureChildControls();
            base.RenderContents(writer);
        }
        #endregion

#region "Cache in page cache"
        /// <summary>
        /// Gives back a CachedTemplate only if it was created after templateDate. A cached entry at
        /// or before the file's last write time counts as stale, and null is returned. Any other
        /// object, or null, from the cache manager is passed through unchanged.
        /// </summary>
        protected object LoadTemplateFromCache(int cacheKey, System.DateTime templateDate)
        {
            // The type name in upper case, framed by "$$__" and "_&_", acts as the cache region.
            // SaveTemplateToCache builds the same string, so lookups and stores must keep the two
            // formats identical.
            string TypeName = typeof(CachedTemplate).ToString().ToUpper();
            TypeName = string.Format("$$__{0}_&_", TypeName);

            int accountIdentifier = SM.BusinessCore.UserSession.IDAccount;
            int languageIdentifier = SM.ActualLanguageID;
            // Entries are also keyed by account and language, so users or languages never share an
            // entry even when the cacheKey hash is equal.
            object cached = SM.CacheManager.Get(TypeName, cacheKey.ToString(), accountIdentifier, languageIdentifier, 0, 0, 0);

            if (cached != null && cached is CachedTemplate)
            {
                CachedTemplate ct = (CachedTemplate)cached;
                if (ct.CreationTime > templateDate)
                    return ct;
                return null;
            }
            return cached;
        }

        /// <summary>
        /// Holds rendered template output together with the local time it was produced.
        /// LoadTemplateFromCache compares that time with the file's write time to reject output
        /// older than the template.
        /// </summary>
        [System.Serializable]
        internal class CachedTemplate
        {
            public System.DateTime CreationTime { get; set; }
            public string Content { get; set; }
            
            public CachedTemplate()
            {
                this.CreationTime = System.DateTime.Now;
            }
        
            public CachedTemplate(string content)
            {
                this.CreationTime = System.DateTime.Now;
                this.Content = content;
            }
        }

        /// <summary>
        /// Stores rendered output under the same region, account and language as
        /// LoadTemplateFromCache. Entries expire after 20 minutes, or after 720 minutes for
        /// anonymous users, in the page cache.
        /// </summary>
        protected void SaveTemplateToCache(int cacheKey, string content, System.TimeSpan creationDuration)
        {
            string TypeName = typeof(CachedTemplate).ToString().ToUpper();
            TypeName = string.Format("$$__{0}_&_", TypeName);

            int accountIdentifier = SM.BusinessCore.UserSession.IDAccount;
            int languageIdentifier = SM.ActualLanguageID;
            int minutes = 20;
            if (SM.IsAnonymousUser) minutes = 720;

            CachedTemplate ct = new CachedTemplate(content);

            // The mode passed to CacheManager switches from 4 to 3 when producing the content took
            // more than 1000 ms. CreateChildControls measures that duration around
            // RenderFromTemplate.
            int mode = 4;
            if (creationDuration.TotalMilliseconds > 1000) mode = 3;

            SM.CacheManager.Add(TypeName, cacheKey.ToString(), ct, accountIdentifier, languageIdentifier,
                0, 0, 0, mode,
                System.DateTime.Now.AddMinutes(minutes), Quaretix.InShop.Misc.Cache.CacheType.PageCache);
        }
#endregion

        /// <summary>
        /// Returns a value from 0 to max-1. getTemplateCacheKey uses it to spread requests over
        /// MaxCachedVersions copies of one template's output.
        /// </summary>
        private int getRandom(int max)
        {
            return new System.Random().Next(max);
        }

        /// <summary>
        /// Used in the cache key so that output for secure and plain requests is stored apart. It
        /// falls back to "http:" when there is no HTTP context.
        /// </summary>
        private string getCurrentProtocol()
        {
            if (System.Web.HttpContext.Current != null && System.Web.HttpContext.Current.Request.IsSecureConnection)
                return "https:";
            else
                return "http:";
        }

        /// <summary>
        /// Part of the cache key, so that each host name gets its own cached output. It is empty
        /// outside an HTTP context.
        /// </summary>
        private string getCurrentDomain()
        {
            if (System.Web.HttpContext.Current != null)
                return System.Web.HttpContext.Current.Request.Url.Host;
            else
                return string.Empty;
        }

        #region Rendering template
        /**
            <summary>Helper method, for rendering special condition</summary>
        */
        public string RenderFromTemplate(string TemplatePath)
        {
            // Renders the user control at TemplatePath into a string and gives that string back.
            // It is used when the output is to be cached. The result is null after an exception
            // and empty when the current handler is not a ShopBasePage.
            string result = string.Empty;
            System.Text.StringBuilder layoutData = new System.Text.StringBuilder();
            System.IO.StringWriter layoutTextWriter = new System.IO.StringWriter(layoutData);
            System.Web.UI.HtmlTextWriter layoutHtmlWriter = new System.Web.UI.HtmlTextWriter(layoutTextWriter);

            try
            {
                // The handler has to be a ShopBasePage, because the casts and LoadControl below
                // are done on it.
                if (System.Web.HttpContext.Current.Handler is System.Web.UI.Page)
                {
                    Quaretix.InShop.ShopManager.ShopBasePage CurrentPage = (System.Web.HttpContext.Current.Handler as Quaretix.InShop.ShopManager.ShopBasePage);

                    if (CurrentPage != null)
                    {
                        CurrentPage.IsTextTemplate = false;

                        // CurrentTemplate points at the rendered template while it loads and
                        // renders. The outer finally restores the old value, but only if that
                        // value was not empty.
                        string oldTemplate = string.Empty;
                        if (CurrentPage.ShopManager != null)
                        {
                            oldTemplate = CurrentPage.ShopManager.CurrentTemplate;
                            CurrentPage.ShopManager.CurrentTemplate = TemplatePath;
                        }

                        bool gotLock = false;

                        try
                        {
                            System.Web.UI.UserControl templateBody = null;

                            //profiling
                            System.Diagnostics.Stopwatch sw = System.Diagnostics.Stopwatch.StartNew();
                            SM.TimeLogStart("IncludeTagProvider.Loading template: " + TemplatePath);

                            // A lock object for each template path serialises the loading and
                            // compiling of one template. TryEnter waits at most 50 ms.
                            object templateLock = Quaretix.InShop.ShopManager.ShopBasePage.getTemplateLock(TemplatePath);
                            gotLock = System.Threading.Monitor.TryEnter(templateLock, 50);
                            try
                            {
                                // If the lock cannot be taken, the request is ended with an error
                                // through the ShopManager and the Response, and the template is
                                // not rendered.
                                if (!gotLock)
                                {
                                    //timeout on lock
                                    SM.ThrowStartingHttpError();
                                    SM.Dispose();

                                    if (System.Web.HttpContext.Current != null &&
                                        System.Web.HttpContext.Current.Response != null)
                                        System.Web.HttpContext.Current.Response.End();
                                }
                                else
                                {
                                    try
                                    {
                                        templateBody = (System.Web.UI.UserControl)CurrentPage.LoadControl(TemplatePath);

                                        SM.TimeLogStop("IncludeTagProvider.Loading template: " + TemplatePath);
                                    }
                                    finally
                                    {
                                        // Ensure that the lock is released.
                                        System.Threading.Monitor.Exit(templateLock);
                                        // Setting the flag to false after Exit keeps the outer
                                        // finally from releasing the same lock a second time.
                                        gotLock = false;
                                    }


                                //profiling
                                if (sw.ElapsedMilliseconds > 200)
                                {
                                    // Loads that took more than 200 ms are logged, covering both
                                    // the lock wait and the compile time.
                                    SM.LogToDB(string.Format("Templates compilated, time: {0}, template: {1}",
                                        sw.Elapsed, TemplatePath));
                                }

                                    SM.TimeLogStart("IncludeTagProvider.RenderFromTemplate: " + TemplatePath);
                                    // Backslashes in the path would be unusual in a control ID, so
                                    // they become "$". For example "~\t\a.ascx" becomes
                                    // "~$t$a.ascx".
                                    templateBody.ID = TemplatePath.Replace(@"\", "$");

                                    // The container is added to this control's children only for
                                    // the duration of RenderControl, so that the template renders
                                    // inside the page's control tree. It is then removed again,
                                    // and only the string remains.
                                    Container container = new Container(CurrentPage);

                                    container.Controls.Add(templateBody);
                                    Controls.Add(container);

                                    container.RenderControl(layoutHtmlWriter);

                                    Controls.Remove(container);

                                    SM.TimeLogStop("IncludeTagProvider.RenderFromTemplate: " + TemplatePath);
                                }
                            }
                            finally
                            {
                                if (gotLock) System.Threading.Monitor.Exit(templateLock);
                            }
                        }
                        finally
                        {
                            // An empty old value is not written back, so after a call that started
                            // from an empty CurrentTemplate the rendered path stays set.
                            if (CurrentPage.ShopManager != null && !string.IsNullOrEmpty(oldTemplate))
                                CurrentPage.ShopManager.CurrentTemplate = oldTemplate;
                        }
                    }
                }

                result = layoutData.ToString();
            }
            catch (System.Exception err)
            {
                SM.SetLastError(err);
                result = null;
            }
            finally
            {
                // Both writers are disposed even after an exception. layoutData was already read
                // before this point when the call succeeded.
                layoutTextWriter.Dispose();
                layoutHtmlWriter.Dispose();
            }

            return result;
        }
#endregion

        /// <summary>
        /// Null or empty text means no caching; any other text is interpreted by BoolFromString.
        /// </summary>
        private bool getCachingEnabled()
        {
            if (string.IsNullOrEmpty(_cachingEnabled))
                return false;

            return Quaretix.InShop.Misc.General.StaticFunctions.BoolFromString(_cachingEnabled);
        }

        private bool getCachingForLevel()
        {
            if (string.IsNullOrEmpty(_cachingForLevel))
                return false;

            return Quaretix.InShop.Misc.General.StaticFunctions.BoolFromString(_cachingForLevel);
        }

        private bool getCachingForDepartment()
        {
            // Unlike the other flags, empty text defaults to true, so output is cached per
            // department unless this is turned off explicitly.
            if (string.IsNullOrEmpty(_cachingForDepartment))
                return true;

            return Quaretix.InShop.Misc.General.StaticFunctions.BoolFromString(_cachingForDepartment);
        }

        private int getMaxCachedVersions()
        {
            if (string.IsNullOrEmpty(_maxCachedVersions))
                return 1;
            else
            {
                try
                {
                    // Any conversion failure falls back to 1, which means a single cached version
                    // and no random suffix.
                    return (int)Quaretix.InShop.Misc.General.StaticFunctions.ConvertToSystemType(_maxCachedVersions, typeof(int));
                }
                catch
                {
                    return 1;
                }
            }
        }


        /**
            <summary>create and fill control collections, according needed template and parameters</summary>
        */
        protected override void CreateChildControls()
        {
            // Reading SM here fills _SM. The later direct uses of _SM in TimeLogStart, TimeLogStop
            // and IsIncluded depend on that.
            string oldValue = SM.CurrentTemplate;

            string expandedIncludeTemplatePath = string.Empty;
            string filePath = string.Empty;

            try
            {
                if (_clearControlsEnabled) Controls.Clear();

                // create new
                try
                {
                    // The resolved virtual path is kept apart from filePath, which receives the
                    // physical path. Only the virtual path goes to UsedTemplatePath, the
                    // containers and the counters.
                    expandedIncludeTemplatePath = DoProcessTag().ToString();
                    _SM.TimeLogStart("IncludeTagProvider " + expandedIncludeTemplatePath);

                    _usedTemplatePath = expandedIncludeTemplatePath;

                    bool templateUsesCache = false;

                    bool pathMissing = false;
                    System.Diagnostics.Stopwatch sw2 = System.Diagnostics.Stopwatch.StartNew();
                    // From here on, code in the included template sees this path as
                    // CurrentTemplate. The outer finally restores the previous value.
                    SM.CurrentTemplate = expandedIncludeTemplatePath;
                    if (!string.IsNullOrEmpty(expandedIncludeTemplatePath))
                    {
                        bool templateExists;
                        System.DateTime templateDate;
                        // The physical path and the existence flag come from the ShopManager, and
                        // a missing file is reported only through templateExists.
                        filePath = SM.GetPhysTemplatePath(expandedIncludeTemplatePath, out templateExists, out templateDate);

                        if (templateExists)
                        {
                            // Recursion guard: if the same lower-cased path is already on
                            // TemplateChain, the include is skipped silently. For example, A
                            // includes B and B includes A, so the inner A renders nothing.
                            if (!IsIncluded(expandedIncludeTemplatePath))
                            {
                                // The push happens before rendering, so nested includes see this
                                // template on the chain. The finally pops it even when rendering
                                // throws.
                                SM.TemplateChain.Push(expandedIncludeTemplatePath.ToLower());
                                try
                                {
                                    string expandedIncludeTemplatePathRedirected = expandedIncludeTemplatePath;
                                    string ext = System.IO.Path.GetExtension(filePath).ToLower();

                                    string fileName = System.IO.Path.GetFileNameWithoutExtension(filePath);
                                    bool templateWasPreprocessed = false;
                                    // A physical file such as "head.processed.ascx" has the name
                                    // part "head.processed". The virtual path is then redirected
                                    // to the sibling "head.processed.ascx" in the same folder,
                                    // while the original path stays as the fallback and as the
                                    // container's identity.
                                    if (fileName.EndsWith(".processed"))
                                    {
                                        templateWasPreprocessed = true;
                                        expandedIncludeTemplatePathRedirected = UrlPath.Combine(UrlPath.GetParentPath(expandedIncludeTemplatePath),
                                            fileName + ext);
                                    }

                                    switch (ext)
                                    {
                                        case ".ascx":

                                            if (!Truncate)
                                            {
                                                bool recompilePage = true;

                                                // The key string is built from the physical path
                                                // plus context values, and its hash is the key
                                                // passed to the cache. With more than one cached
                                                // version the key also carries a random suffix, so
                                                // it can differ between calls.
                                                string templateKey = getTemplateCacheKey(filePath);
                                                int cacheKey = templateKey.GetHashCode();
                                                if (getCachingEnabled())
                                                {
                                                    // The file's last write time is read here directly
                                                    // and used as the cut-off for valid cached output.
                                                    System.DateTime templateDateTime = System.IO.File.GetLastWriteTime(filePath);
                                                    object cached = LoadTemplateFromCache(cacheKey, templateDateTime);
                                                    // On a cache hit the stored HTML is inserted as a
                                                    // literal, so no template control is loaded or run
                                                    // on this request.
                                                    if (cached != null && cached is CachedTemplate)
                                                    {
                                                        CachedTemplate ct = cached as CachedTemplate;
                                                        Quaretix.InShop.Modules.LiteralContainer container = new LiteralContainer();
                                                        container.Text = ct.Content;
                                                        IncludeContainer(container, expandedIncludeTemplatePath);

                                                        recompilePage = false;
                                                        templateUsesCache = true;
                                                    }
                                                }
                                                if (recompilePage)
                                                {
                                                    if (getCachingEnabled())
                                                    {
                                                        bool storeToCacheEnabled = true;
                                                        System.DateTime onStartCache = System.DateTime.Now;
                                                        // Storing is withheld when there is no friendly-URL
                                                        // manager, or when it is enabled but not yet
                                                        // initialised. Because && binds tighter than ||, a
                                                        // disabled, uninitialised manager still allows
                                                        // storing. The output is rendered and shown either
                                                        // way.
                                                        if (FriendlyURLManagerAccessor.Current == null ||
                                                            !FriendlyURLManagerAccessor.Current.IsInitialized && FriendlyURLManagerAccessor.Current.Enabled)
                                                        {
                                                            //prohibid to cache directly => too early
                                                            storeToCacheEnabled = false;
                                                        }

                                                        // Renders through the redirected path. A null result
                                                        // after an error becomes a literal with null text
                                                        // and is not saved.
                                                        string content = RenderFromTemplate(expandedIncludeTemplatePathRedirected);

                                                        Quaretix.InShop.Modules.LiteralContainer container = new LiteralContainer();
                                                        container.Text = content;
                                                        IncludeContainer(container, expandedIncludeTemplatePath);

                                                        // The duration passed in runs from before the check
                                                        // above to after the container was added, so it is
                                                        // mostly rendering time.
                                                        if (storeToCacheEnabled && content != null) SaveTemplateToCache(cacheKey, content, System.DateTime.Now - onStartCache);
                                                    }
                                                    else
                                                    {

                                                        System.Diagnostics.Stopwatch sw = System.Diagnostics.Stopwatch.StartNew();
                                                        System.Web.UI.ITemplate template = null;

                                                        try
                                                        {
                                                            // Without caching the template is compiled into a
                                                            // live ITemplate, so its controls stay in the tree
                                                            // and take part in postbacks.
                                                            template = this.Page.LoadTemplate(expandedIncludeTemplatePathRedirected);
                                                        }
                                                        catch (System.Web.HttpException)
                                                        {
                                                            //file does not exists
                                                            if (templateWasPreprocessed)
                                                            {
                                                                // When the preprocessed variant cannot be loaded it
                                                                // is reported, and the unprocessed original is
                                                                // loaded instead. For a template that was not
                                                                // preprocessed, the HttpException is rethrown.
                                                                SM.ReportProcessedPhysTemplatePathMissing(expandedIncludeTemplatePath);
                                                                //sometimes IIS sees deleted preprocessed template as existing
                                                                template = this.Page.LoadTemplate(expandedIncludeTemplatePath);
                                                            }
                                                            else throw;
                                                        }

                                                        //profiling
                                                        if (sw.ElapsedMilliseconds > 200)
                                                        {
                                                            SM.LogToDB(string.Format("Templates compilated, time: {0}, template: {1}",
                                                                sw.Elapsed, expandedIncludeTemplatePathRedirected));
                                                        }

                                                        if (template != null)
                                                        {
                                                            // The template is instantiated into a fresh
                                                            // Container, which is tagged with its path and added
                                                            // as a child.
                                                            Container container = new Container();
                                                            template.InstantiateIn(container);

                                                            IncludeContainer(container, expandedIncludeTemplatePath);
                                                        }
                                                    }
                                                }
                                            }
                                            else
                                            {
                                                //Truncate is enabled
                                                string content = System.IO.File.ReadAllText(this.Page.Server.MapPath(expandedIncludeTemplatePath), System.Text.Encoding.UTF8);

                                                // Only CRLF pairs are removed, so a lone "\n"
                                                // survives. For example "<b>Price</b>\r\n" ends up
                                                // as "Price".
                                                content = content.Replace("\r\n", string.Empty);
                                                content = SM.RenderFromString(content);
                                                System.Text.RegularExpressions.Regex rx = new System.Text.RegularExpressions.Regex(@"<[^>]*>", System.Text.RegularExpressions.RegexOptions.Compiled);
                                                content = rx.Replace(content, string.Empty).Trim();

                                                Quaretix.InShop.Modules.LiteralContainer container = new LiteralContainer();
                                                container.Text = content;
                                                IncludeContainer(container, expandedIncludeTemplatePath);
                                            }
                                            break;
                                        case ".html":
                                        case ".htm":
                                        case ".txt":

                                            string htmlContent = string.Empty;
                                            try
                                            {
                                                // For .html, .htm and .txt files the file text is
                                                // read and later parsed into controls.
                                                htmlContent = Quaretix.InShop.Misc.General.StaticFunctions.GetHtml(filePath);
                                            }
                                            catch (System.IO.FileNotFoundException)
                                            {
                                                //sometimes file in application dir is indicated even if real path is in publishedApplicationDir
                                                if (templateWasPreprocessed)
                                                {
                                                    SM.ReportProcessedPhysTemplatePathMissing(expandedIncludeTemplatePath);

                                                    bool templateExists2;
                                                    System.DateTime templateDate2;
                                                    filePath = SM.GetPhysTemplatePath(expandedIncludeTemplatePath, out templateExists2, out templateDate2);
                                                    htmlContent = Quaretix.InShop.Misc.General.StaticFunctions.GetHtml(filePath);
                                                }
                                            }

                                            htmlContent = htmlContent.Trim();

                                            // ParseControl turns the text into a control. Only a
                                            // Container result is tagged with the template path
                                            // through IncludeContainer; anything else is added
                                            // untagged.
                                            System.Web.UI.Control ctr = this.Page.ParseControl(htmlContent);
                                            if (ctr is Container)
                                                IncludeContainer((Container)ctr, expandedIncludeTemplatePath);
                                            else
                                                Controls.Add(ctr);
                                            break;
                                        case ".gif":
                                        case ".jpg":
                                        case ".jpeg":
                                        case ".bmp":
                                        case ".tiff":

                                            // Image files are not read. An Image control points at
                                            // the virtual path and uses the file name as its alt
                                            // text and tooltip. Any extension not listed adds no
                                            // control at all.
                                            System.Web.UI.WebControls.Image img = new System.Web.UI.WebControls.Image();
                                            img.ImageUrl = expandedIncludeTemplatePath;
                                            img.AlternateText = System.IO.Path.GetFileName(expandedIncludeTemplatePath);
                                            img.ToolTip = System.IO.Path.GetFileName(expandedIncludeTemplatePath);
                                            Controls.Add(img);
                                            break;
                                    }
                                }
                                finally
                                {
                                    SM.TemplateChain.Pop();
                                }
                            }//check included template 
                        }
                        else
                        {
                            // A missing file adds no control. It is recorded in the counters, and
                            // it is reported separately when it was a preprocessed variant.
                            pathMissing = true;

                            if (System.IO.Path.GetFileNameWithoutExtension(filePath).EndsWith(".processed"))
                            {
                                SM.ReportProcessedPhysTemplatePathMissing(expandedIncludeTemplatePath);
                            }
                        }
                    }

                    sw2.Stop();

                    //update counters                    
                    Quaretix.InShop.ShopManager.TemplateTagCounterArgs e = new Quaretix.InShop.ShopManager.TemplateTagCounterArgs(
                        templateUsesCache, sw2.Elapsed, pathMissing);
                    // The counter is updated for every resolved call, including an empty path. The
                    // values passed are whether the cache served the output, the elapsed time and
                    // whether the file was missing.
                    SM.IncTemplateCounter(_usedTemplatePath, e);

                    _counterCalled = true;
                }
                catch (System.IO.FileNotFoundException)
                {
                    // A FileNotFoundException that escapes the branches above is reported when it
                    // concerns a preprocessed file and is then rethrown. It passes the finally and
                    // leaves CreateChildControls.
                    if (System.IO.Path.GetFileNameWithoutExtension(filePath).EndsWith(".processed")) SM.ReportProcessedPhysTemplatePathMissing(expandedIncludeTemplatePath);
                    throw;
                }
                catch (System.Exception err)
                {
                    // Any other error becomes visible markup in place of the template, with the
                    // path and the HTML-encoded message. The page keeps rendering.
                    System.Text.StringBuilder ms = new System.Text.StringBuilder();
                    ms.AppendFormat("Error in template {0}:<br />", expandedIncludeTemplatePath);
                    ms.AppendLine(System.Web.HttpUtility.HtmlEncode(err.Message));
                    System.Web.UI.LiteralControl lc = new System.Web.UI.LiteralControl(ms.ToString());
                    Controls.Add(lc);
                }
            }
            finally
            {
                //timers
                _SM.TimeLogStop("IncludeTagProvider " + expandedIncludeTemplatePath);
                //timers

                //old values
                SM.CurrentTemplate = oldValue;
            }

            // Reached only when no exception escaped. The next read of SM looks the ShopManager up
            // again.
            _SM = null;
        }

        protected override System.Web.UI.ControlCollection CreateControlCollection()
        {
            return base.CreateControlCollection();
        }

        /// <summary>
        /// Example: file "C:\t\head.ascx" with MaxCachedVersions 3, department caching,
        /// categorization 7, currency 1, language 2, profile 5 and a secure request gives a key of
        /// the form "$$Template_C:\t\head.ascx-#2-L7-Curr1-Lng2-https:&lt;host&gt;-Profile5", where
        /// the "#" number is random from 0 to 2.
        /// </summary>
        private string getTemplateCacheKey(string strFile)
        {
            string key = "$$Template_" + strFile;

            int max = getMaxCachedVersions();
            if (max > 1)
                key += "-#" + getRandom(max);

            // Level and department ids both follow "-L". The level id wins when level caching is
            // on, and neither is added when both are off.
            if (getCachingForLevel())
                key += "-L" + SM.ActualLevelID;
            else if (getCachingForDepartment()) key += "-L" + SM.ActualCategorizationID;

            key += "-Curr" + SM.ActualCurrencyID;
            key += "-Lng" + SM.ActualLanguageID;

            key += "-" + getCurrentProtocol() + getCurrentDomain();

            key += "-Profile" + SM.ActualProfileID;

            return key;
        }

        /**
            <summary>indicate, if already included template</summary>
        */
        private bool IsIncluded(string strTemplatePath)
        {
            // TemplateChain holds lower-cased paths, so the argument is lower-cased as well before
            // the lookup.
            if (_SM.TemplateChain.Contains(strTemplatePath.ToLower()))
                return true;
            else
                return false;
        }

        /// <summary>
        /// Walks up the Parent chain recursively and returns the first control that implements
        /// IIncludedTemplate and whose TemplatePath equals templatePath, ignoring case. It returns
        /// null at the top of the tree.
        /// </summary>
        public static System.Web.UI.Control FindParentContainerByTemplatePath(System.Web.UI.Control control, string templatePath)
        {
            if (control == null) return control;

            // Controls without the interface, or with a different path, are skipped and the search
            // continues at their parent.
            IIncludedTemplate it = control as IIncludedTemplate;
            if (it != null)
            {
                if ((it.TemplatePath != null) && (it.TemplatePath.Equals(templatePath, System.StringComparison.OrdinalIgnoreCase)))
                    return control;
            }

            return FindParentContainerByTemplatePath(control.Parent, templatePath);
        }

        /// <summary>
        /// The container must implement IIncludedTemplate, otherwise the cast throws. Tagging it
        /// with the virtual path is what lets FindParentContainerByTemplatePath locate it later.
        /// </summary>
        private void IncludeContainer(System.Web.UI.Control container, string path)
        {
            ((Quaretix.InShop.Modules.IIncludedTemplate)container).TemplatePath = path;

            Controls.Add(container);
        }

        #region reflection
        /// <summary>
        /// Shared by all instances and keyed by runtime type. Every access locks on the dictionary
        /// itself.
        /// </summary>
        protected static System.Collections.Generic.Dictionary<System.Type, System.Reflection.PropertyInfo[]> _propertiesList
            = new System.Collections.Generic.Dictionary<System.Type, System.Reflection.PropertyInfo[]>();

        private static void appendProperties(System.Collections.Generic.Dictionary<string, System.Reflection.PropertyInfo> table, 
            System.Collections.Generic.List<System.Reflection.PropertyInfo> list, System.Reflection.PropertyInfo[] arr)
        {
            // Properties are added in call order, and a name that is already in the table is
            // skipped. Since getProperties visits the most derived type first, a derived property
            // hides a base property of the same name.
            foreach (System.Reflection.PropertyInfo pi in arr)
            {
                if (!table.ContainsKey(pi.Name))
                {
                    // A property with no Browsable attribute is included; one marked
                    // Browsable(false) is left out.
                    bool isBrowsable = true;
                    object[] attrs = pi.GetCustomAttributes(typeof(System.ComponentModel.BrowsableAttribute), true);
                    if (attrs != null && attrs.Length > 0)
                    {
                        var attr = attrs[0] as System.ComponentModel.BrowsableAttribute;
                        isBrowsable = attr.Browsable;
                    }

                    if (isBrowsable)
                    {
                        table.Add(pi.Name, pi);
                        list.Add(pi);
                    }
                }
            }
        }

        /// <summary>
        /// Returns the cached array for the runtime type, or null when getProperties has not yet
        /// built it.
        /// </summary>
        private System.Reflection.PropertyInfo[] getPropertyInfoList()
        {
            System.Type type = this.GetType();
            lock (_propertiesList)
            {
                if (_propertiesList.ContainsKey(type))
                    return _propertiesList[type];
            }

            return null;
        }

        /// <summary>
        /// Collects the public instance properties declared from the runtime type up to and
        /// including IncludeTagProvider. Properties of WebControl and its bases are never listed.
        /// </summary>
        public virtual System.Reflection.PropertyInfo[] getProperties()
        {
            var props = getPropertyInfoList();
            if (props != null)
                return props;

            //get properties
            System.Collections.Generic.Dictionary<string, System.Reflection.PropertyInfo> table = new System.Collections.Generic.Dictionary<string, System.Reflection.PropertyInfo>();
            System.Collections.Generic.List<System.Reflection.PropertyInfo> list = new System.Collections.Generic.List<System.Reflection.PropertyInfo>();

            System.Reflection.PropertyInfo[] arr = null;
            System.Type typeStart = this.GetType();
            System.Type type = typeStart;
            // The loop ends because this.GetType() always derives from IncludeTagProvider or is
            // that type, so walking BaseType reaches it.
            while (true)
            {
                arr = type.GetProperties(
                    System.Reflection.BindingFlags.DeclaredOnly
                    | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);

                appendProperties(table, list, arr);

                if (type == typeof(IncludeTagProvider))
                    break;

                type = type.BaseType;
            }

            props = list.ToArray();

            // Two threads may build the same list at once. Assigning through the indexer lets the
            // second store replace the first instead of throwing on a duplicate key.
            lock (_propertiesList)
            {
                if (!_propertiesList.ContainsKey(typeStart))
                    _propertiesList.Add(typeStart, props);
                else
                    _propertiesList[typeStart] = props;
            }

            return props;
        }
        #endregion

        /**
            <summary>bubble event up in the page with current template set to the used template</summary>
            <remarks>if no template is used, time of template counter is updated</remarks>    
        */
        protected override bool OnBubbleEvent(object source, System.EventArgs args)
        {
            // While an event bubbles up through this control, CurrentTemplate is set to the
            // included template, so handlers see the template that raised the event. The finally
            // restores the previous value.
            string oldValue = SM.CurrentTemplate;
            bool doTimeOfTemplateCounter = false;

            //timers
            System.Diagnostics.Stopwatch sw2 = System.Diagnostics.Stopwatch.StartNew();
            // When no template was used, CurrentTemplate stays as it is and only the elapsed time
            // is recorded after bubbling.
            if (!string.IsNullOrEmpty(_usedTemplatePath))
            {
                SM.CurrentTemplate = _usedTemplatePath;
            }
            else doTimeOfTemplateCounter = true;

            try
            {
                return base.OnBubbleEvent(source, args);
            }
            finally
            {
                if (SM.CurrentTemplate != oldValue)
                {
                    SM.CurrentTemplate = oldValue;
                }

                sw2.Stop();

                if (doTimeOfTemplateCounter)
                {
                    //update counters            
                    Quaretix.InShop.ShopManager.TemplateTagCounterArgs e = new Quaretix.InShop.ShopManager.TemplateTagCounterArgs(
                        false, sw2.Elapsed, false);
                    // The time counter is updated under the empty UsedTemplatePath, with no cache
                    // use and no missing path.
                    SM.IncTimeOfTemplateCounter(_usedTemplatePath, e);
                }
            }
        }

        /**
            <summary>Remember if counter of template called, typically is calleld in <see cref="CreateChildControls"/>. Could be unnecessary.</summary>        
        */
        private bool _counterCalled = false;
    }
}
