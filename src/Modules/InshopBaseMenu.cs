/*
 * Menu base that fills its items from a tree the shop manager returns for the tag named by
 * MenuName, and puts an optional Header template's controls into the control collection.
 * Subclasses must override MenuName, SetUrl and GetTreeNodeName, because the base versions throw.
 * Reading Controls triggers child creation, which clears the collection, loads the menu items and
 * then instantiates the header.
 */
using System;
using System.ComponentModel;
using System.Web.UI;
using System.Web.UI.WebControls;
using Quaretix.InShop.ShopManager;
using Quaretix.InShop.BusinessLayer;

namespace Quaretix.InShop.Modules
{
	public class InshopBaseMenu : Menu, INamingContainer
	{
		private Container	_HeaderContainer	= null;
		private ITemplate	_Header				= null;

		public virtual string MenuName
		{
			get
			{
				throw new Exception("Nod defined treeName!");
			}
		}

		public virtual string SetUrl(TreeItem item)
		{
			throw new Exception("Nod defined setUrl!");
		}

		[DefaultValue(null)]
		[PersistenceMode(PersistenceMode.InnerProperty)]
		[Browsable(false)]
		public ITemplate Header
		{
			get 
			{
				return _Header;
			}
			set
			{
				_Header = value;
			}
		}

		/// <summary>
		/// Reading the collection forces CreateChildControls, so the menu is loaded on first access
		/// to Controls.
		/// </summary>
		public override ControlCollection Controls
		{
			get
			{
				EnsureChildControls();
				return base.Controls;
			}
		}

		protected override void CreateChildControls()
		{
			Controls.Clear();
            GetMenu();

			if (_Header != null)
			{
				_HeaderContainer = new Container();
				_Header.InstantiateIn(_HeaderContainer);
				Controls.Add(_HeaderContainer);
			}

			base.CreateChildControls();
		}

		protected void GetMenu()
		{
			// The page is checked by the interface's full name before the cast; any other page
			// type raises an exception.
			if (this.Page.GetType().GetInterface("Quaretix.InShop.ShopManager.IInShopBasePage") == null)
				throw new Exception("Control must be placed on IInShopBasePage control!");

			object tree = ((IInShopBasePage)this.Page).ShopManager.ProcessTag(MenuName, ((IInShopBasePage)this.Page).ShopManager.GetTagParams(this));
			// A result that is not a Tree leaves the menu without items.
			if (tree is Tree)
			{
				PopulateNodes((Tree)tree);
			}
		}

		private void PopulateNodes(Tree tree)
		{
			PopulateNodes(tree, this.Items); 
		}

		private void PopulateNodes(TreeItem treeItem, MenuItemCollection menuItems)
		{
			MenuItem item;
			TreeItem subItem;

			// Only the root's children become top-level items; each item's value is the data
			// object's primary key, and recursion builds nested items to any depth.
			for (int i=0; i<treeItem.Count; i++)
			{
				subItem = treeItem.GetSubItem(i);

				item = new MenuItem();
				item.Text = GetTreeNodeName(subItem);
				item.Value = subItem.Dataobject.PrimaryKey.ToString();
				item.NavigateUrl = SetUrl(subItem);
				menuItems.Add(item);

				PopulateNodes(subItem, item.ChildItems);
			}
		}

		protected virtual string GetTreeNodeName(TreeItem treeItem)
		{
			throw new Exception("Not implemented function GetTreeNodeName!");
		}
	}
}
