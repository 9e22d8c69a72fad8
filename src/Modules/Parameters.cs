using System;
using System.Collections;
using System.Collections.Generic;
using Quaretix.InShop.Misc.General;

namespace Quaretix.InShop.Modules
{
    public enum ParseType
    {
        Expression,
        Text,
        String,
        Object,
        RawString
    }

    /// <summary>
    /// Tag property whose value is never parsed for shop tags
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class NotParseableAttribute : Attribute
    {
        public NotParseableAttribute(bool notParseable)
        {
            NotParseable = notParseable;
        }

        public bool NotParseable { get; private set; }
    }

    /// <summary>
    /// How the value of a tag property is parsed
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class ParsingTypeAttribute : Attribute
    {
        public ParsingTypeAttribute(ParseType parseType)
        {
            ParseType = parseType;
        }

        public ParseType ParseType { get; private set; }
    }

    /// <summary>
    /// Tag parameters, case-insensitive; an absent key reads as empty string
    /// </summary>
    public class InShopModuleParametersTable : Hashtable
    {
        public InShopModuleParametersTable()
            : base(StringComparer.OrdinalIgnoreCase)
        {
        }

        public override object this[object key]
        {
            get { return ContainsKey(key) ? base[key] : string.Empty; }
            set { base[key] = value; }
        }

        public bool IsDefined(string name, string undefinedValue)
        {
            return ContainsKey(name) && !string.Equals(Convert.ToString(base[name]), undefinedValue);
        }

        public object GetValue(string name, Type type, object defaultValue)
        {
            if (!ContainsKey(name) || base[name] == null)
                return defaultValue;
            try
            {
                return StaticFunctions.ConvertToSystemType(base[name], type) ?? defaultValue;
            }
            catch
            {
                return defaultValue;
            }
        }
    }

    /// <summary>
    /// What the ShopManager hands to the code it calls
    /// </summary>
    public class InShopModuleInfrastructure
    {
        public InShopModuleInfrastructure(ShopManager.ShopManager shopManager)
        {
            BaseShopManager = shopManager;
        }

        public ShopManager.ShopManager BaseShopManager { get; private set; }
    }

    /// <summary>
    /// Templates of one page layout: TemplatePosition name -> template path
    /// </summary>
    public class LayoutInfo
    {
        private Hashtable _templatesPath = new Hashtable(StringComparer.OrdinalIgnoreCase);

        public Hashtable TemplatesPath
        {
            get { return _templatesPath; }
        }
    }

    public class InshopSelectTableItem
    {
        public InshopSelectTableItem()
        {
            ItemsCount = int.MinValue;
        }

        public string Text { get; set; }
        public string Value { get; set; }
        /// <summary>
        /// int.MinValue = not counted
        /// </summary>
        public int ItemsCount { get; set; }
    }

    public class InshopSelectTable : List<InshopSelectTableItem>
    {
    }
}
