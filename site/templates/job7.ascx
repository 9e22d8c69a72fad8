<%@ Control LinePragmas="false" %>
<h2>7. Item values</h2>
<shop:LevelList runat="server">
  <TagBody><div class="box">level <shop:InshopBaseCollectionItemProvider Property="IDLevel" runat="server" />:
    <shop:InshopBaseCollectionItemProvider Property="Name_PlainText" runat="server" /> -
    <shop:InshopBaseCollectionItemProvider Property="Description_PlainText" runat="server" /></div></TagBody>
</shop:LevelList>
<shop:ProductList runat="server">
  <TagBody><div class="box">product <shop:InshopBaseCollectionItemProvider Property="IDProduct" runat="server" />:
    <shop:InshopBaseCollectionItemProvider Property="Name_PlainText" runat="server" />,
    thumbnail [<shop:InshopBaseCollectionItemProvider Property="Thumbnail" runat="server" />]</div></TagBody>
</shop:ProductList>
