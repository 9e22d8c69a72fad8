<%@ Control LinePragmas="false" %>
<h2>10. Evaluate</h2>
<ul>
  <li>ActualLevelID = 4: <shop:EvaluateTagProvider Parameter1="<shop:GetValue PropertyName='ActualLevelID' runat='server' />" Operator="=" Parameter2="4" runat="server" /></li>
  <li>ActualLevelID != 4: <shop:EvaluateTagProvider Parameter1="<shop:GetValue PropertyName='ActualLevelID' runat='server' />" Operator="!=" Parameter2="4" runat="server" /></li>
  <li>5 &lt; 10: <shop:EvaluateTagProvider Parameter1="5" Operator="<" Parameter2="10" runat="server" /></li>
  <li>abc = ABC: <shop:EvaluateTagProvider Parameter1="abc" Operator="=" Parameter2="ABC" runat="server" /></li>
  <li>Expression "false": <shop:EvaluateTagProvider Expression="false" runat="server" /></li>
  <li>q is empty: <shop:EvaluateTagProvider Empty="<shop:GetFormValue Property='q' runat='server' />" runat="server" /></li>
  <li>FileExists ~/templates/job10.ascx: <shop:EvaluateTagProvider FileExists="~/templates/job10.ascx" runat="server" /></li>
  <li>FileExists ~/templates/none.ascx: <shop:EvaluateTagProvider FileExists="~/templates/none.ascx" runat="server" /></li>
  <li>unknown operator "~": <shop:EvaluateTagProvider Parameter1="1" Operator="~" Parameter2="1" runat="server" /></li>
</ul>
