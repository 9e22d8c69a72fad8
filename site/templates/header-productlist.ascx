<%@ Control LinePragmas="false" %>
<div class="box">InShop &middot; <a href="/Default.aspx">home</a> &middot; header of the layout <b>productlist</b></div>
