// Stand-in for InfoPath, the host program: it opens the form template's folder, creates the form's
// code through its entry point, fires its events, and reads typed commands in place of clicks and
// typing. Message boxes and file dialogs stay Windows Forms' own.
using System;
using System.AddIn.Contract.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Xml;
using Microsoft.VisualStudio.Tools.Applications.Contract;

namespace Microsoft.Office.InfoPath
{
    public class Host : IRemoteArgumentArrayContract
    {
        internal readonly string TemplateFolder;
        internal readonly XmlDocument MainData = new XmlDocument();
        internal readonly XmlNamespaceManager NamespaceManager = new XmlNamespaceManager(new NameTable());
        internal readonly Application Application = new Application();
        internal readonly EventManager Events;
        internal readonly View CurrentView;
        internal readonly ViewInfoCollection ViewInfos = new ViewInfoCollection();
        internal readonly TaskPaneCollection TaskPanes;
        private readonly Dictionary<string, XmlDocument> dataSources = new Dictionary<string, XmlDocument>();
        private readonly Dictionary<string, WebServiceConnection> connections = new Dictionary<string, WebServiceConnection>();
        private readonly TextWriter output;
        private readonly XmlFormHostItem form;
        private readonly Stack<List<Change>> changing = new Stack<List<Change>>();
        private readonly List<Change> changed = new List<Change>();

        private class Change
        {
            public XmlEvent Registration;
            public XmlNode Site;
            public XmlNode Sender;
            public string OldValue;
            public string NewValue;
        }

        [STAThread]
        public static void Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.Error.WriteLine("usage: Microsoft.Office.InfoPath.exe TEMPLATE_FOLDER FORM_ASSEMBLY [SAVED_FORM]");
                Environment.Exit(2);
            }
            var host = new Host(args[0], args[1], args.Length > 2 ? args[2] : null, Console.Out);
            string line;
            while ((line = Console.ReadLine()) != null && host.Run(line))
            {
            }
            host.form.Stop();
        }

        /// <summary>
        /// Opens the template (main data from sampledata.xml, or from a saved form), creates the class
        /// marked with EntryPointAttribute, starts it and fires Loading.
        /// </summary>
        public Host(string templateFolder, string formAssembly, string formFile, TextWriter output)
        {
            TemplateFolder = templateFolder;
            this.output = output;
            var manifest = new XmlDocument();
            manifest.Load(Path.Combine(templateFolder, "manifest.xsf"));
            foreach (XmlAttribute attribute in manifest.DocumentElement.Attributes)
            {
                if (attribute.Prefix == "xmlns") NamespaceManager.AddNamespace(attribute.LocalName, attribute.Value);
            }
            foreach (XmlElement view in manifest.SelectNodes("//xsf:views/xsf:view", NamespaceManager))
            {
                ViewInfos.Views.Add(new ViewInfo(view.GetAttribute("name")));
            }
            // The first xsf:view in the manifest is taken as current; InfoPath opens the view
            // named by the views element's default attribute.
            CurrentView = new View(output) { Name = ViewInfos[0].Name };
            TaskPanes = new TaskPaneCollection(new TaskPane(output));
            // Without a saved form, main data comes from sampledata.xml; InfoPath builds a new
            // form from the initial document that the manifest names, usually template.xml.
            MainData.Load(formFile ?? Path.Combine(templateFolder, "sampledata.xml"));
            Watch(MainData);
            Events = new EventManager(this);

            Type formType = Assembly.LoadFrom(formAssembly).GetTypes().First(t => t.IsDefined(typeof(EntryPointAttribute), false));
            form = (XmlFormHostItem)Activator.CreateInstance(formType, this);
            form.Start();
            Events.FormEvents.RaiseLoading(form);
            RaiseChanged();
        }

        internal XmlDocument DataSource(string name)
        {
            XmlDocument document;
            if (!dataSources.TryGetValue(name, out document))
            {
                document = new XmlDocument();
                document.Load(Path.Combine(TemplateFolder, name + ".xml"));
                Watch(document);
                dataSources[name] = document;
            }
            return document;
        }

        internal WebServiceConnection Connection(string name)
        {
            WebServiceConnection connection;
            if (!connections.TryGetValue(name, out connection))
            {
                connections[name] = connection = new WebServiceConnection(name, this);
            }
            return connection;
        }

        /// <summary>
        /// Runs one typed command; false after quit. Commands:
        /// set [SOURCE] XPATH VALUE | attach XPATH FILE | click BUTTON [XPATH] | view NAME |
        /// show [SOURCE] XPATH | save FILE | quit
        /// </summary>
        public bool Run(string line)
        {
            var words = new Queue<string>(line.Trim().Split(new[] { ' ' }, 4));
            string command = words.Dequeue();
            try
            {
                switch (command)
                {
                    case "set":
                    case "show":
                        XmlDocument source = words.Peek().StartsWith("/") ? MainData : DataSource(words.Dequeue());
                        XmlNode node = Select(source, words.Dequeue());
                        if (command == "show") output.WriteLine(node.OuterXml);
                        else node.CreateNavigator().SetValue(string.Join(" ", words));
                        break;
                    case "attach":
                        Select(MainData, words.Dequeue()).CreateNavigator().SetValue(EncodeAttachment(string.Join(" ", words)));
                        break;
                    case "click":
                        string button = words.Dequeue();
                        XmlNode context = words.Count > 0 ? Select(MainData, words.Dequeue()) : MainData.DocumentElement;
                        // A button that no code has asked for through ControlEvents is missing
                        // from Buttons, so clicking it throws KeyNotFoundException, which Run
                        // prints as an error.
                        Events.Buttons[button].Click(context.CreateNavigator(), button);
                        break;
                    case "view":
                        CurrentView.Name = words.Dequeue();
                        Events.FormEvents.RaiseViewSwitched(form);
                        break;
                    case "save":
                        MainData.Save(string.Join(" ", words));
                        break;
                    case "quit":
                        return false;
                    case "":
                        break;
                    default:
                        output.WriteLine("unknown command: " + command);
                        break;
                }
                RaiseChanged();
            }
            catch (Exception e)
            {
                output.WriteLine("error: " + e.Message);
            }
            return true;
        }

        private XmlNode Select(XmlDocument source, string xpath)
        {
            XmlNode node = source.SelectSingleNode(xpath, NamespaceManager);
            if (node == null) throw new ArgumentException("no node at " + xpath);
            return node;
        }

        /// <summary>
        /// Encodes a file as InfoPath's file attachment control does: a header, the name in UTF-16
        /// and the file's bytes, in base64.
        /// </summary>
        public static string EncodeAttachment(string path)
        {
            byte[] data = File.ReadAllBytes(path);
            string name = Path.GetFileName(path) + "\0";
            var stream = new MemoryStream();
            var writer = new BinaryWriter(stream);
            writer.Write(new byte[] { 0xC7, 0x49, 0x46, 0x41 });
            writer.Write(20);
            writer.Write(1);
            writer.Write(0);
            writer.Write(data.Length);
            writer.Write(name.Length);
            writer.Write(Encoding.Unicode.GetBytes(name));
            writer.Write(data);
            return Convert.ToBase64String(stream.ToArray());
        }

        // XmlEvents: a change to a registered node, to anything under it, or the insert or delete of
        // a subtree holding it, raises Changed once the command's own change is done.
        private void Watch(XmlDocument document)
        {
            // Of InfoPath's XML events only Changed is raised here; Changing and Validating never
            // fire. Changed() also only queues each change, and the handlers run when RaiseChanged
            // is called after the whole typed command, or after Loading, has finished.
            document.NodeChanging += (s, e) => Changing(document, e);
            document.NodeInserting += (s, e) => Changing(document, e);
            document.NodeRemoving += (s, e) => Changing(document, e);
            document.NodeChanged += (s, e) => Changed(document, e);
            document.NodeInserted += (s, e) => Changed(document, e);
            document.NodeRemoved += (s, e) => Changed(document, e);
        }

        private static XmlNode Subject(XmlNodeChangedEventArgs e)
        {
            if (!(e.Node is XmlCharacterData)) return e.Node;
            return e.Action == XmlNodeChangedAction.Insert ? e.NewParent
                 : e.Action == XmlNodeChangedAction.Remove ? e.OldParent : e.Node.ParentNode;
        }

        private static bool IsWithin(XmlNode node, XmlNode ancestor)
        {
            for (; node != null; node = node is XmlAttribute ? ((XmlAttribute)node).OwnerElement : node.ParentNode)
            {
                if (node == ancestor) return true;
            }
            return false;
        }

        private List<Change> Sites(XmlDocument document, XmlNodeChangedEventArgs e)
        {
            XmlNode subject = Subject(e);
            XmlNode location = subject == e.Node && e.Action != XmlNodeChangedAction.Change
                ? (e.Action == XmlNodeChangedAction.Insert ? e.NewParent : e.OldParent) : subject;
            var sites = new List<Change>();
            foreach (XmlEvent registration in Events == null ? new List<XmlEvent>() : Events.Registrations.Where(r => r.Document == document))
            {
                foreach (XmlNode site in document.SelectNodes(registration.XPath, NamespaceManager))
                {
                    if (IsWithin(location, site) || IsWithin(site, subject))
                    {
                        sites.Add(new Change { Registration = registration, Site = site, Sender = subject, OldValue = site.InnerText });
                    }
                }
            }
            return sites;
        }

        private void Changing(XmlDocument document, XmlNodeChangedEventArgs e)
        {
            changing.Push(Sites(document, e));
        }

        private void Changed(XmlDocument document, XmlNodeChangedEventArgs e)
        {
            List<Change> before = changing.Pop();
            List<Change> after = Sites(document, e);
            foreach (Change change in before.Concat(after))
            {
                Func<Change, bool> same = c => c.Registration == change.Registration && c.Site == change.Site;
                Change queued = changed.FirstOrDefault(same);
                if (queued == null)
                {
                    Change earlier = before.FirstOrDefault(same);
                    changed.Add(queued = change);
                    queued.OldValue = earlier == null ? null : earlier.OldValue;
                }
                queued.Sender = change.Sender;
                queued.NewValue = after.Any(same) ? change.Site.InnerText : null;
            }
        }

        private void RaiseChanged()
        {
            while (changed.Count > 0)
            {
                List<Change> batch = changed.ToList();
                changed.Clear();
                foreach (Change change in batch)
                {
                    change.Registration.RaiseChanged(change.Sender.CreateNavigator(),
                        new XmlEventArgs(change.Site.CreateNavigator(), change.OldValue, change.NewValue));
                }
            }
        }
    }
}
