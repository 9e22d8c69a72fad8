/*
 * Collects, while a template's tags are processed, the facts that decide whether its output may be
 * cached: which template files were used, the combined caching option, the earliest expiry, and
 * which variables were read before being set. Callers report through AddTemplatePath,
 * SetTagCachingOption, SetTagCachingValidity, SetVariable and ReadVariable. IsCachingPossible,
 * ValidTo, GetUnsetVariables and GetInitialVariableValue then read back what was gathered.
 * Variables are keyed by their type and name joined with "$", and the variable dictionaries are
 * created lazily, so a null dictionary means nothing was recorded yet. Call order matters: a read
 * that comes before the SetVariable for the same key counts as an unset read.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Quaretix.InShop.Modules
{
    /// <summary>
	/// Context pro rozsirene informace o cachovani tagu. Reprezentuje kolekci tagu
	/// </summary>
	public class CollectionTagCachingContext : ITagCachingContext
    {
        /// <summary>
        /// Template paths in the order they were first added, with their original casing.
        /// </summary>
        private List<string> _usedTemplates = new List<string>();
        /// <summary>
        /// Set of upper-cased paths, used only to skip duplicates, so paths that differ only in
        /// case are recorded once.
        /// </summary>
        Dictionary<string, bool> _usedTemplatesTable = new Dictionary<string, bool>();
        /// <summary>
        /// Options from every tag are OR-ed in here; any bit other than None makes
        /// IsCachingPossible false.
        /// </summary>
        protected EnumTagCachingOption _tagCachingOption = EnumTagCachingOption.None;
        /// <summary>
        /// Captured when the context object is constructed.
        /// </summary>
        private DateTime _startTime = DateTime.Now;
        /// <summary>
        /// Becomes true on the first unset read and is never reset by this class.
        /// </summary>
        protected bool _isUsedUnsetVariable = false;

        /// <summary>
        /// Keys are "type$name", compared case-insensitively; null until the first SetVariable.
        /// </summary>
        Dictionary<string, bool> _setVariables;
        /// <summary>
        /// Maps each unset-read key to the variable name as it was first passed in; created
        /// together with the values table below.
        /// </summary>
        Dictionary<string, string> _unsetUsedVariablesTable;
        /// <summary>
        /// Value seen at the first unset read of each key; it is never overwritten by later reads.
        /// </summary>
        Dictionary<string, object> _unsetUsedVariablesValues;
        /// <summary>
        /// Keyed by plain name without the type prefix, compared case-insensitively.
        /// </summary>
        Dictionary<string, bool> _unevaluatedVariables;

        /// <summary>
        /// Earliest expiry reported so far; null means no tag set a validity.
        /// </summary>
        private DateTime? _ValidTo = null;

        private bool _AfterProcessingRequired = false;

        /// <summary>
        /// Lower-case tag names that become NoCaching when the tag itself reports None; the lookup
        /// lower-cases the incoming name before comparing.
        /// </summary>
        protected string[] _disabledTags = new string[] 
        {
            "getactualdate", 
            "getproduct", 
            "getaccount", 
            "getaddress", 
            "getusername", "getsubject", 
            "getcart", "getcartitem",  "getsessionvalue", "setsessionvalue", "cartlist",  
            "loyaltyaccount",  "productlist", "userselection",
            "getpreparedorder", "getorder", "getsubmitorder"
        };

        public void AddTemplatePath(string templatePath)
        {
            // Paths are compared upper-cased, but the first spelling seen is what UsedTemplates
            // returns.
            if (!_usedTemplatesTable.ContainsKey(templatePath.ToUpper()))
            {
                _usedTemplates.Add(templatePath);
                _usedTemplatesTable.Add(templatePath.ToUpper(), true);
            }
        }

        virtual public void SetTagCachingOption(string tagName, ITagCachingOption value)
        {
            if (value != null)
            {
                EnumTagCachingOption option = value.Option;
                // A tag reporting None falls back to the disabled-tag list, unless the accumulated
                // value is already exactly NoCaching.
                if ((option == EnumTagCachingOption.None) && (_tagCachingOption != EnumTagCachingOption.NoCaching))
                {
                    option = getTagCachingOption(tagName);
                }

                // Options only accumulate and are never cleared: None followed by NoCaching leaves
                // NoCaching for the rest of the context's life.
                _tagCachingOption |= option;
            }
        }
        virtual public void SetTagCachingValidity(DateTime validTo)
        {
            // Keeps the minimum: reports of 12:00, then 10:00, then 11:00 leave 10:00.
            if (!_ValidTo.HasValue || validTo < _ValidTo.Value)
                _ValidTo = validTo;
        }

        virtual public void SetVariable(string varName, EnumVariableTypeForCachingContext varType)
        {
            string varTypeKey = getVarTypeKey(varName, varType);

            // Created on first use with a case-insensitive comparer, so "Foo$Bar" and "foo$bar"
            // are one key.
            if (_setVariables == null)
                _setVariables = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
            if (!_setVariables.ContainsKey(varTypeKey))
                _setVariables.Add(varTypeKey, true);
        }

        private static string getVarTypeKey(string varName, EnumVariableTypeForCachingContext varType)
        {
            // A varType that prints as Foo with name bar gives "Foo$bar"; the same type and name
            // pair is used as a key in every variable table.
            string varTypeKey = varType.ToString() + "$" + varName;
            return varTypeKey;
        }

        virtual public void ReadVariable(string varName, object varValue, EnumVariableTypeForCachingContext varType)
        {
            string varTypeKey = getVarTypeKey(varName, varType);

            // No variable has been set at all yet, so any read counts as unset.
            if (_setVariables == null)
            {
                _isUsedUnsetVariable = true;
                setUnsetUsedVariable(varName, varValue, varType);
            }
            else if (!_setVariables.ContainsKey(varTypeKey))
            {
                // Only the first read's value is kept, because setUnsetUsedVariable ignores keys
                // that are already present.
                _isUsedUnsetVariable = true;
                setUnsetUsedVariable(varName, varValue, varType);
            }
        }

        public string[] GetUnsetVariables(EnumVariableTypeForCachingContext varType)
        {
            if (_unsetUsedVariablesTable == null)
                return new string[0];

            List<string> results = new List<string>();
            foreach (string varKey in _unsetUsedVariablesTable.Keys)
            {
                // Case-insensitive match on the "type$" prefix; the stored original names are
                // returned, not the keys, in dictionary enumeration order.
                if (varKey.ToLower().StartsWith(varType.ToString().ToLower() + "$"))
                {
                    string name = _unsetUsedVariablesTable[varKey];
                    results.Add(name);
                }
            }
            return results.ToArray();
        }

        public string GetInitialVariableValue(string name, EnumVariableTypeForCachingContext varType)
        {
            string varKey = getVarTypeKey(name, varType);

            // Returns the first-read value as text; a key that was never recorded, or a null
            // value, gives an empty string.
            if ((_unsetUsedVariablesValues != null) && _unsetUsedVariablesValues.ContainsKey(varKey))
            {
                object varValue = _unsetUsedVariablesValues[varKey];
                if (varValue != null)
                    return varValue.ToString();
            }
            return string.Empty;
        }

        private void initUnsetUsedVariables()
        {
            if (_unsetUsedVariablesTable == null)
            {
                _unsetUsedVariablesTable = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                _unsetUsedVariablesValues = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            }
        }

        private void setUnsetUsedVariable(string varName, object varValue, EnumVariableTypeForCachingContext varType)
        {
            initUnsetUsedVariables();

            string varKey = getVarTypeKey(varName, varType);

            // Duplicate keys are skipped, so both tables keep the first read's name and value.
            if (_unsetUsedVariablesTable != null && !_unsetUsedVariablesTable.ContainsKey(varKey))
            {
                _unsetUsedVariablesTable.Add(varKey, varName);
                _unsetUsedVariablesValues.Add(varKey, varValue);
            }
        }

        protected bool isDisabledTag(string tagName)
        {
            // Exact match after lower-casing, so "GetCart" matches but "getcart2" does not.
            int index = Array.IndexOf(_disabledTags, tagName.ToLower());
            return index >= 0;
        }

        virtual public bool IsCachingPossible
        {
            get
            {
                // True only while no tag has contributed any option bit.
                return _tagCachingOption == EnumTagCachingOption.None;
            }
        }

        public DateTime? ValidTo
        {
            get
            {
                return _ValidTo;
            }
        }

        public void AddUnevaluatedVariable(string name)
        {
            // Created on first use; the names are case-insensitive.
            if (_unevaluatedVariables == null)
                _unevaluatedVariables = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
            if (!_unevaluatedVariables.ContainsKey(name))
                _unevaluatedVariables.Add(name, true);
        }

        public bool IsUnevaluatedVariable(string name)
        {
            if (_unevaluatedVariables == null)
                return false;
            else if (_unevaluatedVariables.ContainsKey(name))
                return true;
            else
                return false;
        }

        public int AuxID1 { get; set; }
        public int AuxID2 { get; set; }
        public List<string> UsedTemplates
        {
            get
            {
                return _usedTemplates;
            }
        }

        public List<int> IDList { get; set; }

        public DateTime StartTime
        {
            get
            {
                return _startTime;
            }
        }

        /// <summary>
        /// Virtual, so a derived context can replace the list-based decision for tags that report
        /// None.
        /// </summary>
        protected virtual EnumTagCachingOption getTagCachingOption(string tagName)
        {
            if (isDisabledTag(tagName))
                return EnumTagCachingOption.NoCaching;
            else
                return EnumTagCachingOption.None;
        }

        /// <summary>
        /// Holds a flag that callers set; nothing in this class sets or reads it.
        /// </summary>
        virtual public bool PostProcessingRequired
        {
            get
            {
                return _AfterProcessingRequired;
            }
            set
            {
                _AfterProcessingRequired = value;
            }
        }
    }
}
