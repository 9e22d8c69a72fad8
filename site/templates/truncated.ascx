<%@ Control LinePragmas="false" %>
<p>
  <b>Level</b> <i><shop:GetValue PropertyName="ActualLevelID" runat="server" /></i>
</p>
