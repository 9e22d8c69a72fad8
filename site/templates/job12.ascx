<%@ Control LinePragmas="false" %>
<h2>12. Select lists of the sub-levels</h2>
<div class="box">combobox: <shop:MultiSelect Name="lvl" Mode="combobox" OnChange="this.form.submit()" runat="server" /></div>
<div class="box">checkboxlist: <shop:MultiSelect Name="lvlc" Mode="checkboxlist" ListStyle="horizontal" runat="server" /></div>
<div class="box">radiobuttonlist: <shop:MultiSelect Name="lvlr" Mode="radiobuttonlist" runat="server" /></div>
