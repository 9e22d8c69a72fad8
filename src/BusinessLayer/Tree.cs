/*
 * Holds a tree of business objects: each TreeItem wraps one object and its ordered children,
 * BusinessCore.GetLevelTree fills it, and Tree is the root item.
 */
using System.Collections.Generic;

namespace Quaretix.InShop.BusinessLayer
{
    public class TreeItem
    {
        internal readonly List<TreeItem> SubItems = new List<TreeItem>();

        internal TreeItem(BaseBusinessObject dataobject)
        {
            Dataobject = dataobject;
        }

        public BaseBusinessObject Dataobject { get; private set; }

        public int Count
        {
            get { return SubItems.Count; }
        }

        public TreeItem GetSubItem(int index)
        {
            return SubItems[index];
        }
    }

    public class Tree : TreeItem
    {
        internal Tree(BaseBusinessObject root) : base(root)
        {
        }
    }
}
