/*
 * String helpers for URLs and virtual paths: joining segments, stripping query strings, turning
 * "~/" paths into application-absolute ones and back, and reading and writing query parameters.
 * The helpers that resolve the application path depend on HttpRuntime, and AbsoluteToVirtual also
 * depends on the current request.
 */
using System;
using System.Collections.Generic;
using System.Web;

namespace Quaretix.InShop.Modules
{
    /// <summary>
    /// Helpers for virtual paths and URLs of the shop
    /// </summary>
    public static class UrlPath
    {
        public static string Combine(params string[] parts)
        {
            string result = string.Empty;
            foreach (string part in parts)
            {
                // Null and empty parts are skipped, and exactly one slash is kept between parts.
                // Example: Combine("a/", "/b", "", "c") gives "a/b/c".
                if (string.IsNullOrEmpty(part))
                    continue;
                if (result.Length == 0)
                    result = part;
                else
                    result = result.TrimEnd('/') + "/" + part.TrimStart('/');
            }
            return result;
        }

        public static string GetFileNameWithoutExtension(string path)
        {
            return System.IO.Path.GetFileNameWithoutExtension(stripQuery(path));
        }

        public static string GetParentPath(string path)
        {
            // Ignores the query and a trailing slash, then keeps everything up to the last slash.
            // Example: "/shop/item/?x=1" gives "/shop/". A path with no slash gives an empty
            // string.
            path = stripQuery(path).TrimEnd('/');
            int idx = path.LastIndexOf('/');
            return idx < 0 ? string.Empty : path.Substring(0, idx + 1);
        }

        public static bool IsRelativeUrl(string url)
        {
            // A protocol-relative "//host" URL counts as not relative, because it starts with a
            // slash.
            return !string.IsNullOrEmpty(url) && !url.StartsWith("/") && !url.Contains("://");
        }

        public static string MakeVirtualPathAppAbsolute(string path)
        {
            if (path == null || !path.StartsWith("~"))
                return path;
            // Example: in an application at /shop, "~/a.aspx" becomes "/shop/a.aspx". Paths
            // without a leading tilde come back unchanged.
            return appPath() + path.Substring(1).TrimStart('/');
        }

        public static bool StartsHttpProtocol(string url)
        {
            return url != null && url.StartsWith("http://", StringComparison.OrdinalIgnoreCase);
        }

        public static bool StartsHttpsProtocol(string url)
        {
            return url != null && url.StartsWith("https://", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// absolute URL of this application -> "~/..."; null otherwise
        /// </summary>
        public static string AbsoluteToVirtual(string url)
        {
            Uri uri;
            if (!Uri.TryCreate(url, UriKind.Absolute, out uri) || HttpContext.Current == null)
                return null;
            // Only the host is compared with the current request's host; scheme and port are not.
            if (!string.Equals(uri.Host, HttpContext.Current.Request.Url.Host, StringComparison.OrdinalIgnoreCase))
                return null;
            string app = appPath();
            if (!uri.AbsolutePath.StartsWith(app, StringComparison.OrdinalIgnoreCase))
                return null;
            return "~/" + uri.AbsolutePath.Substring(app.Length) + uri.Query;
        }

        public static Dictionary<string, string> GetQueryParameters(string url)
        {
            Dictionary<string, string> result = new Dictionary<string, string>();
            int idx = url == null ? -1 : url.IndexOf('?');
            if (idx < 0)
                return result;
            foreach (string pair in url.Substring(idx + 1).Split('&'))
            {
                if (pair.Length == 0)
                    continue;
                int eq = pair.IndexOf('=');
                string key = HttpUtility.UrlDecode(eq < 0 ? pair : pair.Substring(0, eq));
                // A key without '=' maps to an empty string. Repeated keys keep the last value,
                // and keys are compared case-sensitively.
                result[key] = eq < 0 ? string.Empty : HttpUtility.UrlDecode(pair.Substring(eq + 1));
            }
            return result;
        }

        public static string CreateQSFromDictionary(Dictionary<string, string> parameters)
        {
            string result = string.Empty;
            // Keeps dictionary order. An empty dictionary gives an empty string rather than "?".
            foreach (KeyValuePair<string, string> kvp in parameters)
                result += (result.Length == 0 ? "?" : "&") + HttpUtility.UrlEncode(kvp.Key) + "=" + HttpUtility.UrlEncode(kvp.Value);
            return result;
        }

        private static string stripQuery(string path)
        {
            // The path must not be null.
            int idx = path.IndexOf('?');
            return idx < 0 ? path : path.Substring(0, idx);
        }

        private static string appPath()
        {
            // A trailing slash is added when missing, so callers can append relative parts
            // directly.
            string app = HttpRuntime.AppDomainAppVirtualPath ?? "/";
            return app.EndsWith("/") ? app : app + "/";
        }
    }
}
