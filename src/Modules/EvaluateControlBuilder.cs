/*
 * EvContainer is a naming container whose child markup is parsed by EvaluateControlBuilder. That
 * builder accepts only three child tag names, compared without regard to case: expression becomes
 * an ExpressionContent, while successtemplate and alternativetemplate become ITemplate properties.
 * Any other child tag throws an exception while the page is being parsed.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Web.UI.WebControls;
using System.Web.UI;
using Quaretix.InShop.ShopManager;
using Quaretix.InShop.BusinessLayer;

namespace Quaretix.InShop.Modules
{
    #region Object

    [ControlBuilder(typeof(EvaluateControlBuilder))]
    public class EvContainer : System.Web.UI.Control, INamingContainer
    {
        public EvContainer()
        { }
    }


    public class EvaluateControlBuilder : ControlBuilder
    {
        public override Type GetChildControlType(string tagName, IDictionary attributes)
        {
            if (string.Compare(tagName.ToLower(), "expression", true) == 0)
                return typeof(ExpressionContent);
            else if (string.Compare(tagName.ToLower(), "successtemplate", true) == 0)
                return typeof(ITemplate);
            else if (string.Compare(tagName.ToLower(), "alternativetemplate", true) == 0)
                return typeof(ITemplate);
            else
                throw new Exception("Tag <Test> může obsahovat pouze tagy <Condition>, <SuccessTemplate> a <AlternateTemplate>!");
        }
    }

    #endregion
}
