<%@ Control LinePragmas="false" %>
<h2>13. Counted options</h2>
<div class="box">radio buttons: <shop:CountedSelect Name="cr" Mode="radiobuttonlist" ItemsCountMask=" ({0})" runat="server" /></div>
<div class="box">check boxes: <shop:CountedSelect Name="cc" Mode="checkboxlist" runat="server" /></div>
<div class="box">combobox: <shop:CountedSelect Name="cb" Mode="combobox" runat="server" /></div>
