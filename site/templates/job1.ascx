<%@ Control LinePragmas="false" %>
<h2>1. Include a template</h2>
<div class="box">.ascx: <shop:IncludeTagProvider TemplatePath="part.ascx" runat="server" /></div>
<div class="box">.htm: <shop:IncludeTagProvider TemplatePath="part.htm" runat="server" /></div>
<div class="box">.gif: <shop:IncludeTagProvider TemplatePath="blank.gif" runat="server" /></div>
<div class="box">missing file: [<shop:IncludeTagProvider TemplatePath="missing.ascx" runat="server" />]</div>
<div class="box">this template again: [<shop:IncludeTagProvider TemplatePath="job1.ascx" runat="server" />]</div>
<div class="box">sendlink (left out with NoLog=1): [<shop:IncludeTagProvider TemplatePath="sendlink.ascx" runat="server" />]</div>
