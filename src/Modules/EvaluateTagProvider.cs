using System;
using System.ComponentModel;
using System.Web.UI.WebControls;
using System.Web.UI;
using Quaretix.InShop.GlobalConstants;
using Quaretix.InShop.ShopManager;
using ModuleInterface;
using System.Reflection;
using System.Collections.Generic;


namespace Quaretix.InShop.Modules
{
    /// <summary>
    /// Renders the value of one tag expression with no wrapping element. Parsed children feed
    /// Expression through AddParsedSubObject.
    /// </summary>
    [ParseChildren(true), ControlBuilder(typeof(EvaluateControlBuilder))]
    public class EvaluateTagProvider : WebControl {
        /// <summary>
        /// While true and the tag is not partially evaluated, an Expression is converted to bool.
        /// Derived tags may clear it to keep the text.
        /// </summary>
        protected bool _boolResult = true;

        private string _parameter1;
        private string _parameter2;
        private string _empty;
        private string _operator;
        private string _expression;
        private string _method;
        private string _params;
        private string _fileexists;
        private Quaretix.InShop.ShopManager.ShopManager _SM = null;


        [Bindable(true), Category("Data")]
        public string Empty {
            get { return _empty; }
            set { _empty = value; }
        }

        [Bindable(true), Category("Data")]
        public string Parameter1 {
            get { return _parameter1; }
            set { _parameter1 = value; }
        }

        [Bindable(true), Category("Data")]
        public string Parameter2 {
            get { return _parameter2; }
            set { _parameter2 = value; }
        }


        [Bindable(true), Category("Data"), NotParseable(true)]
        public string Operator {
            set { _operator = value; }
            get { return _operator; }
        }


        [Bindable(true), Category("Data"), NotParseable(true)]
        public string Method {
            set { _method = value; }
            get { return _method; }
        }

        [Bindable(true), Category("Data"), ParsingType(ParseType.Object)]
        public string FileExists {
            set { _fileexists = value; }
            get { return _fileexists; }
        }


        [Bindable(true), Category("Data"), ParsingType(ParseType.Object)]
        public string Params {
            set { _params = value; }
            get { return _params; }
        }

        [Bindable(true), Category("Data"), ParsingType(ParseType.Text)]
        public string Expression {
            set { _expression = value; }
            get { return _expression; }
        }


        /// <summary>
        /// When set, an Expression is passed on as text instead of being converted to bool.
        /// </summary>
        public bool IsPartiallyEvaluated { get; set; }

        public Quaretix.InShop.ShopManager.ShopManager SM {
            get {
                // Looked up once per instance and kept.
                if (_SM == null) {
                    _SM = Quaretix.InShop.ShopManager.ShopManager.GetShopManagerForControl(this);
                }
                return _SM;
            } 
        }

        public override void RenderBeginTag(HtmlTextWriter writer) {
            // không in ra nút begin tag 
        }

        public override void RenderEndTag(HtmlTextWriter writer) {
            // không in ra nút endtag
        }

        protected override void RenderContents(HtmlTextWriter writer) {
            base.RenderContents(writer);
        }

        /// <summary>
        /// The content is built at Init, so it exists before Load and any event handling reads it.
        /// </summary>
        protected override void OnInit(EventArgs e) {
            this.EnsureChildControls();
            base.OnInit(e);

        }
        protected override void OnLoad(EventArgs e) {
            base.OnLoad(e);
        }



        /// <summary>
        /// Any read of Controls builds the content first, so code in Load or DataBinding sees it.
        /// </summary>
        public override ControlCollection Controls {
            get {
                // Đảm bảo khởi tạo nội dung của control (CreateChildControls) 
                // lần đầu tiên mới truy cập thuộc tính này 
                // có thể gọi trong OnLoad, OnDataDinding rồi truy cập tới Controls (xét PostBack)
                this.EnsureChildControls();
                return base.Controls;
            }
        }

        protected override void Render(HtmlTextWriter writer) {
            // Bảo đảm khi Render nội dung sẽ được khởi tạo (đồng bộ với Controls)
            this.EnsureChildControls();
            base.Render(writer);
        }

        protected override void CreateChildControls() {
            
            // Rebuilding starts from an empty collection, so repeated creation never doubles the
            // output.
            this.Controls.Clear();

            try {
                // khởi tạo các biến cần thiết bởi các lớp kế thừa
                ReadConfig();

                // Lấy các tham số khởi tạo cần thiết cho taghelper, xử lý sub tag
                // sm và tham số thường xuyên sử dụng
                InShopModuleParametersTable inshopParams = SM.GetTagParams(this);

                // Tạo tham số khởi tạo để truyền cho ShopManager.ProcessTag
                // tham số thi hành 
                object tagResult = null;

                // Precedence is DefaultText, then DefaultChecked, then Expression, then Empty.
                // Only when none of them is given does ShopManager.ProcessTag run under this
                // class's name.
                if (inshopParams.Contains("DefaultText")) {
                    tagResult = SM.ConvertToSystemType(inshopParams["DefaultText"], typeof(string));
                } else if (inshopParams.Contains("DefaultChecked")) {
                    tagResult = SM.ConvertToSystemType(inshopParams["DefaultChecked"], typeof(bool));
                } else if (inshopParams.Contains("Expression")) {
                    string expression = inshopParams["Expression"].ToString();
                    if (this._boolResult && !this.IsPartiallyEvaluated) {
                        tagResult = SM.ConvertToSystemType(expression, typeof(bool));
                    } else {
                        // Có parameters cho expression
                        tagResult = expression;
                    }
                } else {
                    if (inshopParams.Contains("Empty")) {
                        // True for an empty value and false otherwise, so Empty="" renders True.
                        tagResult = string.IsNullOrEmpty(inshopParams["Empty"].ToString()) ? true : false;
                    } else {
                        // tất cả không có đều kiểm tra operator
                        tagResult = SM.ProcessTag(this.GetType().Name, inshopParams);
                    }
                }

                this.ProcessTagResult(tagResult);
            } catch (Exception e) {
                // A failure is logged and its message rendered HTML-encoded in place of the value,
                // so one bad tag doesn't stop the page.
                SM.LogToDB(e);
                LiteralControl ltl = new LiteralControl(System.Web.HttpUtility.HtmlEncode(e.Message));
                this.Controls.Add(ltl);
                ltl = new LiteralControl(this.Expression);
                this.Controls.Add(ltl);
            }
        }

        /// <summary>
        /// Xử lý kết quả đánh giá
        /// </summary>
        /// <param name="tagResult"></param>
        protected virtual void ProcessTagResult(object tagResult) {
            // Null becomes an empty string; a bool renders as True or False.
            LiteralControl ltl = new LiteralControl(Convert.ToString(tagResult));
            this.Controls.Add(ltl);
        }

        protected override void AddParsedSubObject(object obj) {
            // Only ExpressionContent is kept. The last one wins, and other parsed children are
            // dropped.
            if (obj is ExpressionContent) this._expression = ((ExpressionContent)obj).Text;
        }


        #region Properties lọc các giá trị trả về
        protected static Dictionary<Type, PropertyInfo[]> _propertiesList = new Dictionary<Type, PropertyInfo[]>();
        /// <summary>
        /// A property already met by name in a more derived type is skipped, so derived
        /// declarations win. Controls, SM and Browsable(false) properties are left out.
        /// </summary>
        static void appendProperties(Dictionary<string, PropertyInfo> table, List<PropertyInfo> list, PropertyInfo[] arr) {
            foreach (PropertyInfo p in arr) {
                if (table.ContainsKey(p.Name)) continue;
                if (p.Name == "Controls" || p.Name == "SM") continue;
                bool browsable = true;
                // bỏ qua các attribute ko cho bind, chỉ xử lý các property cho hiển thị.
                var attrs = p.GetCustomAttributes(typeof(BrowsableAttribute), true);
                if (attrs != null && attrs.Length > 0) {
                    var a = attrs[0] as BrowsableAttribute;
                    browsable = a.Browsable;
                }

                if (browsable && p.Name != "Controls" && p.Name != "SM") {
                    table.Add(p.Name, p);
                    list.Add(p);
                }
            }

        }
        /// <summary>
        /// Lấy property từ dictionary cache
        /// </summary>
        /// <returns></returns>
        PropertyInfo[] getPropertyInfoList() {
            Type t = this.GetType();

            // The cache is shared by all instances, and every read and write locks it.
            lock (_propertiesList) {
                if (_propertiesList.ContainsKey(t)) return _propertiesList[t];
                else return null;
            }
        }

        public virtual PropertyInfo[] getProperties() {

            // Thử lấy từ cache danh sách property của kiểu đối tượng
            PropertyInfo[] result = this.getPropertyInfoList();
            if (result != null) return result;

            Dictionary<string, PropertyInfo> table = new Dictionary<string, PropertyInfo>();
            List<PropertyInfo> list = new List<PropertyInfo>();
            PropertyInfo[] arr = null;

            // duyệt lấy kiểu dẫn xuất
            var type = this.GetType();

            var mytype = type;
            // Collects declared-only properties per level, from the runtime type up to
            // EvaluateTagProvider. Every instance derives from it, so the loop always ends.
            while (true) {
                arr = type.GetProperties(BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public);
                appendProperties(table, list, arr);
                if (type == typeof(EvaluateTagProvider)) break;
                type = type.BaseType;
            }

            result = list.ToArray();

            // Two threads may both build the list; the later result replaces the earlier one.
            lock (_propertiesList) {
                if (!_propertiesList.ContainsKey(mytype))
                    _propertiesList.Add(mytype, result);
                else
                    // cập nhật nếu đã có thay vì thêm mới
                    _propertiesList[mytype] = result;
            }

            return result;
        }


        #endregion

        /// <summary>
        /// Đọc các tham số cấu hình, operator
        /// </summary>
        protected virtual void ReadConfig() {
            // The operator defaults to "=" when the markup gives none.
            if (this._operator == null) this._operator = "=";
        }

    }
}
