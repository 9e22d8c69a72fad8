<%@ Page Language="C#" Inherits="Quaretix.InShop.ShopManager.ShopBasePage" %>
<%@ Import Namespace="Quaretix.InShop.Modules" %>
<script runat="server">
// the body is the template of the job asked for (?Job=N), else home.ascx
protected override void OnPreInit(EventArgs e)
{
    int job;
    Body.TemplatePath = int.TryParse(Request.QueryString["Job"], out job) && job > 0 ? "job" + job + ".ascx" : "home.ascx";
    base.OnPreInit(e);
}

protected override void OnLoad(EventArgs e)
{
    base.OnLoad(e);
    // breadcrumbs: the shop's tag parameters ("Infrastructure") and the options of the crumbs
    InShopModuleParametersTable parameters = ShopManager.GetTagParams(Crumbs);
    parameters["WithHome"] = "true";
    parameters["HomeTitle"] = "Home";
    parameters["LevelWithPicture"] = true;
    InshopSiteMapProvider provider = new InShopSite.ShopSiteMapProvider(parameters);
    provider.BuildSiteMap(); // SiteMapPath asks for CurrentNode first, which does not build the crumbs
    Crumbs.Provider = provider;
    BindRepeaters(this);
}

// <%# Container.Index %> in a SimpleRepeater's templates needs a DataBind
static void BindRepeaters(Control control)
{
    foreach (Control child in control.Controls)
    {
        if (child is SimpleRepeater)
            child.DataBind();
        else
            BindRepeaters(child);
    }
}
</script>
<!DOCTYPE html>
<html>
<head runat="server">
  <title>InShop</title>
  <style>body { font-family: sans-serif; } .box { border: 1px solid #ccc; padding: 4px; margin: 4px 0; }</style>
</head>
<body>
<form runat="server">
  <asp:SiteMapPath ID="Crumbs" SkipLinkText="" runat="server" />
  <shop:IncludeTagProvider TemplatePosition="HeaderBottom" runat="server" />
  <shop:IncludeTagProvider ID="Body" runat="server" />
  <shop:IncludeTagProvider TemplatePosition="FooterTop" runat="server" />
</form>
</body>
</html>
