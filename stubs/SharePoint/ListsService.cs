// Stand-in for SharePoint's Lists web service (/_vti_bin/Lists.asmx), which can't be had here: a
// small SOAP 1.1 server on 127.0.0.1 that answers GetListCollection, GetList and UpdateListItems for
// the lists of a site file, keeping their items in memory.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Xml;

namespace SharePoint
{
    public class ListsService
    {
        private const string Soap = "http://schemas.microsoft.com/sharepoint/soap/";
        private const string ServicePath = "/_vti_bin/Lists.asmx";
        private readonly XmlDocument site = new XmlDocument();
        private readonly Dictionary<XmlElement, SortedDictionary<int, Dictionary<string, string>>> items =
            new Dictionary<XmlElement, SortedDictionary<int, Dictionary<string, string>>>();
        private readonly TextWriter log;
        private readonly HttpListener listener = new HttpListener();

        public static void Main(string[] args)
        {
            if (args.Length != 2)
            {
                Console.Error.WriteLine("usage: SharePoint.exe PORT SITE_FILE");
                Environment.Exit(2);
            }
            new ListsService(args[1], Console.Out).Start(int.Parse(args[0]));
            Console.WriteLine("Lists web service at http://127.0.0.1:" + args[0] + "/");
            Thread.Sleep(Timeout.Infinite);
        }

        public ListsService(string siteFile, TextWriter log)
        {
            site.Load(siteFile);
            this.log = log;
            foreach (XmlElement list in site.SelectNodes("/Site/List"))
            {
                items[list] = new SortedDictionary<int, Dictionary<string, string>>();
            }
        }

        public void Start(int port)
        {
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            new Thread(() =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext context;
                    try { context = listener.GetContext(); }
                    catch (HttpListenerException) { return; }
                    catch (ObjectDisposedException) { return; }
                    lock (items) { Answer(context); }
                }
            }) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            listener.Close();
        }

        private void Answer(HttpListenerContext context)
        {
            string body;
            int status = 200;
            string path = context.Request.Url.AbsolutePath;
            try
            {
                // Anything but a POST to Lists.asmx gives a SOAP fault here; SharePoint's service
                // also answers GET requests with its description pages.
                if (context.Request.HttpMethod != "POST" || !path.EndsWith(ServicePath, StringComparison.OrdinalIgnoreCase))
                {
                    throw new FileNotFoundException("No web service at " + path);
                }
                var request = new XmlDocument();
                request.Load(context.Request.InputStream);
                var operation = (XmlElement)request.SelectSingleNode("/*/*[local-name() = 'Body']/*");
                body = Call(operation, path.Substring(0, path.Length - ServicePath.Length)).OuterXml;
            }
            catch (Exception e)
            {
                status = 500;
                body = "<soap:Fault><faultcode>soap:Server</faultcode><faultstring>" + System.Security.SecurityElement.Escape(e.Message) + "</faultstring></soap:Fault>";
            }
            byte[] data = Encoding.UTF8.GetBytes("<?xml version=\"1.0\" encoding=\"utf-8\"?><soap:Envelope xmlns:soap=\"http://schemas.xmlsoap.org/soap/envelope/\"><soap:Body>" +
                                                 body + "</soap:Body></soap:Envelope>");
            context.Response.StatusCode = status;
            context.Response.ContentType = "text/xml; charset=utf-8";
            context.Response.OutputStream.Write(data, 0, data.Length);
            context.Response.Close();
        }

        /// <summary>Answers one operation for the site at sitePath, which begins each list's DefaultViewUrl, as SharePoint's server-relative URLs do.</summary>
        private XmlElement Call(XmlElement operation, string sitePath)
        {
            var response = new XmlDocument();
            XmlElement result = Element(Element(response, operation.LocalName + "Response"), operation.LocalName + "Result");
            switch (operation.LocalName)
            {
                case "GetListCollection":
                    XmlElement lists = Element(result, "Lists");
                    foreach (XmlElement list in items.Keys)
                    {
                        // Each list entry carries only ID, Title and DefaultViewUrl, while
                        // SharePoint's GetListCollection returns many more attributes for each
                        // list.
                        XmlElement entry = Element(lists, "List");
                        foreach (string name in new[] { "ID", "Title" })
                        {
                            entry.SetAttribute(name, list.GetAttribute(name));
                        }
                        entry.SetAttribute("DefaultViewUrl", sitePath + list.GetAttribute("DefaultViewUrl"));
                    }
                    break;
                case "GetList":
                    XmlElement found = FindList(Parameter(operation, "listName"));
                    // The answer holds only ID, Title and copies of the site file's Field
                    // elements; SharePoint's GetList returns many more list attributes and its own
                    // built-in fields.
                    XmlElement listNode = Element(result, "List");
                    listNode.SetAttribute("ID", found.GetAttribute("ID"));
                    listNode.SetAttribute("Title", found.GetAttribute("Title"));
                    XmlElement fields = Element(listNode, "Fields");
                    foreach (XmlElement field in found.SelectNodes("Field"))
                    {
                        XmlElement copy = Element(fields, "Field");
                        foreach (XmlAttribute attribute in field.Attributes)
                        {
                            copy.SetAttribute(attribute.Name, attribute.Value);
                        }
                    }
                    break;
                case "UpdateListItems":
                    XmlElement target = FindList(Parameter(operation, "listName"));
                    XmlElement results = Element(result, "Results");
                    foreach (XmlElement method in operation.SelectNodes("*[local-name() = 'updates']/*[local-name() = 'Batch']/*[local-name() = 'Method']"))
                    {
                        Update(target, method, Element(results, "Result"));
                    }
                    break;
                default:
                    throw new NotSupportedException("Unknown operation " + operation.LocalName);
            }
            return response.DocumentElement;
        }

        private static XmlElement Element(XmlNode parent, string name)
        {
            XmlDocument document = parent as XmlDocument ?? parent.OwnerDocument;
            return (XmlElement)parent.AppendChild(document.CreateElement(name, Soap));
        }

        private static string Parameter(XmlElement operation, string name)
        {
            XmlNode node = operation.SelectSingleNode("*[local-name() = '" + name + "']");
            return node == null ? "" : node.InnerText;
        }

        private XmlElement FindList(string name)
        {
            XmlElement list = items.Keys.FirstOrDefault(l =>
                string.Equals(l.GetAttribute("ID").Trim('{', '}'), name.Trim('{', '}'), StringComparison.OrdinalIgnoreCase) ||
                string.Equals(l.GetAttribute("Title"), name, StringComparison.OrdinalIgnoreCase));
            if (list == null)
            {
                throw new ArgumentException("List does not exist: " + name);
            }
            return list;
        }

        /// <summary>
        /// Runs one Method of a batch: New adds an item with the list's next ID, Update changes the
        /// item that Field ID names. A field the list lacks, or a missing item, stores nothing.
        /// </summary>
        private void Update(XmlElement list, XmlElement method, XmlElement result)
        {
            string command = method.GetAttribute("Cmd");
            result.SetAttribute("ID", method.GetAttribute("ID") + "," + command);
            var values = method.SelectNodes("*[local-name() = 'Field']").Cast<XmlElement>()
                .ToDictionary(f => f.GetAttribute("Name"), f => f.InnerText);
            SortedDictionary<int, Dictionary<string, string>> listItems = items[list];
            string error = null;
            int id = 0;
            string unknown = values.Keys.FirstOrDefault(name => list.SelectSingleNode("Field[@Name = '" + name.Replace("'", "") + "']") == null);
            if (unknown != null)
            {
                error = "Column '" + unknown + "' does not exist in list " + list.GetAttribute("Title") + ".";
            }
            else if (command == "New")
            {
                id = listItems.Count == 0 ? 1 : listItems.Keys.Max() + 1;
                listItems[id] = new Dictionary<string, string>();
            }
            else if (command != "Update" || !values.ContainsKey("ID") || !int.TryParse(values["ID"], out id) || !listItems.ContainsKey(id))
            {
                error = "Item does not exist. It may have been deleted by another user.";
            }

            Element(result, "ErrorCode").InnerText = error == null ? "0x00000000" : "0x81020016";
            if (error != null)
            {
                Element(result, "ErrorText").InnerText = error;
                return;
            }
            Dictionary<string, string> item = listItems[id];
            foreach (var value in values.Where(v => v.Key != "ID"))
            {
                item[value.Key] = value.Value;
            }
            // The row holds only ows_ID and the fields stored so far; SharePoint's row also holds
            // fields it sets itself, such as Created and Modified.
            XmlElement row = (XmlElement)result.AppendChild(result.OwnerDocument.CreateElement("z", "row", "#RowsetSchema"));
            row.SetAttribute("ows_ID", id.ToString());
            foreach (var value in item)
            {
                row.SetAttribute("ows_" + value.Key, value.Value);
            }
            log.WriteLine("stored {0} {1}: {2}", list.GetAttribute("Title"), id,
                string.Join(", ", item.Select(v => v.Key + "=" + v.Value)));
        }
    }
}
