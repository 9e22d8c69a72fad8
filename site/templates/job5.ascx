<%@ Control LinePragmas="false" %>
<h2>5. Value tags</h2>
<ul>
  <li>ActualLevelID: <shop:GetValue PropertyName="ActualLevelID" runat="server" /></li>
  <li>CurrectAction: <shop:GetValue PropertyName="CurrectAction" runat="server" /></li>
  <li>ActualPageIdentifier: <shop:GetValue PropertyName="ActualPageIdentifier" runat="server" /></li>
  <li>q: <shop:GetFormValue Property="q" runat="server" /></li>
  <li>a tag the ShopManager does not know: [<shop:InShopBaseTagProvider runat="server" />]</li>
</ul>
