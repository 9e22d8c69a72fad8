<%@ Control LinePragmas="false" %>
<h2>4. Cached include</h2>
<div class="box"><shop:IncludeTagProvider TemplatePath="cached.ascx" CachingEnabled="true" runat="server" /></div>
<div class="box"><shop:IncludeTagProvider TemplatePath="cached-level.ascx" CachingEnabled="true" CachingForLevel="true" MaxCachedVersions="1" runat="server" /></div>
