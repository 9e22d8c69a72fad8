/*
 * Selection control that processes a tag named after its own runtime class, expects an
 * InshopSelectTable back, and builds a Combo, CheckList or RadioList that the shop manager fills
 * from that table. Mode picks the list kind, a ListStyle of "horizontal" lays the checkbox or
 * radio list out horizontally, and OnChange becomes an onchange attribute. An error from tag
 * processing is passed to SetLastError and leaves the control with no child list.
 */
using System;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.ComponentModel;

namespace Quaretix.InShop.Modules
{
	public class MultiSelect : InshopCollectionItemCompositeProvider
	{
        private string _Mode = "radiobuttonlist";
        private string _ListStyle = "vertical";
        private string _OnChange = string.Empty;

		[Bindable(true)]
		[Category("Appearance")]
		[NotParseable(true)] 
		public string Mode
		{
			get
            {
				return _Mode;
			}

			set
			{
                _Mode = value;
			}
		}

		[Bindable(true)]
		[Category("Appearance")]
		[NotParseable(true)] 
		public string ListStyle
		{
			get
            {
				return _ListStyle;
			}

			set
			{
                _ListStyle = value;
			}
		}

        [Bindable(true)]
		[Category("Data")]
		[NotParseable(true)]
		public string OnChange
		{
			get
            {
				return _OnChange;
			}

			set
			{
                _OnChange = value;
			}
		}

		protected override void CreateChildControls()
		{
            InshopSelectTable selectTable = null;
            Combo combo = null;
			RadioList radioList = null;
			CheckList checkList = null;

			try
			{
                // Uses GetType().Name, so a subclass processes a tag named after the subclass; a
                // result that is not a select table throws an InvalidCastException, which the
                // catch below handles.
                selectTable = (InshopSelectTable)DoProcessTag(this.GetType().Name, SM.GetTagParams(this));
			}
			catch (Exception exc)
			{
				SM.SetLastError(exc);
			}

			if (selectTable != null)
			{
				// Case-insensitive; any value other than "combobox" or "checkboxlist", including
				// the default, gives a radio list.
				switch (_Mode.ToLower())
				{
					case "combobox":
						combo = new Combo();
                        SM.FillDataBoundControl(this.Name, combo, selectTable);
						break;

					case "checkboxlist":
						checkList = new CheckList();
                        SM.FillDataBoundControl(this.Name, checkList, selectTable);
						// Only an exact case-insensitive "horizontal" changes the direction;
						// ListStyle has no effect on the combobox.
						if (_ListStyle.ToLower().CompareTo("horizontal") == 0)
							checkList.RepeatDirection = RepeatDirection.Horizontal;
						break;

					default:
						radioList = new RadioList();
                        SM.FillDataBoundControl(this.Name, radioList, selectTable);
                        if (_ListStyle.ToLower().CompareTo("horizontal") == 0)
							radioList.RepeatDirection = RepeatDirection.Horizontal;
						break;
				}
			}
			if (combo != null)
			{
				// The child's ID is Name, and because Combo reports its ID as UniqueID, Name also
				// becomes the posted field name.
				combo.ID = this.Name;
				if (this.OnChange != string.Empty)
					combo.Attributes["onchange"] = this.OnChange;
				this.Controls.Add(combo);
			}
			if (radioList != null)
			{
				radioList.ID = this.Name;
				if (this.OnChange != string.Empty)
					radioList.Attributes["onchange"] = this.OnChange;
				this.Controls.Add(radioList);
			}
			if (checkList != null)
			{
				checkList.ID = this.Name;
				if (this.OnChange != string.Empty)
					checkList.Attributes["onchange"] = this.OnChange;
				this.Controls.Add(checkList);
			}

			base.CreateChildControls();
		}

		protected override void Render(HtmlTextWriter writer)
		{
			EnsureChildControls();

			base.Render(writer);
		}

    }

}
