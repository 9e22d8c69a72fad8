<%@ Control LinePragmas="false" %>
<h2>2. Include by layout position</h2>
<p>The header above is the HeaderBottom template and the footer below the FooterTop template
of the layout of page <b><shop:GetValue PropertyName="ActualPageIdentifier" runat="server" /></b>.</p>
