/*
 * Requests pages from the running shop site through the shared fixture and checks the HTML that
 * each numbered template job renders. Most tests call job, which requests Default.aspx with a Job
 * number and extra query text. The rest request friendly level or product URLs directly, or post a
 * form. Each page comes back as text and is searched with Assert.Contains or regular expressions.
 * The cache tests touch template or catalogue files between requests, so the order of requests
 * inside each test matters. The "site" collection attribute puts the tests in one xUnit
 * collection, so they share the fixture and do not run in parallel with each other.
 */
using System.Text.RegularExpressions;
using Xunit;

namespace Quaretix.InShop.Tests
{
    /// <summary>
    /// The jobs of the tag controls (the README's table), requested from the running shop site
    /// </summary>
    [Collection("site")]
    public class SiteTests
    {
        /// <summary>
        /// Fixture injected by xUnit. Get and Post return the page text. The tests expect the site
        /// to treat a file passed to Touch as edited.
        /// </summary>
        private readonly SiteFixture _site;

        public SiteTests(SiteFixture site)
        {
            _site = site;
        }

        /// <summary>
        /// Appends query unchanged, so it must begin with "&amp;". For example, job(3,
        /// "&amp;Level=7") requests Default.aspx?Job=3&amp;Level=7.
        /// </summary>
        private string job(int job, string query = "")
        {
            return _site.Get("Default.aspx?Job=" + job + query);
        }

        [Fact]
        public void IncludeRendersEachKindOfFile()
        {
            // DoChangeLevel with Level=4 makes level 4 current. The included .ascx reports that
            // level, and the .htm reports the page identifier productlist.
            string page = job(1, "&Action=DoChangeLevel&Level=4");
            Assert.Contains(".ascx: <i>part.ascx, level 4</i>", page);
            Assert.Contains(".htm: <i>part.htm, page productlist</i>", page);
            Assert.Contains("<img title=\"blank.gif\" src=\"templates/blank.gif\"", page);
            // A missing file and a template that includes itself both render as empty brackets,
            // and the rest of the page still renders.
            Assert.Contains("missing file: []", page);
            Assert.Contains("this template again: []", page);
            Assert.Contains("sendlink (left out with NoLog=1): [<i>sendlink.ascx</i>", page);
            Assert.Contains("footer (FooterTop)", page);

            // NoLog=1 removes only the sendlink include, leaving its brackets empty.
            Assert.Contains("sendlink (left out with NoLog=1): []", job(1, "&NoLog=1"));
        }

        [Fact]
        public void LayoutPositionsFollowThePageIdentifier()
        {
            // Default.aspx without a level uses the layout of page "default". The level URL maps
            // to productlist and the product URL maps to productdetail.
            string page = job(2);
            Assert.Contains("header of the layout <b>default</b>", page);
            Assert.Contains("footer (FooterTop) of page default", page);
            Assert.Contains("header of the layout <b>productlist</b>", _site.Get("level/4/laptops.aspx?Job=2"));
            Assert.Contains("footer (FooterTop) of page productdetail", _site.Get("product/1/thinkpad-t14.aspx?Job=2"));
        }

        [Fact]
        public void TruncatedIncludeIsPlainText()
        {
            // The pre wrapper shows that the included text is written literally instead of being
            // parsed as a template.
            Assert.Contains("<pre class=\"box\">Level 7</pre>", job(3, "&Action=DoChangeLevel&Level=7"));
        }

        [Fact]
        public void CachedIncludeIsServedFromCacheUntilEdited()
        {
            // Captures the render time that the cached include prints. Equal times in two
            // responses mean the second one reused cached output.
            var rendered = new Regex("cached.ascx rendered at ([0-9:.]+)");
            // Touching first empties the cache regardless of earlier tests, so the first request
            // shows 0 hits and the second shows 1.
            _site.Touch("templates/cached.ascx");
            string first = job(4, "&ShowTimes=1");
            string second = job(4, "&ShowTimes=1");
            Assert.Contains("~/templates/cached.ascx: included 1, cache hits 0", first);
            Assert.Contains("~/templates/cached.ascx: included 1, cache hits 1", second);
            Assert.Equal(rendered.Match(first).Groups[1].Value, rendered.Match(second).Groups[1].Value);

            // A second touch invalidates the entry: hits return to 0 and a new render time
            // appears.
            _site.Touch("templates/cached.ascx");
            string edited = job(4, "&ShowTimes=1");
            Assert.Contains("~/templates/cached.ascx: included 1, cache hits 0", edited);
            Assert.NotEqual(rendered.Match(first).Groups[1].Value, rendered.Match(edited).Groups[1].Value);
        }

        [Fact]
        public void ValueTagsShowWhatTheShopManagerComputes()
        {
            // Level 4 drives both ActualLevelID and the page identifier. q is read straight from
            // the query string, and a tag name the ShopManager lacks renders empty.
            string page = job(5, "&Action=DoChangeLevel&Level=4&q=hello");
            Assert.Contains("ActualLevelID: 4</li>", page);
            Assert.Contains("ActualPageIdentifier: productlist</li>", page);
            Assert.Contains("q: hello</li>", page);
            Assert.Contains("a tag the ShopManager does not know: []", page);
            Assert.Contains("footer (FooterTop)", page);
        }

        [Fact]
        public void CollectionShowsHeaderBodiesFooterOrEmptyAndPages()
        {
            // Level 4's two sub-levels appear inside the collection's header and footer markup.
            // Its products appear in two lists of two, and the second list continues the numbering
            // with start="3".
            string page = job(6, "&Action=DoChangeLevel&Level=4");
            Assert.Contains("<ul class=\"box\"><li>Business laptops</li><li>Gaming laptops</li></ul>", page);
            Assert.Contains("<ol><li>ThinkPad T14</li><li>Latitude 7440</li></ol>", page);
            Assert.Contains("<ol start=\"3\"><li>Legion 5</li><li>ROG Zephyrus</li></ol>", page);

            // Level 5 has no sub-levels, so the empty template replaces the header, bodies and
            // footer.
            page = job(6, "&Action=DoChangeLevel&Level=5");
            Assert.Contains("<p class=\"box\">No sub-levels.</p>", page);
            Assert.Contains("<ol start=\"3\"><li>Mac mini</li></ol>", page);
        }

        [Fact]
        public void ItemTagsShowTheCurrentItem()
        {
            string page = job(7, "&Action=DoChangeLevel&Level=4");
            // \s+ allows any whitespace the template leaves between item tags. The empty brackets
            // show a product with no thumbnail.
            Assert.Matches(@"level 7:\s+Business laptops -\s+Laptops for the office", page);
            Assert.Matches(@"product 4:\s+ROG Zephyrus,\s+thumbnail \[\]", page);
        }

        [Fact]
        public void SubCollectionsListTheItemsOfTheEnclosingItem()
        {
            string page = job(8);
            // A sub-collection inside each item lists that item's children, and each product names
            // its enclosing level in parentheses.
            Assert.Matches(@"<li>Computers\s+<ul><li>Laptops\s+<ul><li>ThinkPad T14\s+\(in Laptops\)", page);
            Assert.Matches(@"<li>Accessories\s+<ul><li>Phone case\s+\(in Accessories\)</li></ul>", page);
            // The Restrictions filter leaves only the level named Laptops. The exact newlines pin
            // the template's literal text around the output.
            Assert.Contains("Restrictions=\"Name_PlainText=Laptops\":</p>\n<div class=\"box\">Laptops</div>\n\n", page);
        }

        [Fact]
        public void LevelListIsCachedUntilTemplateOrCatalogueChanges()
        {
            // Timing-report line for the CachedLevels list. True or False follows it.
            const string cached = "LevelList ~/templates/job9.ascx#CachedLevels: loaded from cache ";
            // This first request fills the cache, so the next one reports a load from cache.
            job(9, "&Action=DoChangeLevel&Level=4");
            string page = job(9, "&Action=DoChangeLevel&Level=4&ShowTimes=1");
            Assert.Contains("<div class=\"box\">Business laptops</div><div class=\"box\">Gaming laptops</div>", page);
            Assert.Contains(cached + "True", page);
            // The second list in the same template is never cached, and the report gives the
            // template tags as the reason.
            Assert.Matches("#LevelsWithProducts: loaded from cache False.*disabled by template tags", page);

            // Touching the template forces one uncached load, reported as "templates modified".
            // The request right after is cached again.
            _site.Touch("templates/job9.ascx");
            page = job(9, "&Action=DoChangeLevel&Level=4&ShowTimes=1");
            Assert.Matches(Regex.Escape(cached) + "False.*templates modified", page);
            Assert.Contains(cached + "True", job(9, "&Action=DoChangeLevel&Level=4&ShowTimes=1"));

            // Touching the catalogue data leads to ClearCache, which is reported as the reason for
            // the next uncached load.
            _site.Touch("App_Data/catalogue.xml");
            page = job(9, "&Action=DoChangeLevel&Level=4&ShowTimes=1");
            Assert.Matches(Regex.Escape(cached) + "False.*Recent ClearCache invoked", page);
        }

        [Fact]
        public void EvaluateComparesNumbersTextAndFiles()
        {
            // The comparisons cover numbers, case-insensitive text ("abc = ABC" is True), an empty
            // value and file existence. Output is HTML-encoded, so "<" and quotes appear as &lt;
            // and &#39;.
            string page = job(10, "&Action=DoChangeLevel&Level=4");
            Assert.Contains("ActualLevelID = 4: True</li>", page);
            Assert.Contains("ActualLevelID != 4: False</li>", page);
            Assert.Contains("5 &lt; 10: True</li>", page);
            Assert.Contains("abc = ABC: True</li>", page);
            Assert.Contains("Expression \"false\": False</li>", page);
            Assert.Contains("q is empty: True</li>", page);
            Assert.Contains("FileExists ~/templates/job10.ascx: True</li>", page);
            Assert.Contains("FileExists ~/templates/none.ascx: False</li>", page);
            Assert.Contains("unknown operator \"~\": Unknown operator &#39;~&#39;</li>", page);
        }

        [Fact]
        public void RepeaterRepeatsItsTemplates()
        {
            string page = job(11);
            // All three items render in the list, with the second one in bold.
            Assert.Contains("<ul class=\"box\"><li>item 1 of 3</li><li><b>item 2 of 3</b></li><li>item 3 of 3</li></ul>", page);
            // ItemSet "2,4" shows only items 2 and 4. The number is the item's own number, and the
            // total (2) is the size of the set.
            Assert.Contains("<div class=\"box\">item 2 of 2</div><div class=\"box\">item 4 of 2</div>", page);
        }

        [Fact]
        public void SelectListsShowSubLevelsWithTheRequestValueSelected()
        {
            // lvl, lvlc and lvlr each select a value in the dropdown, checkbox list and radio list
            // respectively. The Clearance level never appears among the options.
            string page = job(12, "&Action=DoChangeLevel&Level=4&lvl=8&lvlc=7&lvlr=8");
            Assert.Contains("<option selected=\"selected\" value=\"8\">Gaming laptops</option>", page);
            Assert.Matches("type=\"checkbox\"[^>]*checked=\"checked\" value=\"7\"><label[^>]*>Business laptops", page);
            Assert.Matches("type=\"radio\"[^>]*checked=\"checked\" value=\"8\"><label[^>]*>Gaming laptops", page);
            Assert.DoesNotContain("Clearance", page);
        }

        [Fact]
        public void PostedSelectListsKeepTheChoicesMade()
        {
            // The same URL serves the GET and the POST, so the form posts back to the page that
            // issued its view state.
            const string path = "Default.aspx?Job=12&Action=DoChangeLevel&Level=4&lvl=8&lvlc=7&lvlr=8";
            string form = _site.Get(path);
            // The posted values differ from the query values (7 instead of 8), so the assertions
            // show that the post wins. Checkbox items post as name_index, so lvlc_1 checks only
            // the second item.
            var fields = new System.Collections.Generic.Dictionary<string, string> { { "lvl", "7" }, { "lvlr", "7" }, { "lvlc_1", "8" } };
            // Copies ASP.NET's hidden view-state and event-validation values from the GET response
            // so the server accepts the postback.
            foreach (string hidden in new[] { "__VIEWSTATE", "__EVENTVALIDATION" })
                fields[hidden] = Regex.Match(form, "id=\"" + hidden + "\" value=\"([^\"]*)\"").Groups[1].Value;

            string page = _site.Post(path, fields);
            Assert.Contains("<option selected=\"selected\" value=\"7\">Business laptops</option>", page);
            Assert.Matches("type=\"radio\" name=\"lvlr\"[^>]*checked=\"checked\" value=\"7\"", page);
            // lvlc_0 was checked through the query but was not posted, so it must now be
            // unchecked.
            Assert.DoesNotMatch("name=\"lvlc_0\"[^>]*checked", page);
            Assert.Matches("type=\"checkbox\" name=\"lvlc_1\"[^>]*checked=\"checked\" value=\"8\"", page);
        }

        [Fact]
        public void CountedOptionsDisableEmptyOnes()
        {
            // On level 6, the radio list writes counts through a mask ("(3)"), and the checkbox
            // list disables the zero-count option and writes its count in a span. The dropdown
            // option gets neither a count nor a disabled attribute.
            string page = job(13, "&Action=DoChangeLevel&Level=6");
            Assert.Matches("type=\"radio\"[^>]*value=\"10\"><label[^>]*>Android phones</label> \\(3\\)", page);
            Assert.Matches("type=\"checkbox\"[^>]*value=\"11\" disabled=\"disabled\"><label[^>]*>Feature phones</label><span class=\"ItemsCount\">0</span>", page);
            Assert.Contains("<option value=\"11\">Feature phones</option>", page);
        }

        [Fact]
        public void MenuLinksTheVisibleLevels()
        {
            string page = job(14);
            Assert.Contains("<b>Levels</b>", page);
            // Menu links use friendly URLs of the form level/id/slug.aspx.
            Assert.Contains("href=\"level/2/computers.aspx\">Computers</a>", page);
            Assert.Contains("href=\"level/7/business-laptops.aspx\">Business laptops</a>", page);
            Assert.DoesNotContain("Clearance", page);
        }

        [Fact]
        public void TreeShowsTheLevelsFromTheRoot()
        {
            string page = job(15);
            // The tree starts at root level 1 and reaches down to leaf levels.
            Assert.Contains("href=\"level/1/shop.aspx\">Shop</a>", page);
            Assert.Contains("href=\"level/11/feature-phones.aspx\">Feature phones</a>", page);
            Assert.DoesNotContain("Clearance", page);
        }

        [Fact]
        public void BreadcrumbsLeadFromHomeToTheLevelProductOrSearch()
        {
            // The page sits two folders deep at level/7/, so the links climb with
            // "../../Default.aspx" and "../2/…". The last crumb is plain text.
            Assert.Contains("<a title=\"Home\" href=\"../../Default.aspx\">Home</a></span><span> &gt; </span><span><a title=\"Laptops and desktops\" href=\"../2/computers.aspx\">Computers</a></span><span> &gt; </span><span><a title=\"Portable computers\" href=\"../4/laptops.aspx\">Laptops</a></span><span> &gt; </span><span>Business laptops</span>",
                _site.Get("level/7/business-laptops.aspx"));
            Assert.Contains("href=\"level/8/gaming-laptops.aspx\">Gaming laptops</a></span><span> &gt; </span><span>Legion 5</span>",
                _site.Get("Default.aspx?Action=DoViewProductDetail&ProductID=3"));
            // Search results end the trail with an unlinked Search crumb followed by the phrase.
            Assert.Contains("<a title=\"Home\" href=\"Default.aspx\">Home</a></span><span> &gt; </span><span><a>Search</a></span><span> &gt; </span><span>phone</span>",
                _site.Get("Default.aspx?Action=dosearch&searchphrase=phone"));
        }

        [Fact]
        public void TimingReportCountsTemplatesAndCollections()
        {
            // ShowTimes=1 appends the report as an HTML comment; without it, the report is absent.
            string page = job(8, "&ShowTimes=1");
            Assert.Contains("<!-- InShop timing report", page);
            Assert.Contains("~/templates/job8.ascx: included 1, cache hits 0, missing paths 0", page);
            Assert.Contains("LevelList ~/templates/job8.ascx#: loaded from cache", page);
            Assert.DoesNotContain("InShop timing report", job(8));

            // The Singleline option lets the capture span the whole multi-line report. The phrase
            // "usb---c" appears as "usb- - -c", so no "--" can end or break the surrounding HTML
            // comment.
            string report = Regex.Match(job(6, "&Action=dosearch&searchphrase=usb---c&ShowTimes=1"), "<!-- InShop timing report(.*)-->", RegexOptions.Singleline).Groups[1].Value;
            Assert.Contains("products whose name contains 'usb- - -c'", report);
            Assert.DoesNotContain("--", report);
        }
    }
}
