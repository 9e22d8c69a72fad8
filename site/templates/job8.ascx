<%@ Control LinePragmas="false" %>
<h2>8. Sub-collections</h2>
<shop:LevelList runat="server">
  <TagHeader><ul></TagHeader>
  <TagBody><li><shop:InshopBaseCollectionItemProvider Property="Name_PlainText" runat="server" />
    <shop:SubLevelList runat="server">
      <TagHeader><ul></TagHeader>
      <TagBody><li><shop:InshopBaseCollectionItemProvider Property="Name_PlainText" runat="server" />
        <shop:SubProductList runat="server">
          <TagHeader><ul></TagHeader>
          <TagBody><li><shop:InshopBaseCollectionItemProvider Property="Name_PlainText" runat="server" />
            (in <shop:InshopBaseCollectionItemProvider Property="Name_PlainText" ParentCollectionType="Level" runat="server" />)</li></TagBody>
          <TagFooter></ul></TagFooter>
        </shop:SubProductList></li></TagBody>
      <TagFooter></ul></TagFooter>
      <Empty> (no sub-levels)</Empty>
    </shop:SubLevelList></li></TagBody>
  <TagFooter></ul></TagFooter>
</shop:LevelList>
<p>Restrictions="Name_PlainText=Laptops":</p>
<shop:LevelList runat="server">
  <TagBody><shop:SubLevelList Restrictions="Name_PlainText=Laptops" runat="server">
    <TagBody><div class="box"><shop:InshopBaseCollectionItemProvider Property="Name_PlainText" runat="server" /></div></TagBody>
  </shop:SubLevelList></TagBody>
</shop:LevelList>
