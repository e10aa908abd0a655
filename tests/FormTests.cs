/*
 * Drives the mapping form through typed host commands and checks the resulting XML, dialogs and
 * output. It also calls the batch builder and the attachment decoder directly. Each test opens its
 * own form, either empty or from a file built by Save and Mapping, then runs commands, answers
 * dialogs through Dialogs.Answer and reads nodes back with Xml or Value. Answers are used in the
 * order the dialogs appear.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using IP_WSS_Mapper;
using Microsoft.Office.InfoPath;
using Norrevik;
using Xunit;
using static Tests.OpenForm;

namespace Tests
{
    public class FormTests
    {
        [Fact]
        public void OpeningTheFormWithoutALicenceRunsTheTrialAndMakesNoKey()
        {
            var form = new OpenForm();

            Assert.Equal("true", form.Value("FormLogic /FormLogic/Values/IsTrialMode"));
            Assert.False(File.Exists("ipsp.lic"));
            Assert.DoesNotContain("error", form.Output.ToString());
        }

        [Fact]
        public void MappingsAreAddedAfterTheLastOrAsChildrenAndDeletedWithTheirChildren()
        {
            var form = new OpenForm();
            // Commands run in order: name the first mapping, append a top mapping and name it, add
            // a child under Orders (it lands at index 2 and pushes Customers to index 3), name it
            // Lines, then add a grandchild under Lines that stays unnamed.
            form.Run($"set {M}/@my:mappingName Orders", "click btnAddTopMapping", $"set {M}[2]/@my:mappingName Customers",
                     $"click btnAddChild {M}[1]/my:Properties", $"set {M}[2]/@my:mappingName Lines",
                     $"click btnAddChild {M}[2]/my:Properties");
            // Renders each child of MappingDefinition as name:level:parent, so a top mapping shows
            // as Orders:0: with an empty parent; other elements show only their local name.
            IEnumerable<string> Names() => form.Xml("/my:myFields/my:MappingDefinition").Elements()
                .Select(e => e.Name.LocalName == "Mappings"
                    ? e.Attribute(My + "mappingName").Value + ":" + e.Element(My + "Properties").Element(My + "Level").Value + ":" + e.Element(My + "Properties").Element(My + "ParentMapping").Value
                    : e.Name.LocalName);

            // Each child follows its parent directly and takes the parent's level plus one, while
            // the appended top mapping stays behind the whole Orders subtree and ahead of
            // SharePointListURL.
            Assert.Equal(new[] { "Orders:0:", "Lines:1:Orders", ":2:Lines", "Customers:0:", "SharePointListURL" }, Names());

            Assert.Equal(new[] { "Are you sure you want to delete this mapping and any child mappings it has?" },
                Dialogs.Answer(() => form.Run($"click btnDeleteMapping {M}[1]/my:Properties"), "No"));
            Assert.Equal(5, Names().Count());

            // Yes removes Orders together with Lines and its unnamed child, leaving only
            // Customers.
            Dialogs.Answer(() => form.Run($"click btnDeleteMapping {M}[1]/my:Properties"), "Yes");
            Assert.Equal(new[] { "Customers:0:", "SharePointListURL" }, Names());
        }

        [Fact]
        public void TurningRepeatingOnInAFilledMappingAsksThenClearsItsRowsOrPutsTheOldValueBack()
        {
            // An empty group makes Mapping write IsRepeating false, so the saved form holds a
            // filled, non-repeating mapping with two rows.
            var form = new OpenForm(Save("", Mapping("Orders", 0, "", "", "", "my:a=Title", "my:b=Customer")));

            // Only one question is expected, and No must undo the checkbox change and keep both
            // rows.
            Assert.Single(Dialogs.Answer(() => form.Run($"set {M}/my:IsRepeating true"), "No"));
            Assert.Equal("false", form.Value($"{M}/my:IsRepeating"));
            Assert.Equal(2, form.Xml(M).Elements(My + "Mapping").Count());

            Assert.Equal(new[] { "Changing will delete existing mapping for this list. \nContinue?" },
                Dialogs.Answer(() => form.Run($"set {M}/my:IsRepeating true"), "Yes"));
            XElement mapping = form.Xml(M);
            Assert.Equal("true", mapping.Element(My + "IsRepeating").Value);
            Assert.Equal("", mapping.Element(My + "RepeatingGroup").Value);
            // The two rows are replaced by a single empty row rather than removed entirely, so the
            // mapping still has one row to fill.
            Assert.Equal("", Assert.Single(mapping.Elements(My + "Mapping")).Value);
        }

        [Fact]
        public void ChangingAFormFieldOrSwitchingViewHidesThePane()
        {
            var form = new OpenForm();
            form.Run($"set {M}/my:Mapping/my:FormField my:a");
            Assert.Equal("task pane hidden", form.Output.ToString().Trim());

            form.Run("view ImportForms");
            // Output accumulates across commands, so counting matching lines shows that the view
            // switch added a second hide message after the first.
            Assert.Equal(2, form.Output.ToString().Split('\n').Count(l => l.Trim() == "task pane hidden"));
        }

        /// <summary>
        /// Builds a mapping with five rows in no namespace: an ID row, a plain row, a rich text
        /// row, a row whose form field the test order lacks, and a row with no SharePoint column;
        /// group sets the repeating node path.
        /// </summary>
        private static Mapping LinesMapping(string group)
        {
            var mapping = new XmlDocument();
            mapping.LoadXml(@"<Mappings mappingName='Lines'><Properties><Level>0</Level><ParentMapping/></Properties>
                <ListCollection useName='false' ListName='Order Lines'>x</ListCollection><IsRepeating>true</IsRepeating>
                <RepeatingGroup>" + group + @"</RepeatingGroup>
                <Mapping><FormField IsRichText='false' IsId='true'>my:ID</FormField><SharePointColumn>ID</SharePointColumn></Mapping>
                <Mapping><FormField IsRichText='false' IsId='false'>my:Product</FormField><SharePointColumn>Title</SharePointColumn></Mapping>
                <Mapping><FormField IsRichText='true' IsId='false'>my:Note</FormField><SharePointColumn>Notes</SharePointColumn></Mapping>
                <Mapping><FormField IsRichText='false' IsId='false'>my:Missing</FormField><SharePointColumn>Quantity</SharePointColumn></Mapping>
                <Mapping><FormField IsRichText='false' IsId='false'>my:Product</FormField><SharePointColumn></SharePointColumn></Mapping>
                </Mappings>");
            return new Mapping(mapping.DocumentElement.CreateNavigator());
        }

        [Fact]
        public void BatchesHoldARowEachUpdatingRowsWithAnIdAndLeavingOutMissingFields()
        {
            var order = new XmlDocument();
            // The first line has ID 7 and rich text in Note; the second has an empty ID and an
            // empty Note; neither line has a my:Missing element.
            order.LoadXml(@"<my:Order xmlns:my='urn:orders'><my:Lines>
                <my:Line><my:ID>7</my:ID><my:Product>A</my:Product><my:Note><b>bold</b> text</my:Note></my:Line>
                <my:Line><my:ID/><my:Product>B</my:Product><my:Note/></my:Line></my:Lines></my:Order>");
            XmlNamespaceManager manager = GenerateBatch.BuildNamespaceManager(order);

            // Expected: the line with ID 7 becomes an Update that carries the ID field, and the
            // line without an ID becomes New without it. Rich text arrives escaped as text. The
            // my:Missing row and the row without a column give no field. methodMap ties method IDs
            // 1 and 2 to the lines in document order.
            XmlElement batch = GenerateBatch.GenerateBatchElement(order, manager, LinesMapping("my:Order/my:Lines/my:Line"), "3", out Dictionary<int, XmlNode> methodMap);

            Assert.Equal("<Batch OnError=\"Continue\">" +
                "<Method ID=\"1\" Cmd=\"Update\"><Field Name=\"ID\">7</Field><Field Name=\"Title\">A</Field><Field Name=\"Notes\">&lt;b&gt;bold&lt;/b&gt; text</Field></Method>" +
                "<Method ID=\"2\" Cmd=\"New\"><Field Name=\"Title\">B</Field><Field Name=\"Notes\"></Field></Method></Batch>", batch.OuterXml);
            Assert.Equal(order.SelectNodes("//my:Line", manager).Cast<XmlNode>(), methodMap.OrderBy(m => m.Key).Select(m => m.Value));

            // A repeating group that matches no node yields no batch at all.
            Assert.Null(GenerateBatch.GenerateBatchElement(order, manager, LinesMapping("my:Order/my:Parts"), null, out methodMap));

            XmlElement export = new XmlDocument().CreateElement("Batch");
            // With no source document the method is a blank New template that lists every mapped
            // column except the ID column and the empty one, Quantity included.
            GenerateBatch.BuildBatchMulti(LinesMapping("my:Order/my:Lines/my:Line"), null, null, null, export, null);
            Assert.Equal("<Batch><Method ID=\"1\" Cmd=\"New\"><Field Name=\"Title\"></Field><Field Name=\"Notes\"></Field><Field Name=\"Quantity\"></Field></Method></Batch>", export.OuterXml);
        }

        [Fact]
        public void TheDecoderSavesAnAttachmentTheHostEncodedUnderItsOwnName()
        {
            // The file name holds a space and the bytes include 0 and 255, so the round trip must
            // keep both.
            string file = Path.Combine(NewFolder(), "orders 1.bin");
            File.WriteAllBytes(file, new byte[] { 0, 1, 2, 255, 13, 10 });

            // The host encodes the file and the decoder writes it into a second fresh folder, so a
            // match cannot come from the original file.
            string saved = new InfoPathAttachmentDecoder(Host.EncodeAttachment(file)).SaveAttachment(NewFolder());

            Assert.Equal("orders 1.bin", Path.GetFileName(saved));
            Assert.Equal(File.ReadAllBytes(file), File.ReadAllBytes(saved));
        }
    }
}
