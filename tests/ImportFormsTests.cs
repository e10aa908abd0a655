/*
 * Tests importing order forms into SharePoint lists through the mapping form, against a local
 * Site. WriteOrder creates the order files. OrdersForm saves a form that maps orders and their
 * repeating lines, then points it at a folder. Each test clicks import, answers the dialogs and
 * compares what Site logged as stored.
 */
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Xunit;
using static Tests.OpenForm;

namespace Tests
{
    public class ImportFormsTests
    {
        private static readonly XNamespace Orders = "urn:orders";

        /// <summary>
        /// Each order has an empty ID and one Line per product, each Line with an empty ID and a
        /// Quantity equal to the length of the product name, so Bolt gives 4 and Nut gives 3.
        /// </summary>
        private static string WriteOrder(string folder, string name, string customer, params string[] products)
        {
            string path = Path.Combine(folder, name);
            new XElement(Orders + "myFields", new XAttribute(XNamespace.Xmlns + "my", Orders),
                new XElement(Orders + "ID"), new XElement(Orders + "Customer", customer),
                new XElement(Orders + "Lines", products.Select(p => new XElement(Orders + "Line",
                    new XElement(Orders + "ID"), new XElement(Orders + "Product", p), new XElement(Orders + "Quantity", p.Length))))).Save(path);
            return path;
        }

        private static OpenForm OrdersForm(Site site, string folder, string customerColumn = "Customer")
        {
            // Orders maps its ID as the ID field and maps Customer twice, to customerColumn and to
            // Title. Lines repeats over each Line, and its ../../my:ID climbs from a Line past
            // Lines to the order's ID, so each line carries its order's ID as OrderID.
            var form = new OpenForm(Save(site.Url,
                Mapping("Orders", 0, "", Site.Orders, "", "*my:myFields/my:ID=ID", "my:myFields/my:Customer=" + customerColumn, "my:myFields/my:Customer=Title"),
                Mapping("Lines", 1, "Orders", Site.Lines, "my:myFields/my:Lines/my:Line", "*my:ID=ID", "my:Product=Title", "my:Quantity=Quantity", "../../my:ID=OrderID")));
            form.Run($"click btnRefreshList {M}[1]", $"set /my:myFields/my:FolderPath {folder}");
            return form;
        }

        [Fact]
        public void BrowsingPutsTheChosenFolderIntoTheForm()
        {
            string folder = NewFolder();
            var form = new OpenForm();

            // The folder path is the answer, so Dialogs fills the folder browser and clicks OK;
            // only the dialog's title is recorded.
            Assert.Single(Dialogs.Answer(() => form.Run("click btnBrowse"), folder));

            Assert.Equal(folder, form.Value("/my:myFields/my:FolderPath"));
        }

        [Fact]
        public void FormsAreUploadedWithTheirLinesUnderTheOrdersNewIdAndUpdatedWhenImportedAgain()
        {
            using (var site = new Site())
            {
                string folder = NewFolder();
                string first = WriteOrder(folder, "a.xml", "Acme", "Bolt", "Nut");
                string attached = WriteOrder(NewFolder(), "attached.xml", "Zenith", "Gear");
                var form = OrdersForm(site, folder);
                // The attached order adds one form beside the folder, and UpdateSourceDocs asks
                // for new IDs to be written back into the source files.
                form.Run($"attach /my:myFields/my:FileToImport {attached}", "set /my:myFields/my:UpdateSourceDocs true");

                Assert.Equal(new[] { "Operation finished!" }, Dialogs.Answer(() => form.Run("click btnImportForms"), "OK"));
                Assert.Equal(new[]
                {
                    "stored Orders 1: Customer=Zenith, Title=Zenith",
                    "stored Order Lines 1: Title=Gear, Quantity=4, OrderID=1",
                    "stored Orders 2: Customer=Acme, Title=Acme",
                    "stored Order Lines 2: Title=Bolt, Quantity=4, OrderID=2",
                    "stored Order Lines 3: Title=Nut, Quantity=3, OrderID=2"
                }, site.Log.Trim().Split('\n').Select(l => l.Trim()));
                // The attached copy must not remain in the temp folder after the import.
                Assert.False(File.Exists(Path.Combine(Path.GetTempPath(), "attached.xml")));
                XElement saved = XElement.Load(first);
                Assert.Equal("2", saved.Element(Orders + "ID").Value);
                Assert.Equal(new[] { "2", "3" }, saved.Descendants(Orders + "Line").Select(l => l.Element(Orders + "ID").Value));

                // Clearing the attachment leaves only a.xml, which now holds IDs, so the second
                // run stores under the same numbers instead of new ones.
                form.Run("set /my:myFields/my:FileToImport ");
                Dialogs.Answer(() => form.Run("click btnImportForms"), "OK");
                // Skip(5) drops the first run's five lines from the shared log.
                Assert.Equal(new[]
                {
                    "stored Orders 2: Customer=Acme, Title=Acme",
                    "stored Order Lines 2: Title=Bolt, Quantity=4, OrderID=2",
                    "stored Order Lines 3: Title=Nut, Quantity=3, OrderID=2"
                }, site.Log.Trim().Split('\n').Skip(5).Select(l => l.Trim()));
            }
        }

        [Fact]
        public void WithoutALicenceTenFilesAtMostAreImported()
        {
            using (var site = new Site())
            {
                string folder = NewFolder();
                // Eleven files without lines, one above the limit, so each stored order writes
                // exactly one log line.
                for (int i = 0; i < 11; i++)
                {
                    WriteOrder(folder, "order" + i + ".xml", "Customer " + i);
                }
                var form = OrdersForm(site, folder);

                Dialogs.Answer(() => form.Run("click btnImportForms"), "OK");

                // Ten log lines mean the eleventh file was left out.
                Assert.Equal(10, site.Log.Trim().Split('\n').Length);
            }
        }

        [Fact]
        public void AnErrorFromTheListStopsTheRunAndNamesTheFileAndAnIncompleteFormIsTold()
        {
            using (var site = new Site())
            {
                string folder = NewFolder();
                WriteOrder(folder, "a.xml", "Acme");
                WriteOrder(folder, "b.xml", "Bolt");
                // Colour is not a column of the Orders list, so the first upload fails.
                var form = OrdersForm(site, folder, "Colour");

                // Two OK answers cover the error message and the closing summary.
                var messages = Dialogs.Answer(() => form.Run("click btnImportForms"), "OK", "OK");

                Assert.Equal(2, messages.Count);
                // "Error occurred uploading file " is 30 characters long, so the next five are the
                // failing file's name, a.xml or b.xml, whichever was read first.
                string file = messages[0].Substring(30, 5);
                Assert.Matches("^Error occurred uploading file [ab].xml: .*Column 'Colour' does not exist in list Orders.", messages[0]);
                Assert.Equal("There were errors encountered processing the following files: \n" + file, messages[1].Replace("\r", ""));
                // The empty log shows the run stopped at the first failure and stored nothing from
                // the other file.
                Assert.Equal("", site.Log);

                form = new OpenForm();
                // A fresh form with a form field but no list counts as an incomplete mapping.
                form.Run($"set /my:myFields/my:FolderPath {folder}", $"set {M}/my:Mapping/my:FormField my:myFields/my:Customer");
                Assert.Equal(new[] { "Please define the mapping." }, Dialogs.Answer(() => form.Run("click btnImportForms"), "OK"));

                // With the folder path cleared as well, there is nothing to import.
                form.Run("set /my:myFields/my:FolderPath ");
                Assert.Equal(new[] { "Please attach an XML file \nor enter a path to a folder of XML files for import" },
                    Dialogs.Answer(() => form.Run("click btnImportForms"), "OK"));
            }
        }
    }
}
