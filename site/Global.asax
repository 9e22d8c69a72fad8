<%@ Application Language="C#" %>
<%@ Import Namespace="System.Text.RegularExpressions" %>
<script runat="server">
// a friendly URL, "~/level/N/name.aspx" or "~/product/N/name.aspx", runs as the native shop URL
static readonly Regex FriendlyUrl = new Regex(@"^~/(level|product)/(\d+)/[^/]+\.aspx$", RegexOptions.IgnoreCase);

void Application_BeginRequest(object sender, EventArgs e)
{
    if (!Quaretix.InShop.Modules.FriendlyURLManagerAccessor.Current.Enabled)
        return;
    Match m = FriendlyUrl.Match(Request.AppRelativeCurrentExecutionFilePath);
    if (!m.Success)
        return;
    string query = (m.Groups[1].Value.ToLower() == "level" ? "Action=DoChangeLevel&Level=" : "Action=DoViewProductDetail&ProductID=") + m.Groups[2].Value;
    if (Request.Url.Query.Length > 1)
        query += "&" + Request.Url.Query.Substring(1);
    // false: links in the page stay relative to the friendly URL the browser shows
    Context.RewritePath("~/Default.aspx", "", query, false);
}
</script>
