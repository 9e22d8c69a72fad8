/*
 * Base tag provider for controls that show one item of a collection: it builds its children at
 * load time and sends each tag to the shop manager together with a collection identity resolved
 * from the tag name.
 */
using System;
using System.Web.UI;
using System.Web.UI.WebControls;
using Quaretix.InShop.ShopManager;
using Quaretix.InShop.BusinessLayer;

namespace Quaretix.InShop.Modules
{
    public class InshopBaseCollectionItemProvider : InShopBaseTagProvider, INamingContainer
    {
        /// <summary>
        /// Stored and returned by the property only; this class does not read it itself.
        /// </summary>
        string parentCollectionType = null;

        public virtual string ParentCollectionType
        {
            get
            {
                return parentCollectionType;
            }
            set
            {
                parentCollectionType = value;
            }
        }
        protected string GetCollectionIdentity(string tagName)
        {
            return SM.GetCollectionIdentity(tagName);
        }

        protected override void OnLoad(EventArgs e)
        {
            // Children are created before the base load runs, so they exist when load handling
            // reaches them.
            EnsureChildControls(); 
            base.OnLoad(e); 
        }

        protected override object DoProcessTag(string tagName, InShopModuleParametersTable parameters)
        {
            // The collection identity is looked up for this tag name and passed together with the
            // tag and its parameters.
            return SM.ProcessTag(GetCollectionIdentity(tagName), tagName, parameters);
        }
    }

}
