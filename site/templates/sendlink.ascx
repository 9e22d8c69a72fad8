<%@ Control LinePragmas="false" %>
<i>sendlink.ascx</i>
