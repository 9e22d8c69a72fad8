<%@ Control LinePragmas="false" %>
<div class="box">footer (FooterTop) of page <shop:GetValue PropertyName="ActualPageIdentifier" runat="server" /></div>
