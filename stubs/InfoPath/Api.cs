// Stand-in for InfoPath's object model (Microsoft.Office.InfoPath): only the members that the form's
// code calls, each handing on to the stand-in host program in Host.cs.
using System;
using System.AddIn.Contract.Collections;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Xml;
using System.Xml.XPath;

namespace Microsoft.Office.InfoPath
{
    public delegate void ClickedEventHandler(object sender, ClickedEventArgs e);
    public delegate void XmlChangedEventHandler(object sender, XmlEventArgs e);
    public delegate void LoadingEventHandler(object sender, LoadingEventArgs e);
    public delegate void ViewSwitchedEventHandler(object sender, ViewSwitchedEventArgs e);

    public abstract class XmlFormHostItem
    {
        private readonly Host host;

        protected XmlFormHostItem(IRemoteArgumentArrayContract initArgs)
        {
            host = (Host)initArgs;
        }

        protected abstract string PrimaryCookie { get; }

        protected virtual void OnStartup()
        {
        }

        protected virtual void FinishInitialization()
        {
        }

        protected virtual void OnShutdown()
        {
        }

        internal void Start()
        {
            OnStartup();
            FinishInitialization();
        }

        internal void Stop()
        {
            OnShutdown();
        }

        protected object GetHostObject(string primaryType, string primaryCookie)
        {
            // The primaryCookie argument is ignored here, and any primaryType not ending in
            // ".EventManager" yields the member-less Application; in InfoPath the type and cookie
            // pick which host object comes back.
            return primaryType.EndsWith(".EventManager") ? (object)host.Events : host.Application;
        }

        public XPathNavigator CreateNavigator() { return host.MainData.CreateNavigator(); }
        public XmlNamespaceManager NamespaceManager { get { return host.NamespaceManager; } }
        public DataSource MainDataSource { get { return new DataSource(host.MainData); } }
        public DataSourceCollection DataSources { get { return new DataSourceCollection(host); } }
        public DataConnectionCollection DataConnections { get { return new DataConnectionCollection(host); } }
        public View CurrentView { get { return host.CurrentView; } }
        public ViewInfoCollection ViewInfos { get { return host.ViewInfos; } }
        public TaskPaneCollection TaskPanes { get { return host.TaskPanes; } }
        public FormTemplate Template { get { return new FormTemplate(host.TemplateFolder); } }
    }

    /// <summary>
    /// Application has no members in this stub, unlike InfoPath's, which exposes the running
    /// program's properties and methods.
    /// </summary>
    public class Application
    {
    }

    public class EventManager
    {
        internal readonly Dictionary<string, ButtonEvent> Buttons = new Dictionary<string, ButtonEvent>();
        internal readonly List<XmlEvent> Registrations = new List<XmlEvent>();
        private readonly Host host;

        internal EventManager(Host host)
        {
            this.host = host;
            ControlEvents = new ControlEventCollection(this);
            XmlEvents = new XmlEventCollection(this);
            FormEvents = new FormEvents();
        }

        public ControlEventCollection ControlEvents { get; private set; }
        public XmlEventCollection XmlEvents { get; private set; }
        public FormEvents FormEvents { get; private set; }

        internal XmlEvent Register(string xpath, string dataSourceName)
        {
            var xmlEvent = new XmlEvent(xpath, dataSourceName == "" ? host.MainData : host.DataSource(dataSourceName));
            Registrations.Add(xmlEvent);
            return xmlEvent;
        }
    }

    public class ControlEventCollection
    {
        private readonly EventManager manager;
        internal ControlEventCollection(EventManager manager) { this.manager = manager; }

        public object this[string controlId]
        {
            get
            {
                ButtonEvent button;
                if (!manager.Buttons.TryGetValue(controlId, out button))
                {
                    manager.Buttons[controlId] = button = new ButtonEvent();
                }
                return button;
            }
        }
    }

    public class ButtonEvent
    {
        public event ClickedEventHandler Clicked;

        internal void Click(XPathNavigator source, string controlId)
        {
            if (Clicked != null)
            {
                Clicked(this, new ClickedEventArgs(source, controlId));
            }
        }
    }

    public class XmlEventCollection
    {
        private readonly EventManager manager;
        internal XmlEventCollection(EventManager manager) { this.manager = manager; }
        public XmlEvent this[string xpath] { get { return manager.Register(xpath, ""); } }
        public XmlEvent this[string xpath, string dataSourceName] { get { return manager.Register(xpath, dataSourceName); } }
    }

    public class XmlEvent
    {
        internal readonly string XPath;
        internal readonly XmlDocument Document;

        internal XmlEvent(string xpath, XmlDocument document)
        {
            XPath = xpath;
            Document = document;
        }

        public event XmlChangedEventHandler Changed;

        internal void RaiseChanged(object sender, XmlEventArgs e)
        {
            if (Changed != null)
            {
                Changed(sender, e);
            }
        }
    }

    public class FormEvents
    {
        public event LoadingEventHandler Loading;
        public event ViewSwitchedEventHandler ViewSwitched;

        internal void RaiseLoading(object sender)
        {
            if (Loading != null) Loading(sender, new LoadingEventArgs());
        }

        internal void RaiseViewSwitched(object sender)
        {
            if (ViewSwitched != null) ViewSwitched(sender, new ViewSwitchedEventArgs());
        }
    }

    public class ClickedEventArgs : EventArgs
    {
        internal ClickedEventArgs(XPathNavigator source, string controlId)
        {
            Source = source;
            ControlId = controlId;
        }

        public XPathNavigator Source { get; private set; }
        public string ControlId { get; private set; }
    }

    /// <summary>
    /// This carries only Site, OldValue and NewValue; InfoPath's XmlEventArgs also tells the
    /// operation (insert, delete or change) and the nodes' old and new parents.
    /// </summary>
    public class XmlEventArgs : EventArgs
    {
        internal XmlEventArgs(XPathNavigator site, string oldValue, string newValue)
        {
            Site = site;
            OldValue = oldValue;
            NewValue = newValue;
        }

        public XPathNavigator Site { get; private set; }
        public string OldValue { get; private set; }
        public string NewValue { get; private set; }
    }

    /// <summary>
    /// These args carry nothing here, unlike InfoPath's, which also give the form's input
    /// parameters.
    /// </summary>
    public class LoadingEventArgs : EventArgs
    {
    }

    public class ViewSwitchedEventArgs : EventArgs
    {
    }

    public class DataSource
    {
        private readonly XmlDocument document;
        internal DataSource(XmlDocument document) { this.document = document; }
        public XPathNavigator CreateNavigator() { return document.CreateNavigator(); }
    }

    public class DataSourceCollection
    {
        private readonly Host host;
        internal DataSourceCollection(Host host) { this.host = host; }
        public DataSource this[string name] { get { return new DataSource(host.DataSource(name)); } }
    }

    public class DataConnectionCollection
    {
        private readonly Host host;
        internal DataConnectionCollection(Host host) { this.host = host; }
        /// <summary>
        /// Any name yields a WebServiceConnection, made on first use by Host.Connection; in
        /// InfoPath the name picks a connection declared in the template, of whatever kind, and
        /// unknown names find none.
        /// </summary>
        public DataConnection this[string name] { get { return host.Connection(name); } }
    }

    /// <summary>
    /// DataConnection declares no members here; InfoPath's declares Execute(), so code that calls
    /// Execute through the base type does not build against this stub.
    /// </summary>
    public abstract class DataConnection
    {
    }

    /// <summary>
    /// A SOAP 1.1 call to a SharePoint web service, made as InfoPath makes it.
    /// </summary>
    public class WebServiceConnection : DataConnection
    {
        internal const string SharePointNamespace = "http://schemas.microsoft.com/sharepoint/soap/";
        private readonly string name;
        private readonly Host host;

        internal WebServiceConnection(string name, Host host)
        {
            this.name = name;
            this.host = host;
        }

        public Uri ServiceUrl { get; set; }

        /// <summary>
        /// The errors navigator is never written here: a SOAP fault arrives as HTTP 500 and
        /// GetResponse throws a WebException, whereas InfoPath writes the error details under
        /// errors.
        /// </summary>
        public void Execute(XPathNavigator input, XPathNavigator output, XPathNavigator errors)
        {
            var body = new XmlDocument();
            if (input != null)
            {
                body.LoadXml(input.OuterXml);
            }
            else if (File.Exists(Path.Combine(host.TemplateFolder, name + ".xml")))
            {
                body.LoadXml(host.DataSource(name).SelectSingleNode("/dfs:myFields/dfs:queryFields/*", host.NamespaceManager).OuterXml);
            }
            else
            {
                body.AppendChild(body.CreateElement(name, SharePointNamespace));
            }

            var request = (HttpWebRequest)WebRequest.Create(ServiceUrl);
            request.Method = "POST";
            request.ContentType = "text/xml; charset=utf-8";
            request.Headers["SOAPAction"] = "\"" + SharePointNamespace + body.DocumentElement.LocalName + "\"";
            using (var writer = new StreamWriter(request.GetRequestStream()))
            {
                writer.Write("<soap:Envelope xmlns:soap=\"http://schemas.xmlsoap.org/soap/envelope/\"><soap:Body>" +
                             body.DocumentElement.OuterXml + "</soap:Body></soap:Envelope>");
            }

            var response = new XmlDocument();
            using (WebResponse webResponse = request.GetResponse())
            {
                response.Load(webResponse.GetResponseStream());
            }
            output.AppendChild(response.SelectSingleNode("/*/*[local-name() = 'Body']/*").OuterXml);
        }
    }

    public class View
    {
        internal string Name;
        private readonly TextWriter output;
        internal View(TextWriter output) { this.output = output; }
        /// <summary>
        /// Both methods only write a line, and the view is never redrawn, unlike InfoPath, which
        /// pauses and resumes refreshing the view.
        /// </summary>
        public void DisableAutoUpdate() { output.WriteLine("view updates paused"); }
        public void EnableAutoUpdate() { output.WriteLine("view updates resumed"); }
    }

    public class ViewInfo
    {
        internal ViewInfo(string name) { Name = name; }
        public string Name { get; private set; }
    }

    public class ViewInfoCollection
    {
        internal readonly List<ViewInfo> Views = new List<ViewInfo>();
        public int Count { get { return Views.Count; } }
        public ViewInfo this[int index] { get { return Views[index]; } }
    }

    public class TaskPane
    {
        private readonly TextWriter output;
        internal TaskPane(TextWriter output) { this.output = output; }

        public bool Visible
        {
            get { return visible; }
            set
            {
                visible = value;
                output.WriteLine(value ? "task pane shown" : "task pane hidden");
            }
        }

        private bool visible;
    }

    public class TaskPaneCollection
    {
        private readonly TaskPane pane;
        internal TaskPaneCollection(TaskPane pane) { this.pane = pane; }
        /// <summary>
        /// Every index gives the same single pane, so no index is out of range here; in InfoPath
        /// the index picks among the form's task panes.
        /// </summary>
        public TaskPane this[int index] { get { return pane; } }
    }

    public class FormTemplate
    {
        private readonly string folder;
        internal FormTemplate(string folder) { this.folder = folder; }

        public Stream OpenFileFromPackage(string fileName)
        {
            return File.OpenRead(Path.Combine(folder, fileName));
        }
    }
}
