/*
 * Three list controls built on the standard ASP.NET list controls, each reporting its plain ID as
 * UniqueID so the rendered field name is the ID set by the caller rather than a container-prefixed
 * name. RadioList and CheckList also replace per-item rendering: each item becomes an input
 * followed by a label, wrapped in a span with "selected" and/or "flow" classes when needed. When
 * ShowCounts is on and DataSource is an InshopSelectTable, the row at the item's position supplies
 * a count that is written after the label, and an unselected item whose count is zero is disabled.
 * Both also override LoadViewState with an empty body, so no saved view state is restored into
 * them.
 */
using System;
using System.Web.UI;
using System.Web.UI.WebControls;
using Quaretix.InShop.BusinessLayer;
using Quaretix.InShop.Constants;

namespace Quaretix.InShop.Modules
{
	/// <summary>
	/// Summary description for Combo.
	/// </summary>
	public class Combo : DropDownList
	{
		/// <summary>
		/// Returning ID makes the name attribute, and the key used to look up posted data, equal to
		/// the bare ID.
		/// </summary>
		public override string UniqueID
		{
			get
			{
				return this.ID;
			}
		}

	}

	/// <summary>
	/// Summary description for RadioList.
	/// </summary>
	public class RadioList : RadioButtonList
	{
		public override string UniqueID
		{
			get
			{
				return this.ID;
			}
		}

        /// <summary>
        /// Turns on both the count text and the disabling of zero-count items; counts come only
        /// from an InshopSelectTable DataSource.
        /// </summary>
        public Boolean ShowCounts
        {
            get;
            set;
        }
        /// <summary>
        /// Format string whose {0} receives the item count; null or empty falls back to a span with
        /// class ItemsCount.
        /// </summary>
        public String ItemsCountMask
        {
            get;
            set;
        }

        /// <summary>
        /// Empty body with no base call, so view state saved for this list is not applied.
        /// </summary>
        protected override void LoadViewState(object savedState)
        {
        }

        protected override void RenderItem(ListItemType itemType, int repeatIndex, RepeatInfo repeatInfo, HtmlTextWriter writer)
        {
            string spanClass = string.Empty;
            bool closeSpan = false;

            if (Items[repeatIndex].Selected)
            {
                spanClass = "selected";
            }
            // A span is written when the layout is Flow or the item is selected: a selected item
            // in Flow layout gets class "selected flow", and an unselected item in Table layout
            // gets no span.
            if ((RepeatLayout == RepeatLayout.Flow) || (!string.IsNullOrEmpty(spanClass)))
            {
                if (RepeatLayout == RepeatLayout.Flow)
                {
                    if (!string.IsNullOrEmpty(spanClass))
                        spanClass += " ";
                    spanClass += "flow";
                }
                writer.WriteLine("<span class=\"" + spanClass + "\">");
                closeSpan = true;
            }
            writer.WriteBeginTag("input");
            writer.WriteAttribute("type", "radio");

            string innerId = ClientID + "_" + repeatIndex.ToString();
            // Every radio button shares ClientID as its name so the browser groups them, while
            // each id adds the index, for example "sizes_2".
            string innerName = ClientID;

            writer.WriteAttribute("name", innerName);
            writer.WriteAttribute("id", innerId);
            if (Items[repeatIndex].Selected)
                writer.WriteAttribute("checked", "checked");
            // The third argument HTML-encodes the value.
            writer.WriteAttribute("value", Items[repeatIndex].Value, true);
            // Selected items are never disabled even at zero count, since a disabled input would
            // not be posted.
            if (ShowCounts && !Items[repeatIndex].Selected)
            {
                int? itemsCount = getItemsCount(repeatIndex);
                // A null count (no select table) or any non-zero count leaves the item enabled.
                if ((itemsCount.HasValue) && (itemsCount.Value == 0))
                {
                    writer.WriteAttribute("disabled", "disabled");
                }
            }

            AttributeCollection itemAttributes;
            itemAttributes = Items[repeatIndex].Attributes;
            // Custom attributes set on the list item are copied onto the input after the standard
            // ones.
            foreach (string attributeName in itemAttributes.Keys)
            {
                writer.WriteAttribute(attributeName, itemAttributes[attributeName]);
            }

            writer.Write(">");

            writer.Write(string.Format("<label for=\"{0}\">", innerId));
            writer.Write(Items[repeatIndex].Text);
            writer.Write("</label>");

            if (ShowCounts)
            {
                if (DataSource != null && DataSource is InshopSelectTable)
                {
                    // Reads the table row at the same position as the list item, so the table and
                    // Items must line up.
                    InshopSelectTableItem itm = (DataSource as InshopSelectTable)[repeatIndex];
                    // int.MinValue marks "no count"; a count of 7 with the default mask renders
                    // <span class="ItemsCount">7</span>.
                    if (itm.ItemsCount > int.MinValue)
                    {
                        string mask = ItemsCountMask;
                        if (string.IsNullOrEmpty(mask))
                            mask = "<span class=\"ItemsCount\">{0}</span>";

                        writer.Write(string.Format(mask, itm.ItemsCount));
                    }
                }
            }
            writer.WriteLine("");
            if (closeSpan)
                writer.WriteLine("</span>");
        }

        /// <summary>
        /// Null when DataSource is not an InshopSelectTable; otherwise the count of the row at the
        /// item's position.
        /// </summary>
        private int? getItemsCount(int repeatIndex)
        {
            if (DataSource != null && DataSource is InshopSelectTable)
            {
                InshopSelectTableItem itm = (DataSource as InshopSelectTable)[repeatIndex];
                return itm.ItemsCount;
            }
            return null;
        }

    }

	/// <summary>
	/// Summary description for CheckList.
	/// </summary>
	public class CheckList : CheckBoxList
	{
        /// <summary>
        /// Empty body with no base call, so view state saved for this list is not applied.
        /// </summary>
        protected override void LoadViewState(object savedState)
        {
        }

		public override string UniqueID
		{
			get
			{
				return this.ID;
			}
		}
        public Boolean ShowCounts
        {
            get;
            set;
        }
        public String ItemsCountMask
        {
            get;
            set;
        }

        private int? getItemsCount(int repeatIndex)
        {
            if (DataSource != null && DataSource is InshopSelectTable)
            {
                InshopSelectTableItem itm = (DataSource as InshopSelectTable)[repeatIndex];
                return itm.ItemsCount;
            }
            return null;
        }

        /// <summary>
        /// Same markup as RadioList.RenderItem, except that the input is a checkbox with its own
        /// name.
        /// </summary>
        override protected void RenderItem(ListItemType itemType, int repeatIndex, RepeatInfo repeatInfo, HtmlTextWriter writer)
        {
            string spanClass = string.Empty;
            bool closeSpan = false;

            if (Items[repeatIndex].Selected)
            {
                spanClass = "selected";
            }
            if ((RepeatLayout == RepeatLayout.Flow) || (!string.IsNullOrEmpty(spanClass)))
            {
                if (RepeatLayout == RepeatLayout.Flow)
                {
                    if (!string.IsNullOrEmpty(spanClass))
                        spanClass += " ";
                    spanClass += "flow";
                }
                writer.WriteLine("<span class=\"" + spanClass + "\">");
                closeSpan = true;
            }

            writer.WriteBeginTag("input");
            writer.WriteAttribute("type", "checkbox");

            string innerId = ClientID + "_" + repeatIndex.ToString();
            // Each checkbox gets a name equal to its own id, such as "colors_0" and "colors_1", so
            // every item is posted under a separate field.
            string innerName = innerId;

            writer.WriteAttribute("name", innerName);
            writer.WriteAttribute("id", innerId);
            if (Items[repeatIndex].Selected)
                writer.WriteAttribute("checked", "checked");
            writer.WriteAttribute("value", Items[repeatIndex].Value, true);
            if (ShowCounts && !Items[repeatIndex].Selected)
            {
                int? itemsCount = getItemsCount(repeatIndex);
                if ((itemsCount.HasValue)&&(itemsCount.Value == 0))
                {
                    writer.WriteAttribute("disabled", "disabled");
                }
            }

            AttributeCollection itemAttributes;
            itemAttributes = Items[repeatIndex].Attributes;
            foreach (string attributeName in itemAttributes.Keys)
            {
                writer.WriteAttribute(attributeName, itemAttributes[attributeName]);
            }

            writer.Write(">");

            writer.Write(string.Format("<label for=\"{0}\">", innerId));
            writer.Write(Items[repeatIndex].Text);
            writer.Write("</label>");

            if (ShowCounts)
            {
                if (DataSource != null && DataSource is InshopSelectTable)
                {
                    InshopSelectTableItem itm = (DataSource as InshopSelectTable)[repeatIndex];
                    if (itm.ItemsCount > int.MinValue)
                    {
                        string mask = ItemsCountMask;
                        if (string.IsNullOrEmpty(mask))
                            mask = "<span class=\"ItemsCount\">{0}</span>";

                        writer.Write(string.Format(mask, itm.ItemsCount));
                    }
                }
            }
            writer.WriteLine("");
            if (closeSpan)
                writer.WriteLine("</span>");
        }
	}
}
