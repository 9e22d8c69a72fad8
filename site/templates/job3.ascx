<%@ Control LinePragmas="false" %>
<h2>3. Truncated include</h2>
<pre class="box"><shop:IncludeTagProvider TemplatePath="truncated.ascx" Truncate="true" runat="server" /></pre>
