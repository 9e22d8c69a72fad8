/*
 * Shared helpers: crumb lists for navigation, UTF-8 file reads, lenient text-to-bool and general
 * value conversion, and a builder for the main page URL with its parameters sorted and escaped.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace Quaretix.InShop.Misc.General
{
    public static class StaticFunctions
    {
        /// <summary>One ArrayList per crumb: title, link, description and, where given, the image.</summary>
        public static ArrayList CreateCrumbLinks(ArrayList titles, ArrayList links, ArrayList descriptions, ArrayList images)
        {
            ArrayList result = new ArrayList();
            // The titles set the count. Links and descriptions need at least as many entries or
            // indexing throws, while images may be null or shorter.
            for (int i = 0; i < titles.Count; i++)
            {
                ArrayList crumb = new ArrayList { titles[i], links[i], descriptions[i] };
                if (images != null && i < images.Count)
                    crumb.Add(images[i]);
                result.Add(crumb);
            }
            return result;
        }

        public static string GetHtml(string physicalPath)
        {
            return File.ReadAllText(physicalPath, Encoding.UTF8);
        }

        public static bool BoolFromString(string value)
        {
            if (value == null)
                return false;
            value = value.Trim();
            // Trimmed and case-insensitive, so " Yes " is true. Anything else, including "0" or
            // "false", is false.
            return string.Equals(value, "true", StringComparison.OrdinalIgnoreCase) || value == "1"
                || string.Equals(value, "yes", StringComparison.OrdinalIgnoreCase);
        }

        public static object ConvertToSystemType(object value, Type type)
        {
            // Null, and values already of the target type, pass through unchanged.
            if (value == null || type.IsInstanceOfType(value))
                return value;
            if (type.IsEnum)
                return Enum.Parse(type, value.ToString(), true);
            if (type == typeof(bool) && value is string)
                return BoolFromString((string)value);
            // Uses the invariant culture, so "1.5" converts to 1.5 on any server locale. A failed
            // conversion throws to the caller.
            return Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
        }
    }

    /// <summary>Native URL of the shop's main page for an action and its parameters.</summary>
    public class UrlBuilder
    {
        public UrlBuilder(string action, Hashtable parameters)
        {
            StringBuilder url = new StringBuilder("~/Default.aspx");
            // Without an action, the parameters are ignored and the bare page URL is returned.
            if (!string.IsNullOrEmpty(action))
            {
                url.Append("?Action=").Append(action);
                if (parameters != null)
                {
                    // Ordinal sorting gives the same URL for the same parameters, whatever the
                    // Hashtable's order.
                    SortedDictionary<string, string> values = new SortedDictionary<string, string>(StringComparer.Ordinal);
                    foreach (DictionaryEntry entry in parameters)
                    {
                        // Only strings and primitive values are written. Null and other objects
                        // are dropped.
                        if (entry.Value is string || (entry.Value != null && entry.Value.GetType().IsPrimitive))
                            values[entry.Key.ToString()] = Convert.ToString(entry.Value, CultureInfo.InvariantCulture);
                    }
                    foreach (KeyValuePair<string, string> pair in values)
                        url.Append('&').Append(pair.Key).Append('=').Append(Uri.EscapeDataString(pair.Value));
                }
            }
            Url = url.ToString();
        }

        public string Url { get; private set; }
    }
}
