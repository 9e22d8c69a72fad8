/*
 * Defines the options and the contract by which a rendered tag reports to the caching of the
 * collection tag that renders it. It reports the variables it reads, which of them are still
 * unset, how long its output stays valid, and whether caching is possible at all.
 * EnumTagCachingOption is a flags enum, so options combine bitwise.
 */
using System;

namespace Quaretix.InShop.Modules
{
    [Flags]
    public enum EnumTagCachingOption
    {
        None = 0,
        NoCaching = 1
    }

    public enum EnumVariableTypeForCachingContext
    {
        VariableObject,
        TemplateParameter,
        State,
        FormField
    }

    public interface ITagCachingOption
    {
        EnumTagCachingOption Option { get; }
    }

    public class TagCachingOption : ITagCachingOption
    {
        public TagCachingOption(EnumTagCachingOption option)
        {
            Option = option;
        }

        public EnumTagCachingOption Option { get; private set; }
    }

    /// <summary>
    /// What a tag tells the caching of the collection tag that renders it
    /// </summary>
    public interface ITagCachingContext
    {
        DateTime? ValidTo { get; }
        bool IsCachingPossible { get; }
        string[] GetUnsetVariables(EnumVariableTypeForCachingContext varType);
        string GetInitialVariableValue(string name, EnumVariableTypeForCachingContext varType);
        void SetTagCachingOption(string tagName, ITagCachingOption value);
        void ReadVariable(string varName, object varValue, EnumVariableTypeForCachingContext varType);
    }
}
