<%@ Control LinePragmas="false" %>
<i>part.ascx, level <shop:GetValue PropertyName="ActualLevelID" runat="server" /></i>
