<%@ Control LinePragmas="false" %>
<h2>14. Menu</h2>
<shop:LevelMenu StaticDisplayLevels="3" SkipLinkText="" runat="server">
  <Header><b>Levels</b></Header>
</shop:LevelMenu>
