/*
 * Tests exporting the mapping definition to a file and importing it back, including upgrades of
 * older files and the refusal of newer, foreign or broken ones. Export runs through btnQrulesMap
 * and import through btnImportMapping. Answers go to the confirmation, the file dialog and any
 * follow-up question, in that order. Definitions are compared through Definition, which evens out
 * namespace declarations and the written form of empty elements.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Xunit;
using static Tests.OpenForm;

namespace Tests
{
    public class MappingFileTests
    {
        /// <summary>
        /// Orders is a plain mapping with an ID field. Lines is its child, repeats over each Line
        /// and takes OrderID from the order's ID two levels up.
        /// </summary>
        private static XElement[] OrdersMappings(string ordersList = Site.Orders)
        {
            return new[]
            {
                Mapping("Orders", 0, "", ordersList, "", "*my:myFields/my:ID=ID", "my:myFields/my:Customer=Title"),
                Mapping("Lines", 1, "Orders", Site.Lines, "my:myFields/my:Lines/my:Line", "my:Product=Title", "../../my:ID=OrderID")
            };
        }

        /// <summary>The form's MappingDefinition, without the namespace declarations that an import repeats, empty elements written alike.</summary>
        private static string Definition(OpenForm form)
        {
            XElement definition = form.Xml("/my:myFields/my:MappingDefinition");
            // Declarations on the root stay; only those repeated on descendants are removed.
            definition.Descendants().Attributes().Where(a => a.IsNamespaceDeclaration).Remove();
            // Setting Value to an empty string makes an element non-empty, so <a/> and <a></a>
            // both print as <a></a>.
            definition.Descendants().Where(e => e.IsEmpty).ToList().ForEach(e => e.Value = "");
            return definition.ToString();
        }

        [Fact]
        public void AnIncompleteMappingIsNotExported()
        {
            var form = new OpenForm();
            // An empty form fails at the first check alone.
            Assert.Equal(new[] { "Please complete the following, then try again: \nComplete Mapping Definition" },
                Dialogs.Answer(() => form.Run("click btnQrulesMap"), "OK"));

            // With a form field set, the mapping counts as defined, and the missing site URL and
            // list are reported instead.
            form.Run($"set {M}/my:Mapping/my:FormField my:a");
            Assert.Equal(new[] { "Please complete the following, then try again: \nEnter target SharePoint Site URL \nSelect SharePoint List \n" },
                Dialogs.Answer(() => form.Run("click btnQrulesMap"), "OK"));
        }

        [Fact]
        public void TheExportedMappingCarriesABatchPerMappingAndImportsBackToTheSameDefinition()
        {
            using (var site = new Site())
            {
                string file = Path.Combine(NewFolder(), "mapping.xml");
                var form = new OpenForm(Save(site.Url, OrdersMappings()));
                // The file path answers the save dialog.
                Dialogs.Answer(() => form.Run("click btnQrulesMap"), file);

                XElement exported = XElement.Load(file);
                Assert.Equal("4.2", exported.Attribute("schemaVersion").Value);
                Assert.Equal(new[] { "Mappings", "Mappings", "SharePointListURL" }, exported.Elements().Select(e => e.Name.LocalName));
                // The Lines batch holds a blank New method with Title and OrderID; Lines has no ID
                // row, so no ID field appears.
                Assert.Equal("<Batch OnError=\"Continue\"><Method ID=\"1\" Cmd=\"New\"><Field Name=\"Title\"></Field><Field Name=\"OrderID\"></Field></Method></Batch>",
                    exported.Elements("Mappings").Last().Element("Batch").ToString(SaveOptions.DisableFormatting));
                Assert.Equal("Orders", exported.Element("Mappings").Attribute("mappingName").Value);

                var imported = new OpenForm();
                // Import first asks for confirmation, then shows the dialog titled Open; OK and
                // the file path answer them in turn.
                Assert.Equal(new[] { "Importing a mapping will overwrite any current values in the form. Click OK to continue, or Cancel.", "Open" },
                    Dialogs.Answer(() => imported.Run("click btnImportMapping"), "OK", file));

                Assert.Equal(Definition(form), Definition(imported));
                // The import also reloads the list and column data, one entry per mapping.
                Assert.Equal(2, imported.Xml("ListCollection /ListCollection").Elements().Count());
                Assert.Equal(2, imported.Xml("ColumnList /Lists/ColumnLists").Elements().Count());
            }
        }

        [Fact]
        public void APre42MappingIsUpgradedAndNamedAfterItsList()
        {
            using (var site = new Site())
            {
                string file = Path.Combine(NewFolder(), "old.xml");
                // An older file: no schemaVersion, no mappingName, no Properties, and a Batch
                // inside the mapping.
                new XElement("myFields",
                    new XElement("Mappings", new XElement("ListCollection", new XAttribute("useName", "false"), new XAttribute("ListName", "Orders"), Site.Orders),
                        new XElement("IsRepeating", "false"), new XElement("RepeatingGroup"),
                        new XElement("Mapping", new XElement("FormField", new XAttribute("IsRichText", "false"), new XAttribute("IsId", "false"), "my:myFields/my:Customer"),
                            new XElement("SharePointColumn", "Title")),
                        new XElement("Batch")),
                    new XElement("SharePointListURL", site.Url)).Save(file);
                var form = new OpenForm();

                // Answers: confirm, the file, then Yes to the upgrade question, which is the third
                // dialog.
                var questions = Dialogs.Answer(() => form.Run("click btnImportMapping"), "OK", file, "Yes");

                Assert.StartsWith("This mapping appears to have been made with an older version of this tool", questions[2]);
                // The upgraded mapping equals one written fresh as a level 0 mapping named after
                // its list, Orders.
                Assert.Equal(Definition(new OpenForm(Save(site.Url, Mapping("Orders", 0, "", Site.Orders, "", "my:myFields/my:Customer=Title")))), Definition(form));
                Assert.Equal(3, form.Xml("ColumnList /Lists/ColumnLists/ColumnList").Elements().Count());
            }
        }

        [Fact]
        public void ANewerFileAsksAFileWithoutMappingsIsRefusedAndABrokenFileLeavesTheViewUpdating()
        {
            string folder = NewFolder();
            // Four files: a newer schemaVersion, a current one without Mappings, a version that is
            // not a number, and XML cut off mid-element.
            new XElement("myFields", new XAttribute("schemaVersion", "5.0"), new XElement("Mappings", new XAttribute("mappingName", "Orders"))).Save(Path.Combine(folder, "newer.xml"));
            new XElement("myFields", new XAttribute("schemaVersion", "4.2"), new XElement("Other")).Save(Path.Combine(folder, "other.xml"));
            new XElement("myFields", new XAttribute("schemaVersion", "four"), new XElement("Mappings", new XAttribute("mappingName", "Orders"))).Save(Path.Combine(folder, "badversion.xml"));
            File.WriteAllText(Path.Combine(folder, "broken.xml"), "<myFields><Mappings>");
            var form = new OpenForm();
            string before = form.Xml("/my:myFields/my:MappingDefinition").ToString();

            // Cancel at the confirmation ends the import, so no dialog follows the first.
            Assert.Empty(Dialogs.Answer(() => form.Run("click btnImportMapping"), "Cancel").Skip(1));
            Assert.StartsWith("This mapping appears to have been made with a newer version of this tool",
                Dialogs.Answer(() => form.Run("click btnImportMapping"), "OK", Path.Combine(folder, "newer.xml"), "No")[2]);
            Assert.StartsWith("File does not appear to be a mapping file. Please check your file and try again.",
                Dialogs.Answer(() => form.Run("click btnImportMapping"), "OK", Path.Combine(folder, "other.xml"), "OK")[2]);
            // Both imports run inside one Answer call, so their dialogs draw, in order, from a
            // single queue of answers.
            Dialogs.Answer(() => form.Run("click btnImportMapping", "click btnImportMapping"), "OK", Path.Combine(folder, "badversion.xml"), "OK", Path.Combine(folder, "broken.xml"));
            // None of these attempts may change the definition.
            Assert.Equal(before, form.Xml("/my:myFields/my:MappingDefinition").ToString());
            string output = form.Output.ToString();
            // Each pause of view updates must be matched by a resume, even when an import fails
            // partway.
            Assert.Equal(Regex.Matches(output, "view updates paused").Count, Regex.Matches(output, "view updates resumed").Count);
        }
    }
}
