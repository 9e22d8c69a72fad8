/*
 * TreeView base that, on every render, copies each non-null public property of the control into a
 * parameter table, asks the shop manager to process the tag named by TreeName, and turns a Tree
 * result into nodes. Any exception while loading or rendering is logged through the shop manager,
 * and the rest of the rendering is skipped. Subclasses must supply TreeName and GetTreeNodeName,
 * because the base versions throw.
 */
using System;
using System.Web.UI;
using System.Web.UI.WebControls;
using Quaretix.InShop.ShopManager;
using Quaretix.InShop.BusinessLayer;
using System.Reflection;

namespace Quaretix.InShop.Modules
{
	public class InshopBaseTree : TreeView
	{
		public virtual string TreeName
		{
			get
			{
				throw new Exception("Not defined treeName!");
			}
		}

		override protected void Render(HtmlTextWriter output)
		{
			try
			{
				// Nodes are loaded during rendering, just before the base TreeView writes them.
				GetTree();
				base.Render(output); 
			}
			catch (Exception err)
			{
				ShopManager.ShopManager.GetShopManagerForControl(this).LogToDB(err);
			}
		}

		protected void GetTree()
		{
			if (this.Page.GetType().GetInterface("Quaretix.InShop.ShopManager.IInShopBasePage") == null)
				throw new Exception("Control must be placed on IInShopBasePage control!");

			InShopModuleParametersTable tParams = null;

			// Reflection includes inherited TreeView properties, so every non-null public property
			// value is sent as a tag parameter under its property name.
			System.Reflection.PropertyInfo[] props = this.GetType().GetProperties();
			object value;
			foreach (System.Reflection.PropertyInfo pi in props)
			{
				value = pi.GetValue(this, null);
				if (value != null)
				{
					// The table is created only when the first non-null value is found, so the tag
					// receives null when every property is null.
					if (tParams == null) tParams = new InShopModuleParametersTable();
					tParams.Add(pi.Name, value);
				}
			}

			object tree = ((IInShopBasePage)this.Page).ShopManager.ProcessTag(TreeName, tParams);
			if (tree is Tree)
			{
				PopulateNodes((Tree)tree);
			}
		}
	

		private void PopulateNodes(Tree tree)
		{
			// Unlike the menu, the root tree itself becomes one expanded top node, and its
			// children are added beneath it.
			TreeNode node = CreateNode();
			node.Text = GetTreeNodeName(tree);
			node.Value = tree.Dataobject.PrimaryKey.ToString();
			node.Expanded = true;
			this.Nodes.Add(node);
			
			PopulateNodes(tree, node.ChildNodes); 
		}

		private void PopulateNodes(TreeItem treeItem, TreeNodeCollection treeNodes)
		{
			TreeNode node;
			TreeItem subItem;

			// Every descendant becomes an expanded node valued by its primary key; recursion
			// covers any depth.
			for (int i=0; i<treeItem.Count; i++)
			{
				subItem = treeItem.GetSubItem(i);
				
				node = CreateNode();
				node.Text = GetTreeNodeName(subItem);
				node.Value = subItem.Dataobject.PrimaryKey.ToString();
				node.Expanded = true;
				treeNodes.Add(node);

				PopulateNodes(subItem, node.ChildNodes);
			}
		}

		protected virtual string GetTreeNodeName(TreeItem treeItem)
		{
			throw new Exception("Not implemented function GetTreeNodeName!");
		}
	}
}
