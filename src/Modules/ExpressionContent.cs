/*
 * ExpressionContent is a Literal with no added members, and it is the type EvaluateControlBuilder
 * gives to expression child tags.
 */
using System.Web.UI.WebControls;
using System.Web.UI;
using Quaretix.InShop.ShopManager;
using Quaretix.InShop.BusinessLayer;
using Quaretix.InShop.Modules.classes;


namespace Quaretix.InShop.Modules
{
    public class ExpressionContent : Literal
    {
       public ExpressionContent()
       { }
 
    }
}
