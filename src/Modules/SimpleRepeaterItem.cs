/*
 * Naming container for one instantiated repeater template, holding its index and the total count
 * for binding expressions, and rendering only its children without any wrapper tag.
 */
using System;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace Quaretix.InShop.Modules
{
    public class SimpleRepeaterItem : WebControl, INamingContainer
    {
        int index, total;

        public int Index
        {
            get { return index; }
        }

        public int Total
        {
            get { return total; }
        }

        /// <summary>
        /// Both values are fixed at construction; the header gets 0, items get their 1-based
        /// number, and the footer gets the total.
        /// </summary>
        public SimpleRepeaterItem(int itemIndex, int totalCount)
        {
            index = itemIndex;
            total = totalCount;
        }

        public override void RenderBeginTag(HtmlTextWriter writer)
        {
        }

        public override void RenderEndTag(HtmlTextWriter writer)
        {
        }
    }
}
