/*
 * Composite control base that finds a shop manager lazily, processes tags against the current
 * collection identity, and renders no wrapper tag of its own. SM tries the parent ShopBasePage,
 * then the current HTTP handler, and finally creates a new manager, keeping the result for later
 * calls. UniqueID returns the plain ID.
 */
using System;
using System.ComponentModel;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using Quaretix.InShop.ShopManager;

namespace Quaretix.InShop.Modules
{
	public class InshopCollectionItemCompositeProvider : CompositeControl
	{
        private ShopManager.ShopManager _SM;

        public ShopManager.ShopManager SM
        {
            get
            {
                // Each source is tried only while the previous one gave null; the result is cached
                // in _SM for later calls.
                if (_SM == null)
                {
                    var page = ShopManager.ShopManager.FindParentPage(this) as ShopBasePage;
                    if (page != null)
                        _SM = page.ShopManager;
                    if (_SM == null)
                        _SM = ShopManager.ShopManager.GetFromCurrentHttpHandler();
                    if (_SM == null)
                        _SM = new ShopManager.ShopManager("InshopCollectionItemCompositeProvider");
				}
                return _SM;
			}
		}

        private string _Name;

        public override string UniqueID
		{
			get
			{
				return this.ID;
			}
		}

		[Bindable(true)]
		[Category("Data")]
    	[ParsingType(ParseType.RawString)] 
        public string Name
		{
			get
			{
				return _Name;
			}

			set
			{
				_Name = value;
			}
		}

        protected override void OnInit(EventArgs e)
        {
            // Children are built during init, before the base init runs, so a subclass's
            // CreateChildControls runs early and may already use SM.
            EnsureChildControls();
            base.OnInit(e);
        }
        
        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
		}

        protected string GetCollectionIdentity()
		{
			return SM.GetCollectionIdentity();
		}

		protected object DoProcessTag(string tagName, InShopModuleParametersTable parameters)
		{
			object result = string.Empty;
			string collectionIdentity = GetCollectionIdentity();
			// A non-empty identity scopes the tag to that collection; an empty string processes
			// the tag on its own, while a null identity takes the first branch.
			if (collectionIdentity != string.Empty)
				result = SM.ProcessTag(collectionIdentity, tagName, parameters);
			else
				result = SM.ProcessTag(tagName, parameters);

			return result;
		}

		// prevent begin and end tags generating
		public override void RenderBeginTag(HtmlTextWriter writer)
		{
		}

		public override void RenderEndTag(HtmlTextWriter writer)
		{
		}
	}
}
