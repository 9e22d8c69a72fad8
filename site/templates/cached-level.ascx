<%@ Control LinePragmas="false" %>
cached-level.ascx (one copy per level) for level <shop:GetValue PropertyName="ActualLevelID" runat="server" />, rendered at <%= DateTime.Now.ToString("HH:mm:ss.fff") %>
