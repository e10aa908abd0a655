/*
 * Provides the test scaffolding. OpenForm starts the InfoPath host on the template, optionally
 * with a saved form, and forwards typed commands. Dialogs answers the Windows Forms dialogs those
 * commands open, and Site serves the SharePoint lists service on a loopback port. Every host
 * command goes through Guard, which runs it inside Dialogs.Answer unless an answering call is
 * already running; Dialogs signals this through a static flag. The host and the helpers share
 * Output, so Xml reads only the text written after its own show command.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Windows.Forms;
using System.Xml.Linq;
using SharePoint;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// The form opened in the InfoPath stand-in as a person opens it, driven by the host's typed commands.
    /// </summary>
    internal sealed class OpenForm
    {
        /// <summary>
        /// XPath of the mapping elements; tests append [n] to pick one, counted from 1.
        /// </summary>
        internal const string M = "/my:myFields/my:MappingDefinition/my:Mappings";
        internal const string Url = "/my:myFields/my:MappingDefinition/my:SharePointListURL";
        /// <summary>
        /// Namespace of the my: prefix in the form data, needed to build and read those elements
        /// with LINQ to XML.
        /// </summary>
        internal static readonly XNamespace My = "http://schemas.microsoft.com/office/infopath/2003/myXSD/2010-05-20T09:00:00";
        /// <summary>
        /// Resolved once per run by walking up from the folder that holds the test binaries.
        /// </summary>
        internal static readonly string Root = FindRoot(AppDomain.CurrentDomain.BaseDirectory);
        internal readonly StringWriter Output = new StringWriter();
        private Microsoft.Office.InfoPath.Host host;

        internal OpenForm(string savedForm = null)
        {
            // Guard wraps the opening too, so a dialog shown while the form loads is answered and
            // recorded instead of being left open.
            Guard(() => host = new Microsoft.Office.InfoPath.Host(Path.Combine(Root, "template"), typeof(Norrevik.FormCode).Assembly.Location, savedForm, Output));
        }

        private static string FindRoot(string folder)
        {
            // The trailing slash is trimmed first so GetDirectoryName yields the parent: for /a/b/
            // it would otherwise return /a/b, the same folder again.
            return File.Exists(Path.Combine(folder, "template", "manifest.xsf")) ? folder : FindRoot(Path.GetDirectoryName(folder.TrimEnd('/')));
        }

        internal void Run(params string[] commands)
        {
            foreach (string command in commands)
            {
                // Each command gets its own Guard, so stray dialogs are answered and logged
                // command by command.
                Guard(() => host.Run(command));
            }
        }

        /// <summary>Outside Dialogs.Answer, a dialog that no test expects is closed and written to the output.</summary>
        private void Guard(Action action)
        {
            // Inside an Answer call the outer timer already handles dialogs; a nested Answer would
            // add a second timer with an empty queue that could take dialogs meant for the test's
            // answers.
            if (Dialogs.Answering)
            {
                action();
                return;
            }
            // With no answers given, Answer replies Cancel to each dialog, which clicks Cancel or
            // else the first button.
            foreach (string dialog in Dialogs.Answer(action))
            {
                Output.WriteLine("unexpected dialog: " + dialog);
            }
        }

        /// <summary>The node that "show" prints, as XML.</summary>
        internal XElement Xml(string target)
        {
            // Output only grows, so its length before the command marks where the show text
            // starts.
            int start = Output.ToString().Length;
            Run("show " + target);
            return XElement.Parse(Output.ToString().Substring(start).Trim());
        }

        internal string Value(string target)
        {
            // Value joins all descendant text, which for a leaf node is its content.
            return Xml(target).Value;
        }

        /// <summary>
        /// Writes a saved form: the template's sample data with these mappings and site URL.
        /// </summary>
        internal static string Save(string siteUrl, params XElement[] mappings)
        {
            // Starts from the template's sample data so everything outside MappingDefinition stays
            // as the form expects it.
            XDocument form = XDocument.Load(Path.Combine(Root, "template", "sampledata.xml"));
            XElement definition = form.Root.Element(My + "MappingDefinition");
            // Existing mappings are dropped and the given ones go first, ahead of
            // SharePointListURL, the same order the form itself keeps.
            definition.Elements(My + "Mappings").Remove();
            definition.AddFirst(mappings);
            definition.Element(My + "SharePointListURL").Value = siteUrl;
            // Each saved form gets its own folder, so tests never overwrite one another's files.
            string path = Path.Combine(NewFolder(), "form.xml");
            form.Save(path);
            return path;
        }

        /// <summary>A my:Mappings element; each row is "FormField=Column", "*" before the field marks the ID field.</summary>
        internal static XElement Mapping(string name, int level, string parent, string listId, string group, params string[] rows)
        {
            // Example: the row *my:ID=ID gives FormField my:ID with IsId true and column ID, and
            // my:Product=Title gives IsId false. IsRepeating is true exactly when group is
            // non-empty, and ListName repeats the mapping name.
            return new XElement(My + "Mappings", new XAttribute(My + "mappingName", name),
                new XElement(My + "Properties", new XElement(My + "Level", level), new XElement(My + "ParentMapping", parent)),
                new XElement(My + "ListCollection", new XAttribute(My + "useName", "false"), new XAttribute(My + "ListName", name), listId),
                new XElement(My + "IsRepeating", group == "" ? "false" : "true"),
                new XElement(My + "RepeatingGroup", group),
                rows.Select(row => new XElement(My + "Mapping",
                    new XElement(My + "FormField", new XAttribute(My + "IsRichText", "false"), new XAttribute(My + "IsId", row.StartsWith("*") ? "true" : "false"),
                        row.Split('=')[0].TrimStart('*')),
                    new XElement(My + "SharePointColumn", row.Split('=')[1]))));
        }

        /// <summary>A form template (.xsn) packed by Debian's gcab from the template's own manifest and sample data.</summary>
        internal static string Xsn()
        {
            string xsn = Path.Combine(NewFolder(), "source.xsn");
            string template = Path.Combine(Root, "template");
            // Packs the manifest and sample data into a cabinet at the xsn path and blocks until
            // the gcab process exits.
            System.Diagnostics.Process.Start("gcab", $"-c -n \"{xsn}\" \"{template}/manifest.xsf\" \"{template}/sampledata.xml\"").WaitForExit();
            return xsn;
        }

        internal static string NewFolder()
        {
            // A GUID in N format (32 hex digits) keeps each folder name unique under the temp
            // path.
            return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "norrevik-test-" + Guid.NewGuid().ToString("N"))).FullName;
        }
    }

    /// <summary>
    /// Answers the Windows Forms dialogs that an action opens, in order, through the open form: a
    /// message box by its button's text, a file or folder dialog by a path. Returns each message
    /// box's text, or each other dialog's title.
    /// </summary>
    internal static class Dialogs
    {
        /// <summary>
        /// True while Answer runs its action; Guard reads it so it does not nest a second answering
        /// timer.
        /// </summary>
        internal static bool Answering;

        internal static List<string> Answer(Action action, params string[] answers)
        {
            var seen = new List<string>();
            var pending = new Queue<string>(answers);
            // A Windows Forms timer ticks on the UI thread, and a modal dialog keeps pumping
            // messages, so ticks arrive while the action waits inside the dialog.
            using (var timer = new Timer { Interval = 100 })
            {
                timer.Tick += (s, e) =>
                {
                    // Picks the newest visible form without a Tag and returns until one appears,
                    // so the timer keeps polling every 100 ms.
                    Form dialog = Application.OpenForms.Cast<Form>().LastOrDefault(f => f.Visible && f.Tag == null);
                    if (dialog == null) return;
                    // The tag stops later ticks from answering the same dialog again while it
                    // closes.
                    dialog.Tag = "answered";
                    const BindingFlags hidden = BindingFlags.Instance | BindingFlags.NonPublic;
                    // A dialog that has a private msgbox_text field is recorded by that text, read
                    // through reflection; any other dialog is recorded by its title.
                    FieldInfo text = dialog.GetType().GetField("msgbox_text", hidden);
                    seen.Add(text != null ? (string)text.GetValue(dialog) : dialog.Text);
                    // Once the given answers run out, every further dialog is answered Cancel.
                    string answer = pending.Count > 0 ? pending.Dequeue() : "Cancel";
                    List<Button> buttons = dialog.Controls.OfType<Button>().ToList();
                    if (!answer.StartsWith("/"))
                    {
                        (buttons.FirstOrDefault(b => b.Text == answer) ?? buttons.First()).PerformClick();
                        return;
                    }
                    // An answer starting with a slash is a path. Through the private owner field,
                    // a folder browser receives it as SelectedPath; otherwise the path goes into
                    // the dialog's editable plain ComboBox.
                    var folderDialog = dialog.GetType().GetField("owner", hidden).GetValue(dialog) as FolderBrowserDialog;
                    if (folderDialog != null)
                    {
                        folderDialog.SelectedPath = answer;
                    }
                    else
                    {
                        dialog.Controls.OfType<ComboBox>().First(c => c.GetType() == typeof(ComboBox) && c.DropDownStyle == ComboBoxStyle.DropDown).Text = answer;
                    }
                    // The dialog's OK, Open or Save button then accepts the path.
                    buttons.First(b => b.Text == "OK" || b.Text == "Open" || b.Text == "Save").PerformClick();
                };
                timer.Start();
                Answering = true;
                try
                {
                    action();
                }
                finally
                {
                    // Reset in finally, so an exception from the action cannot leave Guard
                    // believing an answer is still in progress.
                    Answering = false;
                }
            }
            // The timer is disposed before the return, so no tick fires after the action ends.
            return seen;
        }
    }

    /// <summary>The SharePoint stand-in on a free loopback port, serving the project's site file.</summary>
    internal sealed class Site : IDisposable
    {
        /// <summary>
        /// List IDs that the tests' mappings use for the orders list and the lines list.
        /// </summary>
        internal const string Orders = "{6F1C2B3A-1E7D-4B8A-9C21-0A5D3E7F1001}";
        internal const string Lines = "{6F1C2B3A-1E7D-4B8A-9C21-0A5D3E7F1002}";
        private readonly StringWriter log = new StringWriter();
        internal readonly string Url;
        private readonly ListsService service;

        internal Site()
        {
            // Binding port 0 lets the system choose a free port; the probe stops before the
            // service starts on that number.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            // The log goes through a synchronized wrapper so concurrent writes do not interleave.
            service = new ListsService(Path.Combine(OpenForm.Root, "stubs", "SharePoint", "site.xml"), TextWriter.Synchronized(log));
            service.Start(port);
            // Tests pass this URL as the site in saved forms and mapping files.
            Url = "http://127.0.0.1:" + port + "/sites/demo";
        }

        /// <summary>What the stand-in printed of the items it stored.</summary>
        internal string Log
        {
            get { lock (log) { return log.ToString(); } }
        }

        public void Dispose()
        {
            // Stopping the service in Dispose frees the port for the next Site.
            service.Stop();
        }
    }
}
