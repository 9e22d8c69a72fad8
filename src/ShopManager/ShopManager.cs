/*
 * Holds the shop engine of one request. It reads request values from the query string or form,
 * settings from appSettings keys named "Section.Property", and lazily opens the catalogue through
 * BusinessCore and the user's session table. Tag controls reach it through their parent page and
 * call ProcessTag, which maps a tag name to one of five known kinds, records reads with the tag
 * caching context when one is set, and returns property values, comparisons, select tables or
 * collection item values. GetTagParams gathers a control's public properties and renders any shop
 * tags in them. A per-request page cache, an error list, a shared file log and Dispose, which
 * clears the request's collections and chains, complete it.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using System.Web;
using System.Web.Hosting;
using System.Web.UI;
using System.Web.UI.WebControls;
using Quaretix.InShop.BusinessLayer;
using Quaretix.InShop.Misc.Cache;
using Quaretix.InShop.Misc.General;
using Quaretix.InShop.Modules;

namespace Quaretix.InShop.ShopManager
{
    /// <summary>
    /// The shop engine of one request: request state, settings, tags, collections, templates and counters
    /// </summary>
    public partial class ShopManager
    {
        /// <summary>
        /// Static, so one CacheManager is shared by every request and every ShopManager instance.
        /// </summary>
        private static readonly CacheManager _cacheManager = new CacheManager();
        /// <summary>
        /// Caches getTagKind results across requests, keyed without regard to case, and is guarded
        /// by locking the dictionary itself.
        /// </summary>
        private static readonly Dictionary<string, string> _tagKinds = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// The kinds ProcessTag dispatches on; getTagKind maps a tag name onto one of these by its
        /// own name or by a base class name.
        /// </summary>
        private static readonly string[] _knownTags = { "getValue", "GetFormValue", "EvaluateTagProvider", "MultiSelect", "LevelTree" };
        /// <summary>
        /// Serializes appends to the log file across all requests.
        /// </summary>
        private static readonly object _logLock = new object();

        private readonly string _callerName;
        private BusinessCore _businessCore;
        private InShopModuleParametersTable _frontEndSession;
        private Dictionary<string, object> _pageCache = new Dictionary<string, object>();
        private List<Error> _errorList = new List<Error>();

        public ShopManager(string callerName)
        {
            _callerName = callerName;
            // Defaults to the current handler; ShopBasePage sets it to itself right after
            // construction.
            Page = HttpContext.Current != null ? HttpContext.Current.Handler as Page : null;
        }

        public Page Page { get; internal set; }

        #region --- finding the ShopManager ---
        /// <summary>
        /// Prefers the manager of the control's page so all tags on one page share state, then the
        /// current handler's, and only then builds a fresh manager named after the control type
        /// that shares nothing with the page.
        /// </summary>
        public static ShopManager GetShopManagerForControl(Control control)
        {
            IInShopBasePage page = FindParentPage(control) as IInShopBasePage;
            if (page != null)
                return page.ShopManager;
            return GetFromCurrentHttpHandler() ?? new ShopManager(control.GetType().Name);
        }

        public static ShopManager GetFromCurrentHttpHandler()
        {
            IInShopBasePage page = HttpContext.Current != null ? HttpContext.Current.CurrentHandler as IInShopBasePage : null;
            return page != null ? page.ShopManager : null;
        }

        public static Page FindParentPage(Control control)
        {
            // Walks up Parent links and stops at the first control that is a Page or already knows
            // its Page; a detached tree gives null.
            for (Control c = control; c != null; c = c.Parent)
            {
                if (c is Page)
                    return (Page)c;
                if (c.Page != null)
                    return c.Page;
            }
            return null;
        }

        /// <summary>
        /// Called from ShopBasePage.OnUnload; the error list and the static caches are left
        /// untouched.
        /// </summary>
        public void Dispose()
        {
            _collections.Clear();
            _lockedCollections.Clear();
            _pageCache.Clear();
            CollTagChain.Clear();
            TemplateChain.Clear();
        }
        #endregion

        #region --- request state ---
        private HttpRequest request
        {
            get { return HttpContext.Current != null ? HttpContext.Current.Request : null; }
        }

        private string requestValue(string name)
        {
            // The query string wins over the form when both carry the name; getformvalue in
            // ProcessTag uses the opposite order.
            return request == null ? null : request.QueryString[name] ?? request.Form[name];
        }

        private int requestInt(string name, int defaultValue)
        {
            int result;
            // Missing or non-integer input falls back, e.g. Level=abc gives the root level's ID,
            // or 0 when there is no root level.
            return int.TryParse(requestValue(name), out result) ? result : defaultValue;
        }

        public string CurrectAction
        {
            get { return requestValue("Action") ?? string.Empty; }
        }

        public int ActualLevelID
        {
            get { return requestInt("Level", BusinessCore.RootLevel != null ? BusinessCore.RootLevel.IDLevel : 0); }
        }

        public Level SelectedLevel
        {
            get { return BusinessCore.GetLevel(ActualLevelID, true); }
        }

        public int ProductListLevelID
        {
            get { return ActualLevelID; }
        }

        public SelectedProduct ActualSelectedProduct
        {
            get
            {
                // A missing or unparseable ProductID is passed as 0; when no product is found the
                // result is null, not an empty SelectedProduct.
                Product product = BusinessCore.GetProduct(requestInt("ProductID", 0));
                return product != null ? new SelectedProduct(product) : null;
            }
        }

        public SelectedProduct CurrentProductItem { get; set; }

        public string SearchPhrase
        {
            get { return requestValue("searchphrase") ?? string.Empty; }
        }

        public string ActualPageIdentifier
        {
            get
            {
                // ToLower makes the match ignore case: Action=DoSearch gives productlist, and any
                // unlisted or missing action gives default.
                switch (CurrectAction.ToLower())
                {
                    case "doviewproductdetail":
                        return "productdetail";
                    case "dochangelevel":
                    case "dosearch":
                        return "productlist";
                    default:
                        return "default";
                }
            }
        }

        public string ActualProductListDisplayType
        {
            get { return requestValue("DisplayType") ?? "list"; }
        }

        /// <summary>
        /// the department the actual level lies in
        /// </summary>
        public int ActualCategorizationID
        {
            get
            {
                Level level = SelectedLevel;
                // Falls back to the raw ActualLevelID when GetLevel finds no level.
                return level != null ? level.FirstLevel.IDLevel : ActualLevelID;
            }
        }

        public int ActualCurrencyID
        {
            // Reads appSettings "Shop.CurrencyID"; a missing or unconvertible value gives 1, and
            // the two properties below work the same way.
            get { return (int)GetConfigValue("Shop", "CurrencyID", typeof(int), 1); }
        }

        public int ActualLanguageID
        {
            get { return (int)GetConfigValue("Shop", "LanguageID", typeof(int), 1); }
        }

        public int ActualProfileID
        {
            get { return (int)GetConfigValue("Shop", "ProfileID", typeof(int), 1); }
        }

        public bool IsAnonymousUser
        {
            // An account ID of 0 in the user session counts as anonymous.
            get { return BusinessCore.UserSession.IDAccount == 0; }
        }

        public string getCurrentDomain()
        {
            return request != null ? request.Url.Host : string.Empty;
        }

        /// <summary>
        /// the user's session values; an absent key reads as empty string
        /// </summary>
        public InShopModuleParametersTable FrontEndSession
        {
            get
            {
                // Loaded once per ShopManager. The same table object is stored in the ASP.NET
                // session, so changes to it persist without being saved again. Without a session a
                // fresh table is used that lives only as long as this manager.
                if (_frontEndSession == null)
                {
                    System.Web.SessionState.HttpSessionState session = HttpContext.Current != null ? HttpContext.Current.Session : null;
                    _frontEndSession = session != null ? session["InShop.FrontEndSession"] as InShopModuleParametersTable : null;
                    if (_frontEndSession == null)
                    {
                        _frontEndSession = new InShopModuleParametersTable();
                        if (session != null)
                            session["InShop.FrontEndSession"] = _frontEndSession;
                    }
                }
                return _frontEndSession;
            }
        }

        public BusinessCore BusinessCore
        {
            get
            {
                // Built on first use from "Shop.CatalogueFile", or ~/App_Data/catalogue.xml when
                // that is unset, mapped to a physical path.
                if (_businessCore == null)
                    _businessCore = new BusinessCore(mapPath((string)GetConfigValue("Shop", "CatalogueFile") ?? "~/App_Data/catalogue.xml"));
                return _businessCore;
            }
        }

        public CacheManager CacheManager
        {
            get { return _cacheManager; }
        }
        #endregion

        #region --- settings ---
        public object GetConfigValue(string config, string property)
        {
            // Section Shop with property LogFile reads key "Shop.LogFile"; an absent key gives
            // null.
            return ConfigurationManager.AppSettings[config + "." + property];
        }

        public object GetConfigValue(string section, string property, Type type, object defaultValue)
        {
            object value = GetConfigValue(section, property);
            if (value == null)
                return defaultValue;
            // Any conversion failure returns defaultValue instead of throwing.
            try
            {
                return StaticFunctions.ConvertToSystemType(value, type);
            }
            catch
            {
                return defaultValue;
            }
        }

        public object ConvertToSystemType(object value, Type type)
        {
            return StaticFunctions.ConvertToSystemType(value, type);
        }

        public bool IsCachePartDisabled(string tagName)
        {
            string parts = (string)GetConfigValue("Shop", "DisabledCacheParts") ?? string.Empty;
            // The setting is a comma list whose entries are trimmed and compared without regard to
            // case, so "Menu, levelTree" disables both Menu and LevelTree; an empty setting
            // matches no non-empty tag name.
            return Array.Exists(parts.Split(','), p => p.Trim().Equals(tagName, StringComparison.OrdinalIgnoreCase));
        }

        private static string mapPath(string virtualPath)
        {
            // Outside a hosted ASP.NET app, leading ~ and / are stripped and the rest is combined
            // with the base directory, so ~/App_Data/shop.log becomes BaseDirectory combined with
            // App_Data/shop.log.
            string result = HostingEnvironment.IsHosted ? HostingEnvironment.MapPath(virtualPath) : null;
            return result ?? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, virtualPath.TrimStart('~', '/'));
        }
        #endregion

        #region --- tags ---
        /// <summary>
        /// public properties of the control with their values; values holding shop tags are rendered
        /// </summary>
        public InShopModuleParametersTable GetTagParams(Control control)
        {
            InShopModuleParametersTable result = new InShopModuleParametersTable();
            PropertyInfo[] props;
            // A control can supply its own list through a public parameterless getProperties that
            // returns PropertyInfo[]; otherwise properties are gathered from its type and its base
            // types.
            MethodInfo getProperties = control.GetType().GetMethod("getProperties", BindingFlags.Public | BindingFlags.Instance, null, Type.EmptyTypes, null);
            if (getProperties != null && getProperties.ReturnType == typeof(PropertyInfo[]))
                props = (PropertyInfo[])getProperties.Invoke(control, null);
            else
            {
                List<PropertyInfo> list = new List<PropertyInfo>();
                // Stops at the first type whose namespace starts with System, so framework control
                // properties are left out, and DeclaredOnly keeps each level from repeating
                // inherited ones.
                for (Type t = control.GetType(); t != null && !(t.Namespace ?? string.Empty).StartsWith("System"); t = t.BaseType)
                    list.AddRange(t.GetProperties(BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly));
                props = list.ToArray();
            }

            foreach (PropertyInfo pi in props)
            {
                // The first property seen with a name wins, so a derived class's property hides a
                // base one of the same name; Controls, write-only and indexed properties are
                // skipped.
                if (result.ContainsKey(pi.Name) || pi.Name == "Controls" || !pi.CanRead || pi.GetIndexParameters().Length > 0)
                    continue;
                object value;
                try
                {
                    value = pi.GetValue(control, null);
                }
                catch
                {
                    // Properties whose getter throws are left out, and so are null values below.
                    continue;
                }
                if (value == null)
                    continue;

                string text = value as string;
                // Only strings containing "shop:" in any case are parsed. NotParseable or
                // ParsingType RawString keeps them raw, and ParsingType String or Text turns the
                // parser's result into a string.
                if (text != null && text.IndexOf("shop:", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    NotParseableAttribute notParseable = (NotParseableAttribute)Attribute.GetCustomAttribute(pi, typeof(NotParseableAttribute));
                    ParsingTypeAttribute parsingType = (ParsingTypeAttribute)Attribute.GetCustomAttribute(pi, typeof(ParsingTypeAttribute));
                    if ((notParseable == null || !notParseable.NotParseable) && (parsingType == null || parsingType.ParseType != ParseType.RawString))
                    {
                        value = new Parser(this).Parse(text);
                        if (parsingType != null && (parsingType.ParseType == ParseType.String || parsingType.ParseType == ParseType.Text))
                            value = Convert.ToString(value);
                    }
                }
                result.Add(pi.Name, value);
            }
            // Added last, so it overwrites any property named Infrastructure.
            result["Infrastructure"] = new InShopModuleInfrastructure(this);
            return result;
        }

        /// <summary>
        /// parses the markup on the current page and returns it rendered
        /// </summary>
        public string RenderFromString(string markup)
        {
            Page page = Page ?? (HttpContext.Current != null ? HttpContext.Current.Handler as Page : null);
            // With no page or empty markup, the input is returned unparsed.
            if (page == null || string.IsNullOrEmpty(markup))
                return markup;

            // Mono compiles parsed markup only without line pragmas
            if (!markup.TrimStart().StartsWith("<%@"))
                markup = "<%@ Control LinePragmas=\"false\" %>" + markup;
            // The parsed control tree is added to a Container bound to the page and rendered
            // straight into a StringBuilder.
            Container container = new Container(page);
            container.Controls.Add(page.ParseControl(markup));
            StringBuilder sb = new StringBuilder();
            using (HtmlTextWriter writer = new HtmlTextWriter(new StringWriter(sb)))
                container.RenderControl(writer);
            return sb.ToString();
        }

        public object ProcessTag(string tagName, InShopModuleParametersTable parameters)
        {
            // Resets this tag's caching option before any branch runs.
            setTagCachingOption(tagName);
            // Dispatch is on the tag's kind, so a tag class deriving from a known tag is handled
            // like that tag.
            switch (getTagKind(tagName).ToLower())
            {
                case "getvalue":
                    string propertyName = Convert.ToString(parameters["PropertyName"]);
                    // Reads any public instance property of this ShopManager by name without
                    // regard to case, e.g. PropertyName=searchphrase returns SearchPhrase; an
                    // unknown name throws.
                    PropertyInfo pi = GetType().GetProperty(propertyName, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
                    if (pi == null)
                        throw new Exception("ShopManager has no property '" + propertyName + "'");
                    object value = pi.GetValue(this, null);
                    if (TagCachingContext != null)
                        TagCachingContext.ReadVariable(propertyName, value, EnumVariableTypeForCachingContext.State);
                    return value;
                case "getformvalue":
                    string name = Convert.ToString(parameters["Property"]);
                    // Here the form wins over the query string, the reverse of requestValue.
                    string formValue = request == null ? null : request.Form[name] ?? request.QueryString[name];
                    if (TagCachingContext != null)
                        TagCachingContext.ReadVariable(name, formValue, EnumVariableTypeForCachingContext.FormField);
                    return formValue;
                case "evaluatetagprovider":
                    return evaluate(parameters);
                case "multiselect":
                    return createSelectTable(SelectedLevel);
                case "leveltree":
                    return BusinessCore.GetLevelTree();
                default:
                    throw new Exception("Unknown tag '" + tagName + "'");
            }
        }

        public object ProcessTag(string collectionIdentity, string tagName, InShopModuleParametersTable parameters)
        {
            setTagCachingOption(tagName);
            IInShopCollection collection = null;
            // With ParentCollectionType defined, the first tag in CollTagChain whose
            // CollectionItem matches it (ignoring case) and whose collection is registered
            // supplies the collection. Otherwise collectionIdentity is looked up directly.
            if (parameters.IsDefined("ParentCollectionType", string.Empty))
            {
                foreach (Control c in CollTagChain)
                {
                    InShopBaseCollectionTagProvider tag = c as InShopBaseCollectionTagProvider;
                    if (tag != null && tag._TAGIDENT != null && _collections.ContainsKey(tag._TAGIDENT)
                        && tag.CollectionItem.Equals(Convert.ToString(parameters["ParentCollectionType"]), StringComparison.OrdinalIgnoreCase))
                    {
                        collection = _collections[tag._TAGIDENT];
                        break;
                    }
                }
            }
            else if (!string.IsNullOrEmpty(collectionIdentity))
                _collections.TryGetValue(collectionIdentity, out collection);

            object item = collection != null ? collection.CurrentItem() : null;
            // MultiSelect also works outside a collection: a Level item is used, and any other or
            // missing item falls back to the selected level.
            if (getTagKind(tagName).Equals("MultiSelect", StringComparison.OrdinalIgnoreCase))
                return createSelectTable(item as Level ?? SelectedLevel);
            if (item == null)
                throw new Exception("Tag '" + tagName + "' is not inside a collection");
            // The current item must be a BaseBusinessObject; the named Property is read from it.
            return ((BaseBusinessObject)item).GetValue(Convert.ToString(parameters["Property"]));
        }

        public void FillDataBoundControl(string name, ListControl control, InshopSelectTable table)
        {
            control.DataSource = table;
            control.DataTextField = "Text";
            control.DataValueField = "Value";
            control.DataBind();

            // on a POST the posted choice (the list's field, or CheckList's boxes name_0, name_1, ...), else the query string's
            List<string> values = new List<string>();
            int index;
            // On a POST the field itself and every name_N key with integer N count, so name_0 and
            // name_1 contribute but name_x does not.
            if (request != null && request.HttpMethod == "POST")
                foreach (string key in request.Form.AllKeys)
                    if (key != null && (key.Equals(name, StringComparison.OrdinalIgnoreCase)
                        || key.StartsWith(name + "_", StringComparison.OrdinalIgnoreCase) && int.TryParse(key.Substring(name.Length + 1), out index)))
                        values.AddRange(request.Form.GetValues(key));
            // The query string is used for a GET or when the POST carried nothing.
            if (values.Count == 0 && request != null)
                values.AddRange(request.QueryString.GetValues(name) ?? new string[0]);
            List<string> selected = new List<string>();
            foreach (string value in values)
                selected.AddRange(value.Split(','));
            foreach (ListItem item in control.Items)
                item.Selected = selected.Contains(item.Value);
        }

        private void setTagCachingOption(string tagName)
        {
            if (TagCachingContext != null)
                TagCachingContext.SetTagCachingOption(tagName, new TagCachingOption(EnumTagCachingOption.None));
        }

        /// <summary>
        /// the known tag that tagName is or derives from
        /// </summary>
        private static string getTagKind(string tagName)
        {
            // The whole lookup runs under the lock, so the first resolution of a new name scans
            // the loaded assemblies while other callers wait.
            lock (_tagKinds)
            {
                string kind;
                if (_tagKinds.TryGetValue(tagName, out kind))
                    return kind;
                // A known tag name matches directly, ignoring case, and skips the assembly scan.
                kind = Array.Find(_knownTags, k => k.Equals(tagName, StringComparison.OrdinalIgnoreCase));
                foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
                {
                    if (kind != null)
                        break;
                    Type[] types;
                    try
                    {
                        types = assembly.GetTypes();
                    }
                    catch (ReflectionTypeLoadException e)
                    {
                        // A partly loadable assembly still yields the types that did load; the
                        // null entries are skipped below.
                        types = e.Types;
                    }
                    foreach (Type type in types)
                    {
                        // Types are matched on their simple name, case-sensitively, and the first
                        // whose base chain has a known tag name decides.
                        if (type == null || type.Name != tagName)
                            continue;
                        for (Type t = type.BaseType; t != null && kind == null; t = t.BaseType)
                            kind = Array.Find(_knownTags, k => k == t.Name);
                        if (kind != null)
                            break;
                    }
                }
                // Unresolved names are cached as themselves, so ProcessTag throws "Unknown tag"
                // for them later without scanning again.
                kind = kind ?? tagName;
                _tagKinds[tagName] = kind;
                return kind;
            }
        }

        private bool evaluate(InShopModuleParametersTable parameters)
        {
            // FileExists takes precedence over the comparison and checks the mapped path.
            if (parameters.IsDefined("FileExists", string.Empty))
                return File.Exists(mapPath(Convert.ToString(parameters["FileExists"])));

            string p1 = Convert.ToString(parameters["Parameter1"], CultureInfo.InvariantCulture).Trim();
            string p2 = Convert.ToString(parameters["Parameter2"], CultureInfo.InvariantCulture).Trim();
            decimal n1, n2;
            int compared;
            // When both sides parse as numbers in the invariant culture they compare numerically,
            // so 10 is greater than 9. Otherwise they compare as ordinal text ignoring case, so
            // abc equals ABC.
            if (decimal.TryParse(p1, NumberStyles.Number, CultureInfo.InvariantCulture, out n1) && decimal.TryParse(p2, NumberStyles.Number, CultureInfo.InvariantCulture, out n2))
                compared = n1.CompareTo(n2);
            else
                compared = string.Compare(p1, p2, StringComparison.OrdinalIgnoreCase);

            // An empty operator means equality; an unrecognized operator throws.
            string op = Convert.ToString(parameters["Operator"]).Trim();
            switch (op)
            {
                case "":
                case "=":
                case "==":
                    return compared == 0;
                case "!=":
                case "<>":
                    return compared != 0;
                case "<":
                    return compared < 0;
                case ">":
                    return compared > 0;
                case "<=":
                    return compared <= 0;
                case ">=":
                    return compared >= 0;
                default:
                    throw new Exception("Unknown operator '" + op + "'");
            }
        }

        private InshopSelectTable createSelectTable(Level level)
        {
            InshopSelectTable table = new InshopSelectTable();
            if (level == null)
                return table;
            foreach (Level subLevel in BusinessCore.GetSubLevels(level))
            {
                InshopSelectTableItem item = new InshopSelectTableItem();
                item.Text = subLevel.Name_PlainText;
                item.Value = subLevel.IDLevel.ToString();
                // ItemsCount is the number of products GetProducts returns for that sub-level.
                item.ItemsCount = BusinessCore.GetProducts(subLevel).Count;
                table.Add(item);
            }
            return table;
        }
        #endregion

        #region --- page cache, errors and log ---
        public Dictionary<string, object> PageCache
        {
            get { return _pageCache; }
        }

        public object LoadDataFromPageCache(string key)
        {
            object value;
            // A missing key reads as null, the same as a stored null.
            return _pageCache.TryGetValue(key, out value) ? value : null;
        }

        public void SaveDataToPageCache(string key, object value)
        {
            // Overwrites any existing value; entries live until Dispose clears them.
            _pageCache[key] = value;
        }

        public List<Error> ErrorList
        {
            get { return _errorList; }
        }

        public void SetLastError(Exception e)
        {
            // Appends, so GetLastError returns the most recent entry.
            _errorList.Add(new Error { UserMessage = e.Message, LastException = e });
        }

        public Error GetLastError()
        {
            // Null when no error has been recorded.
            return _errorList.Count > 0 ? _errorList[_errorList.Count - 1] : null;
        }

        public void LogToDB(Exception e)
        {
            LogToDB(e.GetType().Name + ": " + e.Message);
        }

        public void LogToDB(string text)
        {
            // IO and access failures are swallowed so logging cannot break the request; other
            // exceptions still propagate.
            try
            {
                // Uses "Shop.LogFile", or ~/App_Data/shop.log when unset. Each entry is one line:
                // sortable local timestamp, caller name, then the text with newlines replaced by
                // spaces.
                string file = mapPath((string)GetConfigValue("Shop", "LogFile") ?? "~/App_Data/shop.log");
                lock (_logLock)
                    File.AppendAllText(file, DateTime.Now.ToString("s") + " " + _callerName + " " + text.Replace(Environment.NewLine, " ") + Environment.NewLine);
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }
        }

        public void ThrowStartingHttpError()
        {
            if (HttpContext.Current == null)
                return;
            // Discards any buffered output before setting status 503 and writing the message.
            HttpContext.Current.Response.Clear();
            HttpContext.Current.Response.StatusCode = 503;
            HttpContext.Current.Response.Write("The shop is starting, please try again in a moment.");
        }
        #endregion
    }
}
