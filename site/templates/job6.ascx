<%@ Control LinePragmas="false" %>
<h2>6. Collection of items</h2>
<shop:LevelList runat="server">
  <TagHeader><ul class="box"></TagHeader>
  <TagBody><li><shop:InshopBaseCollectionItemProvider Property="Name_PlainText" runat="server" /></li></TagBody>
  <TagFooter></ul></TagFooter>
  <Empty><p class="box">No sub-levels.</p></Empty>
</shop:LevelList>
<p>Products, 2 a page, page 1:</p>
<shop:ProductList Size="2" runat="server">
  <TagHeader><ol></TagHeader>
  <TagBody><li><shop:InshopBaseCollectionItemProvider Property="Name_PlainText" runat="server" /></li></TagBody>
  <TagFooter></ol></TagFooter>
  <Empty><p>No products.</p></Empty>
</shop:ProductList>
<p>page 2:</p>
<shop:ProductList Size="2" PageIdx="2" runat="server">
  <TagHeader><ol start="3"></TagHeader>
  <TagBody><li><shop:InshopBaseCollectionItemProvider Property="Name_PlainText" runat="server" /></li></TagBody>
  <TagFooter></ol></TagFooter>
  <Empty><p>No products.</p></Empty>
</shop:ProductList>
