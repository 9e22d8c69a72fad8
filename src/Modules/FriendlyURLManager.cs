/*
 * Maps levels and products to readable URLs of the form "~/level/{id}/{name}.aspx" and
 * "~/product/{id}/{name}.aspx". It also turns native Default.aspx URLs for changing level or
 * viewing a product into those forms. NativeURLToFriendlyURL parses the native URL, loads the
 * object through a shop manager and hands it to CreateFriendlyURLForObject, which is the one place
 * the URL text is built. FriendlyURLManagerAccessor shares one manager with every caller.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Text.RegularExpressions;
using System.Web;
using Quaretix.InShop.BusinessLayer;
using Quaretix.InShop.Misc.General;

namespace Quaretix.InShop.Modules
{
    public interface IFriendlyURLManager
    {
        bool IsInitialized { get; }
        bool Enabled { get; }
        bool CreateFriendlyURLForObject(ISObjectBase obj, bool absolute, InShopModuleParametersTable parameters, object context,
            InShopModuleInfrastructure infrastructure, bool checkEnabled, out string url);
        bool NativeURLToFriendlyURL(string nativeUrl, InShopModuleInfrastructure infrastructure, bool checkEnabled, out string url);
    }

    public static class FriendlyURLManagerAccessor
    {
        /// <summary>
        /// Created once when the accessor type is initialized; the manager has no fields, so one
        /// shared instance serves all callers.
        /// </summary>
        private static readonly IFriendlyURLManager _current = new FriendlyURLManager();

        public static IFriendlyURLManager Current
        {
            get { return _current; }
        }
    }

    /// <summary>
    /// Friendly URLs of levels ("~/level/{id}/{name}.aspx") and products ("~/product/{id}/{name}.aspx");
    /// the site rewrites them back to the native URL
    /// </summary>
    public class FriendlyURLManager : IFriendlyURLManager
    {
        public bool IsInitialized
        {
            get { return true; }
        }

        public bool Enabled
        {
            // Read from appSettings on every access rather than kept in a field.
            get { return StaticFunctions.BoolFromString(ConfigurationManager.AppSettings["Shop.FriendlyUrls"]); }
        }

        public bool CreateFriendlyURLForObject(ISObjectBase obj, bool absolute, InShopModuleParametersTable parameters, object context,
            InShopModuleInfrastructure infrastructure, bool checkEnabled, out string url)
        {
            url = null;
            // With checkEnabled false a URL is built even when the setting is off.
            if (checkEnabled && !Enabled)
                return false;
            // Example: level 12 named "Red & Blue Shoes" gives "~/level/12/red-blue-shoes.aspx".
            // Any other object type leaves url null, and the method returns false.
            if (obj is Level)
                url = "~/level/" + ((Level)obj).IDLevel + "/" + urlName(((Level)obj).Name_PlainText) + ".aspx";
            else if (obj is Product)
                url = "~/product/" + ((Product)obj).IDProduct + "/" + urlName(((Product)obj).Name_PlainText) + ".aspx";
            // Absolute URLs need HttpContext.Current: the app-absolute path replaces the path of
            // the current request's URL, keeping its scheme, host and port.
            if (absolute && url != null)
                url = new Uri(HttpContext.Current.Request.Url, UrlPath.MakeVirtualPathAppAbsolute(url)).AbsoluteUri;
            return url != null;
        }

        public bool NativeURLToFriendlyURL(string nativeUrl, InShopModuleInfrastructure infrastructure, bool checkEnabled, out string url)
        {
            url = null;
            if (string.IsNullOrEmpty(nativeUrl))
                return false;
            // Only the path before '?' has to end in "/Default.aspx", ignoring case.
            string path = nativeUrl.Split('?')[0];
            if (!path.EndsWith("/Default.aspx", StringComparison.OrdinalIgnoreCase))
                return false;

            // The query must hold exactly Action and one id, with names compared ignoring case.
            // For example, "~/Default.aspx?Action=DoChangeLevel&Level=5" qualifies, while any
            // extra parameter makes the method return false, because the friendly form has no
            // place for it.
            Dictionary<string, string> query = new Dictionary<string, string>(UrlPath.GetQueryParameters(nativeUrl), StringComparer.OrdinalIgnoreCase);
            string action, id;
            int objectId;
            if (query.Count != 2 || !query.TryGetValue("Action", out action))
                return false;

            // Without infrastructure, the object is loaded by the shop manager of the current HTTP
            // handler.
            ShopManager.ShopManager sm = infrastructure != null ? infrastructure.BaseShopManager : ShopManager.ShopManager.GetFromCurrentHttpHandler();
            ISObjectBase obj = null;
            // An unknown action, a missing id or a non-numeric id leaves obj null, and the method
            // returns false.
            if (action.Equals("DoChangeLevel", StringComparison.OrdinalIgnoreCase) && query.TryGetValue("Level", out id) && int.TryParse(id, out objectId))
                obj = sm.BusinessCore.GetLevel(objectId, true);
            else if (action.Equals("DoViewProductDetail", StringComparison.OrdinalIgnoreCase) && query.TryGetValue("ProductID", out id) && int.TryParse(id, out objectId))
                obj = sm.BusinessCore.GetProduct(objectId);

            // The friendly URL built here is always app-relative, because absolute is passed as
            // false.
            return obj != null && CreateFriendlyURLForObject(obj, false, null, null, infrastructure, checkEnabled, out url);
        }

        private static string urlName(string name)
        {
            // Lower-cases the name, turns each run of characters outside a-z and 0-9 into one
            // hyphen and trims hyphens at both ends; a null name counts as empty.
            return Regex.Replace((name ?? string.Empty).ToLowerInvariant(), "[^a-z0-9]+", "-").Trim('-');
        }
    }
}
