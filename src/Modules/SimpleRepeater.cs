/*
 * Repeats its templates a set number of times without any data source: a header, the items, then a
 * footer, each inside a SimpleRepeaterItem that exposes an Index and the Total. RepeatCount and
 * ItemSet are strings kept in view state. When ItemSet is set, it is a comma-separated list of
 * 1-based item numbers that replaces RepeatCount and chooses which numbers appear.
 * AlternatingItemTemplate, when present, is used for even item numbers. The control writes no tags
 * of its own, and DataBind builds the children first so bindings inside the templates are
 * evaluated.
 */
using System;
using System.Web.UI;
using System.Web.UI.WebControls;
using Quaretix.InShop.ShopManager;

namespace Quaretix.InShop.Modules
{
    [ParseChildren(true)]
    [PersistChildren(true)]
    public class SimpleRepeater : WebControl, INamingContainer
    {
        private ShopManager.ShopManager _SM;

        public SimpleRepeater()
        {
        }

        public ShopManager.ShopManager SM
        {
            get
            {
                if (_SM == null)
                {
                    // Looked up on first use and cached for the control's lifetime.
                    _SM = ShopManager.ShopManager.GetShopManagerForControl(this);
                }
                return _SM;
            }
        }

        public string RepeatCount
        {
            get { return (string)ViewState["RepeatCount"]; }
            set { ViewState["RepeatCount"] = value; }
        }

        public string ItemSet
        {
            get { return (string)ViewState["ItemSet"]; }
            set { ViewState["ItemSet"] = value; }
        }

        ITemplate headerTemplate;
        [TemplateContainer(typeof(SimpleRepeaterItem))]
        public ITemplate HeaderTemplate
        {
            get { return headerTemplate; }
            set { headerTemplate = value; }
        }

        ITemplate itemTemplate;
        [TemplateContainer(typeof(SimpleRepeaterItem))]
        public ITemplate ItemTemplate
        {
            get { return itemTemplate; }
            set { itemTemplate = value; }
        }

        ITemplate alternatingItemTemplate;
        [TemplateContainer(typeof(SimpleRepeaterItem))]
        public ITemplate AlternatingItemTemplate
        {
            get { return alternatingItemTemplate; }
            set { alternatingItemTemplate = value; }
        }

        ITemplate footerTemplate;
        [TemplateContainer(typeof(SimpleRepeaterItem))]
        public ITemplate FooterTemplate
        {
            get { return footerTemplate; }
            set { footerTemplate = value; }
        }

        protected override System.Web.UI.ControlCollection CreateControlCollection()
        {
            return base.CreateControlCollection();
        }

        public override void RenderBeginTag(HtmlTextWriter writer)
        {
        }

        public override void RenderEndTag(HtmlTextWriter writer)
        {
        }

        protected override void CreateChildControls()
        {
            InShopModuleParametersTable responseParams = SM.GetTagParams(this);

            int count;
            // A missing or non-numeric RepeatCount gives 5; "0" or a negative value leaves count
            // at zero or below, so no children are built.
            if (!Int32.TryParse(RepeatCount, out count))
                count = 5;   // default value

            int[] itemsToShow = null;
            if (!String.IsNullOrEmpty(ItemSet))
            {
                // ItemSet "2,5, 7" becomes [1,4,6] through StringToInt32 (surrounding spaces are
                // accepted), and count becomes 3; a non-numeric entry becomes -1.
                string[] itemNumbers = ItemSet.Trim().Split(',');
                itemsToShow = Array.ConvertAll<string, int>(itemNumbers, StringToInt32);
                count = itemsToShow.Length;
            }

            Controls.Clear();
            // Without an ItemTemplate, not even the header or footer is created.
            if (count > 0 && itemTemplate != null)
            {
                if (headerTemplate != null)
                {
                    // The header always gets Index 0 and the full count as Total.
                    var item = new SimpleRepeaterItem(0, count);
                    headerTemplate.InstantiateIn(item);
                    Controls.Add(item);
                }
                if (itemsToShow == null)
                {
                    for (int i = 0; i < count; i++)
                    {
                        // i is zero-based, so Index runs from 1 to count, and odd i (the 2nd, 4th
                        // and so on) uses the alternating template.
                        var item = new SimpleRepeaterItem(i + 1, count);

                        if ((i % 2 == 1) && (alternatingItemTemplate != null))
                        {
                            alternatingItemTemplate.InstantiateIn(item);
                        }
                        else
                        {
                            itemTemplate.InstantiateIn(item);
                        }

                        Controls.Add(item);
                    }
                }
                else
                {
                    foreach (var itemId in itemsToShow)
                    {
                        // Alternation follows the item number, not the position: ItemSet "2,5"
                        // gives Index 2 with the alternating template, then Index 5 with the
                        // regular one.
                        var item = new SimpleRepeaterItem(itemId + 1, count);

                        if ((itemId % 2 == 1) && (alternatingItemTemplate != null))
                        {
                            alternatingItemTemplate.InstantiateIn(item);
                        }
                        else
                        {
                            itemTemplate.InstantiateIn(item);
                        }

                        Controls.Add(item);
                    }
                }

                if (footerTemplate != null)
                {
                    // The footer's Index equals count, the same as the last item in the plain
                    // loop; with count 5 the footer has Index 5.
                    var item = new SimpleRepeaterItem(count, count);
                    footerTemplate.InstantiateIn(item);
                    Controls.Add(item);
                }
            }
            base.CreateChildControls();
        }

        /// <summary>
        /// Turns a 1-based number into a zero-based one: "3" gives 2, while "0" and "x" both give
        /// -1.
        /// </summary>
        public static int StringToInt32(string str)
        {
            if (!Int32.TryParse(str, out var number))
                number = 0;

            return number-1;
        }

        public override void DataBind()
        {
            // Children are created before binding, so expressions in the instantiated templates
            // are evaluated in the same pass.
            EnsureChildControls();
            base.DataBind();
        }
    }
}
