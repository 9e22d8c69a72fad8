/*
 * Tests shop module classes in-process without a web request. The tests cover caching-context
 * bookkeeping, tag parameter parsing, the repeater's item set, and the radio and checkbox lists.
 * Controls are data-bound and then rendered to a string by the render helper, with no page or
 * postback involved.
 */
using System.IO;
using System.Web.UI;
using Quaretix.InShop.Modules;
using Xunit;

namespace Quaretix.InShop.Tests
{
    public class TagRulesTests
    {
        [Fact]
        public void DisabledTagStopsCaching()
        {
            var context = new CollectionTagCachingContext();
            // The same None option that leaves caching possible on GetValue prevents caching on
            // ProductList, so the effect depends on the tag.
            context.SetTagCachingOption("GetValue", new TagCachingOption(EnumTagCachingOption.None));
            Assert.True(context.IsCachingPossible);

            context.SetTagCachingOption("ProductList", new TagCachingOption(EnumTagCachingOption.None));
            Assert.False(context.IsCachingPossible);
        }

        [Fact]
        public void UnsetVariableIsReportedWithItsInitialValue()
        {
            var context = new CollectionTagCachingContext();
            // Set is written before it is read, so only ActualLevelID counts as unset. q is a
            // FormField and is absent from the State list.
            context.SetVariable("Set", EnumVariableTypeForCachingContext.State);
            context.ReadVariable("Set", 1, EnumVariableTypeForCachingContext.State);
            context.ReadVariable("ActualLevelID", 4, EnumVariableTypeForCachingContext.State);
            context.ReadVariable("q", "pc", EnumVariableTypeForCachingContext.FormField);

            Assert.Equal(new[] { "ActualLevelID" }, context.GetUnsetVariables(EnumVariableTypeForCachingContext.State));
            // The initial value comes back as text, so the int 4 becomes "4". A variable that was
            // set gives an empty string.
            Assert.Equal("4", context.GetInitialVariableValue("ActualLevelID", EnumVariableTypeForCachingContext.State));
            Assert.Equal(string.Empty, context.GetInitialVariableValue("Set", EnumVariableTypeForCachingContext.State));
        }

        [Fact]
        public void TagParamsParseOnlyParseableShopValues()
        {
            // without a page the parser renders the markup as it is, trimmed
            const string tag = " <shop:GetValue PropertyName='ActualLevelID' runat='server' /> ";
            var shopManager = new ShopManager.ShopManager("test");

            // Name and Mode come back untrimmed, unlike Parameter1 below. GetTagParams also adds
            // an Infrastructure entry.
            var parameters = shopManager.GetTagParams(new MultiSelect { Name = tag, Mode = tag });
            Assert.Equal(tag, parameters["Name"]);
            Assert.Equal(tag, parameters["Mode"]);
            Assert.IsType<InShopModuleInfrastructure>(parameters["Infrastructure"]);

            Assert.Equal(tag.Trim(), shopManager.GetTagParams(new EvaluateTagProvider { Parameter1 = tag })["Parameter1"]);
        }

        [Fact]
        public void RepeaterItemSetIsOneBased()
        {
            // Converts a 1-based item number to a 0-based index: "3" gives 2, and non-numeric text
            // gives -1.
            Assert.Equal(2, SimpleRepeater.StringToInt32("3"));
            Assert.Equal(-1, SimpleRepeater.StringToInt32("x"));
        }

        /// <summary>
        /// Writes each item's Index and Total in brackets, so the rendered text shows which items
        /// were created.
        /// </summary>
        private class ItemTemplate : ITemplate
        {
            public void InstantiateIn(Control container)
            {
                var item = (SimpleRepeaterItem)container;
                container.Controls.Add(new LiteralControl("[" + item.Index + "/" + item.Total + "]"));
            }
        }

        [Fact]
        public void RepeaterShowsTheItemsOfItemSet()
        {
            var repeater = new SimpleRepeater { ItemSet = "2,4", ItemTemplate = new ItemTemplate() };
            repeater.DataBind();
            Assert.Equal("[2/2][4/2]", render(repeater));
        }

        /// <summary>
        /// The three counts (3, 0 and unset) cover an option with items, an empty option and an
        /// option without a count.
        /// </summary>
        private static InshopSelectTable table()
        {
            return new InshopSelectTable
            {
                new InshopSelectTableItem { Text = "Laptops", Value = "4", ItemsCount = 3 },
                new InshopSelectTableItem { Text = "Tablets", Value = "5", ItemsCount = 0 },
                new InshopSelectTableItem { Text = "Other", Value = "6" },
            };
        }

        [Fact]
        public void RadioListWritesCountsAndDisablesEmptyOptions()
        {
            // With ShowCounts, each counted option gets a span, a zero count disables its option,
            // and an option without a count gets no span.
            var list = new RadioList { ID = "lvl", ShowCounts = true, DataSource = table(), DataTextField = "Text", DataValueField = "Value" };
            list.DataBind();
            string html = render(list);

            Assert.Contains("Laptops</label><span class=\"ItemsCount\">3</span>", html);
            Assert.Matches("value=\"5\"[^>]*disabled=\"disabled\"", html);
            Assert.DoesNotMatch("value=\"4\"[^>]*disabled", html);
            Assert.DoesNotContain("Other</label><span", html);
        }

        [Fact]
        public void CheckListWritesCountsWithItsMask()
        {
            // The mask replaces the count span with formatted text, so 3 becomes " (3)".
            var list = new CheckList { ID = "lvl", ShowCounts = true, ItemsCountMask = " ({0})", DataSource = table(), DataTextField = "Text", DataValueField = "Value" };
            list.DataBind();
            // Selecting the zero-count option keeps it enabled. The regex alternation accepts
            // either order of the checked and value attributes.
            list.Items[1].Selected = true;
            string html = render(list);

            Assert.Contains("Laptops</label> (3)", html);
            Assert.Matches("value=\"5\" checked|checked=\"checked\" value=\"5\"", html);
            Assert.DoesNotMatch("value=\"5\"[^>]*disabled", html);
        }

        /// <summary>
        /// Renders the control's HTML into a string for the assertions.
        /// </summary>
        private static string render(Control control)
        {
            var writer = new StringWriter();
            control.RenderControl(new HtmlTextWriter(writer));
            return writer.ToString();
        }
    }
}
