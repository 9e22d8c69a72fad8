/*
 * A Label-based base control that replaces its text with the value the shop manager produces for a
 * tag named after the control's runtime class. OnInit forces CreateChildControls, which runs
 * ReadConfig, fetches tag parameters from the shop manager unless some were set, calls
 * DoProcessTag and stores the result as Text. Rendering writes that text bare, with no wrapping
 * element, and writes nothing when it is empty. Subclasses hook in through ReadConfig and
 * DoProcessTag, and can use GetConfigValue and the control search helpers. getProperties caches
 * reflected property lists per runtime type in a static dictionary shared by all instances.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Reflection;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using Quaretix.InShop.ShopManager;
using Quaretix.InShop.BusinessLayer;
using Quaretix.InShop.Misc.General;

namespace Quaretix.InShop.Modules
{
	/// <summary>
	/// Summary description for InShopBaseTagProvider.
	/// </summary>
	public class InShopBaseTagProvider : Label
	{
        /// <summary>
        /// Keyed by the concrete subclass type and shared across all instances and threads, so each
        /// read and write takes a lock on the dictionary itself.
        /// </summary>
        protected static Dictionary<Type, PropertyInfo[]> _propertiesList = new Dictionary<Type, PropertyInfo[]>();

        ShopManager.ShopManager _SM;
        string _property;
        InShopModuleParametersTable _Parameters = null;
        string _Config = string.Empty;

        bool _autoPostBack = false;
		
		public InShopBaseTagProvider()	{
        }

        public virtual ShopManager.ShopManager SM
        {
            get
            {
                // Resolved on first use and then reused for the lifetime of this control instance.
                if (_SM == null)
                {
                    _SM = ShopManager.ShopManager.GetShopManagerForControl(this);
                }
                return _SM;
            }
        }

        public InShopModuleParametersTable Parameters
        {
            get { return _Parameters; }
            set { _Parameters = value; }
        }

		[Bindable(false)]
		[Category("Data")]
		[NotParseable(true)]		
        public string Type
        {
            get
            {
                // The runtime subclass name, which is also the tag name CreateChildControls passes
                // to DoProcessTag.
                return this.GetType().Name;
            }
        }

		[Bindable(true)]
		[Category("Data")]
		[ParsingType(ParseType.Text)]
		public string Property
		{
			get{ return _property; }
			set{ _property = value; }
		}

        [Bindable(true)]
        [NotParseable(true)]
        public override string Text
        {
            get { return base.Text; }
            set { base.Text = value; }
        }

        [Bindable(true)]
        public string Config
        {
            get { return _Config; }
            set { _Config = value; }
        }

        [Bindable(true)]
        public virtual bool AutoPostBack
        {
            get { return _autoPostBack; }
            set { _autoPostBack = value; }
        }
		
		protected override void CreateChildControls()
		{
			try
			{
                ReadConfig();
                // Parameters assigned from outside before child creation take precedence;
                // otherwise they are fetched here.
                if (_Parameters == null) _Parameters = SM.GetTagParams(this);
                object data = DoProcessTag(this.GetType().Name, _Parameters);
                // Convert.ToString turns a null result into an empty string, so Render then writes
                // nothing.
                Text = Convert.ToString(data);
			}
			catch(Exception e)
			{
                // The error is recorded but not rethrown, so the page keeps rendering and Text
                // keeps whatever value it already had.
                SM.SetLastError(e);
			}
		}

        /// <summary>
        /// Empty overrides suppress the span element that Label would otherwise write around its
        /// content.
        /// </summary>
        public override void RenderBeginTag(HtmlTextWriter writer)
        { }
        public override void RenderEndTag(HtmlTextWriter writer)
        { }

        protected override void OnInit(EventArgs e)
        {
            // Running this in OnInit makes the tag processing happen before Load; the later call
            // in Render does nothing once the child controls have been created.
            EnsureChildControls();
            base.OnInit(e);
        }
        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
        }

        protected override void Render(HtmlTextWriter output)
        {
            EnsureChildControls();
            if (Text == null || Text == string.Empty)
                return;
            output.Write(Text);
        }

        protected virtual object DoProcessTag(string tagName, InShopModuleParametersTable parameters)
        {
            return SM.ProcessTag(tagName, parameters);
        }

        protected virtual void ReadConfig()
        {
        }

        /// <summary>
        /// The value is returned only when its runtime type equals Type exactly; for example, a
        /// stored Int64 requested as Int32, or a null, yields DefaultValue.
        /// </summary>
        protected object GetConfigValue(string Property, Type Type, object DefaultValue)
        {
            object result = SM.GetConfigValue(_Config, Property);
            if (result != null && result.GetType() == Type)
                return result;
            else
                return DefaultValue;
        }

        /// <summary>
        /// Starts with ctrl itself and walks the Parent chain, returning the first control whose ID
        /// equals id, or null once the top is passed.
        /// </summary>
        protected Control FindControlRecursiveUp(Control ctrl, string id)
        {
            if (ctrl == null)
                return null;
            if (ctrl.ID == id)
                return ctrl;
            else
            {
                return FindControlRecursiveUp(ctrl.Parent, id);
            }
        }

        /// <summary>
        /// IsSubclassOf is strict, so a control whose type is exactly RequestedBaseType does not
        /// match; only types derived from it do.
        /// </summary>
        protected Control FindControlRecursiveUp(Control ctrl, Type RequestedBaseType)
        {
            if (ctrl == null)
                return null;
            if (ctrl.GetType().IsSubclassOf(RequestedBaseType))
                return ctrl;
            else
            {
                return FindControlRecursiveUp(ctrl.Parent, RequestedBaseType);
            }
        }

        /// <summary>
        /// Depth-first search that checks container first and each child's ID before descending
        /// into it; container must not be null.
        /// </summary>
        protected Control FindControlRecursiveDown(Control container, string id)
        {
            Control ctrlLoop;
            if (container.ID == id)
                return container;
            else
            {
                foreach (Control ctrl in container.Controls)
                {
                    if (ctrl.ID == id)
                        return ctrl;
                    else if (ctrl.HasControls())
                    {
                        ctrlLoop = FindControlRecursiveDown(ctrl, id);
                        if (ctrlLoop != null && ctrlLoop.ID == id)
                            return ctrlLoop;
                    }
                }
                return null;
            }
        }

        /// <summary>
        /// Only the first property seen for a name is kept, and getProperties walks from the
        /// subclass upward, so a derived declaration hides a base property with the same name; the
        /// list keeps that same order.
        /// </summary>
        private static void appendProperties(Dictionary<string, PropertyInfo> table, List<PropertyInfo> list, PropertyInfo[] arr)
        {
            foreach (PropertyInfo pi in arr)
            {
                if (!table.ContainsKey(pi.Name))
                {
                    table.Add(pi.Name, pi);
                    list.Add(pi);
                }
            }
        }

        /// <summary>
        /// Returns the cached array for the runtime type, or null if none has been stored yet.
        /// </summary>
        private PropertyInfo[] getPropertyInfoList()
        {
            Type t = GetType();
            lock (_propertiesList)
            {
                if (_propertiesList.ContainsKey(t))
                    return _propertiesList[t];
                else 
                    return null;
            }
        }

        /// <summary>
        /// The cache lookup and the store are separate locks, so two threads can compute
        /// concurrently; the later store simply replaces an equivalent array.
        /// </summary>
        public virtual PropertyInfo[] getProperties()
        {
            PropertyInfo[] arrResult = getPropertyInfoList();
            if (arrResult != null)
                return arrResult;
			 

            Dictionary<string, PropertyInfo> dic = new Dictionary<string, PropertyInfo>();
            List<PropertyInfo> lst = new List<PropertyInfo>();

            PropertyInfo[] props = null;

            Type tp = GetType(), org = tp;
            do
            {
                props = tp.GetProperties(BindingFlags.Instance | BindingFlags.Public | BindingFlags.DeclaredOnly);
                appendProperties(dic, lst, props);
                // The walk stops at this class, so properties of Label and its bases are excluded,
                // and every control here derives from this class, so the loop always reaches it.
                if (tp == typeof(InShopBaseTagProvider))
                    break;
                tp = tp.BaseType;
            } while (true);

            PropertyInfo[] arr = lst.ToArray();
            lock (_propertiesList)
            {
                if (!_propertiesList.ContainsKey(org))
                    _propertiesList.Add(org, arr);
                else
                    _propertiesList[org] = arr;
            }
            return arr;
        }		
	}

}
