<%@ Control LinePragmas="false" %>
<div class="box">InShop &middot; <a href="/Default.aspx">home</a> &middot; header of the layout <b>default</b></div>
