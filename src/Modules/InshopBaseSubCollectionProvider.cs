/*
 * Collection tag provider that adds a bindable Restrictions expression and asks the shop manager
 * for the collection identity without passing a tag name.
 */
using System;
using System.Web.UI;
using System.Web.UI.WebControls;
using Quaretix.InShop.ShopManager;
using System.ComponentModel;

namespace Quaretix.InShop.Modules
{
    public class InshopBaseSubCollectionProvider : InShopBaseCollectionTagProvider
    {
        private string _Restrictions = System.String.Empty;

        [Bindable(true)]
        [Category("Data")]
        [ParsingType(ParseType.Expression)]
        public string Restrictions
        {
            get
            {
                return _Restrictions;
            }

            set
            {
                _Restrictions = value;
            }
        }

        protected override string GetCollectionIdentity()
        {
            return SM.GetCollectionIdentity();
        }

        protected override void Render(HtmlTextWriter writer)
        {
            // Builds the children here if no earlier phase did, so rendering never works on an
            // empty control tree.
            EnsureChildControls();

            base.Render(writer);
        }
    }
}
