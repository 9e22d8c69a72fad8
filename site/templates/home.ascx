<%@ Control LinePragmas="false" %>
<h1>InShop</h1>
<p>Jobs of the tag controls:
<a href="/Default.aspx?Job=1">1</a> <a href="/Default.aspx?Job=2">2</a> <a href="/Default.aspx?Job=3&amp;Action=DoChangeLevel&amp;Level=7">3</a>
<a href="/Default.aspx?Job=4&amp;ShowTimes=1">4</a> <a href="/Default.aspx?Job=5&amp;Action=DoChangeLevel&amp;Level=4&amp;q=hello">5</a>
<a href="/Default.aspx?Job=6&amp;Action=DoChangeLevel&amp;Level=4">6</a> <a href="/Default.aspx?Job=7&amp;Action=DoChangeLevel&amp;Level=4">7</a>
<a href="/Default.aspx?Job=8">8</a> <a href="/Default.aspx?Job=9&amp;Action=DoChangeLevel&amp;Level=4&amp;ShowTimes=1">9</a> <a href="/Default.aspx?Job=10&amp;Action=DoChangeLevel&amp;Level=4">10</a>
<a href="/Default.aspx?Job=11">11</a> <a href="/Default.aspx?Job=12&amp;Action=DoChangeLevel&amp;Level=4&amp;lvl=8&amp;lvlc=7&amp;lvlr=8">12</a>
<a href="/Default.aspx?Job=13&amp;Action=DoChangeLevel&amp;Level=6">13</a> <a href="/Default.aspx?Job=14">14</a> <a href="/Default.aspx?Job=15">15</a>
<a href="/product/1/thinkpad-t14.aspx">16</a> <a href="/Default.aspx?Job=8&amp;ShowTimes=1">17</a></p>
