<%@ Control LinePragmas="false" %>
<h2>11. Simple repeater</h2>
<shop:SimpleRepeater RepeatCount="3" runat="server">
  <HeaderTemplate><ul class="box"></HeaderTemplate>
  <ItemTemplate><li>item <%# Container.Index %> of <%# Container.Total %></li></ItemTemplate>
  <AlternatingItemTemplate><li><b>item <%# Container.Index %> of <%# Container.Total %></b></li></AlternatingItemTemplate>
  <FooterTemplate></ul></FooterTemplate>
</shop:SimpleRepeater>
<p>ItemSet="2,4":</p>
<shop:SimpleRepeater ItemSet="2,4" runat="server">
  <ItemTemplate><div class="box">item <%# Container.Index %> of <%# Container.Total %></div></ItemTemplate>
</shop:SimpleRepeater>
