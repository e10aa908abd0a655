/*
 * Checks how an attached form template is unpacked and described as a tree, and how nodes picked
 * from that tree become field paths. TemporaryFolders counts the TEMP_* folders in the system temp
 * path before and after each attach, so a changed count means an extraction folder was left
 * behind. The picking test walks the task-pane flow. A select button opens the pane, and writing
 * TreeStateNode as name, button and context path joined by |n| fills the field. A node outside the
 * enclosing group yields a warning instead.
 */
using System.IO;
using System.Linq;
using Xunit;
using static Tests.OpenForm;

namespace Tests
{
    public class TemplateTests
    {
        /// <summary>
        /// Only the count is compared, so the check holds even when TEMP_* folders already exist
        /// before the test.
        /// </summary>
        private static int TemporaryFolders()
        {
            return Directory.GetDirectories(Path.GetTempPath(), "TEMP_*").Length;
        }

        [Fact]
        public void AnAttachedTemplateIsDescribedAsATreeAndItsTemporaryFilesRemoved()
        {
            int folders = TemporaryFolders();
            // A GUID-based name keeps the copied template and the planted cab file apart from
            // those of other runs.
            string name = "source-" + System.Guid.NewGuid().ToString("N");
            string xsn = Path.Combine(NewFolder(), name + ".xsn");
            File.Copy(Xsn(), xsn);
            // A file named like the template but ending in .cab is placed in the temp path
            // beforehand; it must keep its text, so extraction may neither overwrite nor delete a
            // file of that name.
            string cabBeside = Path.Combine(Path.GetTempPath(), name + ".cab");
            File.WriteAllText(cabBeside, "kept");
            var form = new OpenForm();
            form.Run($"attach /my:myFields/my:SourceXSN {xsn}");

            string tree = form.Value("Util /Util/XsnSchemaDescription");
            Assert.StartsWith("<tree><entity id=\"/my:myFields\" type=\"-101\"><description>my:myFields</description>", tree);
            Assert.Contains("<entity id=\"my:Mappings\" type=\"-101\"><description>my:Mappings</description>", tree);
            Assert.Contains("<entity id=\"./@my:mappingName\"", tree);
            Assert.Equal(folders, TemporaryFolders());
            Assert.Equal("kept", File.ReadAllText(cabBeside));
            // No copy of the template may be left in the temp path either.
            Assert.False(File.Exists(Path.Combine(Path.GetTempPath(), name + ".xsn")));
            File.Delete(cabBeside);
        }

        [Fact]
        public void AnAttachmentThatIsNoCabinetReportsItsErrorAndLeavesNoTemporaryFolder()
        {
            int folders = TemporaryFolders();
            string notCabinet = Path.Combine(NewFolder(), "broken.xsn");
            // Plain text in place of a cabinet makes extraction fail.
            File.WriteAllText(notCabinet, "not a cabinet");
            var form = new OpenForm();

            var messages = Dialogs.Answer(() => form.Run($"attach /my:myFields/my:SourceXSN {notCabinet}"), "OK", "OK");

            Assert.StartsWith("An error occurred extracting the template.", messages.First());
            // After the failure the tree description stays empty and no new TEMP_* folder remains.
            Assert.Equal("", form.Value("Util /Util/XsnSchemaDescription"));
            Assert.Equal(folders, TemporaryFolders());
        }

        [Fact]
        public void FieldsAndGroupsArePickedFromTheTreeRelativeToTheEnclosingGroup()
        {
            var form = new OpenForm();
            // Before a template is attached, the select button writes no output at all.
            form.Run($"click btnSelectNode {M}/my:Mapping");
            Assert.Equal("", form.Output.ToString());

            form.Run($"attach /my:myFields/my:SourceXSN {Xsn()}", $"click btnSelectGroup {M}/my:IsRepeating");
            Assert.Equal("task pane shown", form.Output.ToString().Trim());
            Assert.Equal("true", form.Value("Util /Util/Collapse"));
            Assert.Equal("btnSelectGroup", form.Value("Util /Util/FlagsForTaskPanePollingLoop/Initialize_refType"));
            // For a group, the stored path is the context path without its leading slash plus the
            // picked name.
            form.Run("set Util /Util/TreeStateNode my:Mappings|n|btnSelectGroup|n|/my:myFields/my:MappingDefinition");
            Assert.Equal("my:myFields/my:MappingDefinition/my:Mappings", form.Value($"{M}/my:RepeatingGroup"));

            // Inside the chosen group my:Mappings the picked field is written relative to that
            // group, giving my:Mapping/my:FormField, and the pane is hidden again.
            form.Run($"click btnSelectNode {M}/my:Mapping", "set Util /Util/TreeStateNode my:FormField|n|btnSelectNode|n|/my:myFields/my:MappingDefinition/my:Mappings/my:Mapping");
            Assert.EndsWith("task pane hidden", form.Output.ToString().Trim());
            Assert.Equal("false", form.Value("Util /Util/Collapse"));
            Assert.Equal("my:Mapping/my:FormField", form.Value($"{M}/my:Mapping/my:FormField"));

            // my:FolderPath sits under /my:myFields, outside my:Mappings, so a warning is set and
            // the earlier field value is kept.
            form.Run($"click btnSelectNode {M}/my:Mapping", "set Util /Util/TreeStateNode my:FolderPath|n|btnSelectNode|n|/my:myFields");
            Assert.Equal("The path that you are trying to add (my:FolderPath) is not a child of the current parent table (my:Mappings); please manually add the field XPath.",
                form.Value("Util /Util/TreeStateWarning"));
            Assert.Equal("my:Mapping/my:FormField", form.Value($"{M}/my:Mapping/my:FormField"));
        }
    }
}
