/*
 * Drives an OpenForm through scripted Run commands against a disposable Site to check how the
 * SharePoint site URL is handled. The URL is trimmed before the lists are fetched, and each kind
 * of bad URL gets its own error dialog. Columns are loaded once for each chosen list, even when a
 * list is refreshed, and a saved form rebuilds its lists, columns and template tree when it is
 * reopened.
 */
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Xunit;
using static Tests.OpenForm;

namespace Tests
{
    public class SharePointTests
    {
        [Fact]
        public void TheSiteListsAreFetchedWithTheUrlTrimmedInTheField()
        {
            using (var site = new Site())
            {
                var form = new OpenForm();
                // The page suffix here and the trailing slash below must both be cut back to the
                // bare site URL before the lists are fetched.
                form.Run($"set {Url} {site.Url}/default.aspx", "click btnGetSharepointLists");

                Assert.Equal(site.Url, form.Value(Url));
                // Each list is flattened to its child element values joined by bars, so this also
                // checks the order of the lists and of their fields.
                Assert.Equal(new[] { Site.Orders + "|Orders|Orders", Site.Lines + "|Order Lines|OrderLines" },
                    form.Xml("ListCollection /ListCollection").Elements().Select(l => string.Join("|", l.Elements().Select(e => e.Value))));

                // A second fetch still leaves exactly two lists, not four.
                form.Run($"set {Url} {site.Url}/", "click btnGetSharepointLists");
                Assert.Equal(site.Url, form.Value(Url));
                Assert.Equal(2, form.Xml("ListCollection /ListCollection").Elements().Count());
            }
        }

        [Theory]
        [InlineData("", "Please enter the SharePoint Site URL.")]
        [InlineData("http://127.0.0.1:1/sites/demo/Lists/Orders", "Please enter the SharePoint Site URL, not the list URL")]
        [InlineData("127.0.0.1/sites/demo", "Please check the SharePoint Site URL.")]
        [InlineData("http://127.0.0.1:{0}/sites/demo", "Could not connect to the specified site URL.")]
        public void EachMistakeInTheSiteUrlGetsItsOwnMessage(string url, string message)
        {
            // Binding to port 0 lets the OS pick a free loopback port, and stopping the listener
            // at once leaves nothing listening there, which the last case needs for its connection
            // failure.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int deadPort = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            var form = new OpenForm();
            // Only the last case holds a {0} placeholder, and string.Format leaves the other URLs
            // unchanged, the empty one included.
            form.Run($"set {Url} " + string.Format(url, deadPort));

            // Dialogs.Answer runs the click, answers the dialogs with the given OK replies and
            // returns their texts; only the first text is checked.
            Assert.StartsWith(message, Dialogs.Answer(() => form.Run("click btnGetSharepointLists"), "OK", "OK").First());
            Assert.Empty(form.Xml("ListCollection /ListCollection").Elements());
        }

        [Fact]
        public void ChoosingOrRefreshingAListLoadsItsWritableColumnsOnce()
        {
            using (var site = new Site())
            {
                var form = new OpenForm(Save(site.Url, Mapping("Orders", 0, "", "", "", "my:a=Title"), Mapping("Lines", 0, "", "", "", "my:b=Title")));
                // The first mapping is refreshed twice after its list is chosen, so the repeated
                // load must not add a second column list for Orders.
                form.Run($"set {M}[1]/my:ListCollection {Site.Orders}", $"set {M}[2]/my:ListCollection {Site.Lines}",
                         $"click btnRefreshList {M}[1]", $"click btnRefreshList {M}[1]");

                // Expects one ColumnList per list, in mapping order, keyed by its listId attribute
                // and holding the column Ids.
                Assert.Equal(new[] { Site.Orders + ":Title|Customer|Notes", Site.Lines + ":Title|Quantity|OrderID" },
                    form.Xml("ColumnList /Lists/ColumnLists").Elements()
                        .Select(c => c.Attribute("listId").Value + ":" + string.Join("|", c.Elements().Select(e => e.Element("Id").Value))));
                Assert.DoesNotContain("error", form.Output.ToString());
            }
        }

        [Fact]
        public void ASavedFormFetchesItsListsColumnsAndTreeWhenOpened()
        {
            using (var site = new Site())
            {
                // Attaching the template and saving into a fresh folder produces a file that a
                // second OpenForm then opens from scratch.
                var form = new OpenForm(Save(site.Url, Mapping("Orders", 0, "", Site.Orders, "", "my:a=Title")));
                form.Run($"attach /my:myFields/my:SourceXSN {Xsn()}");
                string saved = System.IO.Path.Combine(NewFolder(), "saved.xml");
                form.Run("save " + saved);

                var reopened = new OpenForm(saved);

                // Nothing is run on the reopened form, so the two lists, the three Orders columns
                // and the tree must all come from opening the saved file.
                Assert.Equal(2, reopened.Xml("ListCollection /ListCollection").Elements().Count());
                Assert.Equal(3, reopened.Xml("ColumnList /Lists/ColumnLists/ColumnList").Elements().Count());
                Assert.StartsWith("<tree><entity id=\"/my:myFields\"", reopened.Value("Util /Util/XsnSchemaDescription"));
            }
        }
    }
}
