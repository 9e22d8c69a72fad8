<%@ Control LinePragmas="false" %>
<h2>9. Cached collections</h2>
<p>A level list (cached; see the ShowTimes=1 report):</p>
<shop:LevelList ID="CachedLevels" runat="server">
  <TagBody><div class="box"><shop:InshopBaseCollectionItemProvider Property="Name_PlainText" runat="server" /></div></TagBody>
</shop:LevelList>
<p>A level list whose body holds a product list (not cached):</p>
<shop:LevelList ID="LevelsWithProducts" runat="server">
  <TagBody><div class="box"><shop:InshopBaseCollectionItemProvider Property="Name_PlainText" runat="server" />:
    <shop:ProductList runat="server"><TagBody><shop:InshopBaseCollectionItemProvider Property="Name_PlainText" runat="server" />; </TagBody></shop:ProductList></div></TagBody>
</shop:LevelList>
