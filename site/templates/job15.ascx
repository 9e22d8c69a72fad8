<%@ Control LinePragmas="false" %>
<h2>15. Tree</h2>
<shop:LevelTree SkipLinkText="" runat="server" />
