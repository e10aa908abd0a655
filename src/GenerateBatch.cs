using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Xml.XPath;

namespace Norrevik
{
    /// <summary>
    /// Builds the Batch of SharePoint's UpdateListItems from a mapping and a filled form.
    /// </summary>
    internal static class GenerateBatch
    {
        /// <summary>
        /// Returns a namespace manager holding the prefixes declared on the document's root, so
        /// that mapped XPaths select in the form.
        /// </summary>
        internal static XmlNamespaceManager BuildNamespaceManager(XmlDocument doc)
        {
            var manager = new XmlNamespaceManager(doc.NameTable);
            foreach (XmlAttribute attribute in doc.DocumentElement.Attributes)
            {
                if (attribute.Prefix == "xmlns")
                {
                    manager.AddNamespace(attribute.LocalName, attribute.Value);
                }
            }
            return manager;
        }

        /// <summary>
        /// Returns the batch for the mapping's rows under sourceNode, or null when it holds no row.
        /// </summary>
        internal static XmlElement GenerateBatchElement(XmlNode sourceNode, XmlNamespaceManager namespaceManager,
            Mapping mapping, string parentId, out Dictionary<int, XmlNode> methodMap)
        {
            methodMap = new Dictionary<int, XmlNode>();
            XmlElement batch = new XmlDocument().CreateElement("Batch");
            batch.SetAttribute("OnError", "Continue");
            BuildBatchMulti(mapping, sourceNode, namespaceManager, parentId, batch, methodMap);
            return batch.HasChildNodes ? batch : null;
        }

        /// <summary>
        /// Appends one Method a row: Update with the row's ID where the mapping's ID field has one,
        /// else New. With no source node, one Method names each mapped column with an empty value.
        /// </summary>
        internal static void BuildBatchMulti(Mapping mapping, XmlNode sourceNode, XmlNamespaceManager namespaceManager,
            string parentId, XmlElement batch, Dictionary<int, XmlNode> methodMap)
        {
            IEnumerable<XmlNode> rows = sourceNode == null ? new XmlNode[] { null }
                : string.IsNullOrEmpty(mapping.BasePath) ? new[] { sourceNode }
                : sourceNode.SelectNodes(mapping.BasePath, namespaceManager).Cast<XmlNode>();
            int methodId = 0;
            foreach (XmlNode row in rows)
            {
                XmlElement method = batch.OwnerDocument.CreateElement("Method");
                method.SetAttribute("ID", (++methodId).ToString());
                XmlNode idNode = row == null || string.IsNullOrEmpty(mapping.ListIdPath) ? null
                    : row.SelectSingleNode(mapping.ListIdPath, namespaceManager);
                bool isUpdate = idNode != null && idNode.InnerText != "";
                method.SetAttribute("Cmd", isUpdate ? "Update" : "New");
                if (isUpdate)
                {
                    AddField(method, "ID", idNode.InnerText);
                }

                foreach (XPathNavigator field in mapping.GetNonIdFields())
                {
                    XPathNavigator formField = field.SelectSingleNode("*[local-name() = 'FormField']");
                    XPathNavigator column = field.SelectSingleNode("*[local-name() = 'SharePointColumn']");
                    if (formField == null || column == null || formField.Value == "" || column.Value == "")
                    {
                        continue;
                    }
                    XmlNode valueNode = row == null ? null : row.SelectSingleNode(formField.Value, namespaceManager);
                    if (row != null && valueNode == null)
                    {
                        continue;
                    }
                    XPathNavigator isRichText = formField.SelectSingleNode("@*[local-name() = 'IsRichText']");
                    AddField(method, column.Value, valueNode == null ? ""
                        : isRichText != null && isRichText.Value == "true" ? valueNode.InnerXml : valueNode.InnerText);
                }

                batch.AppendChild(method);
                if (methodMap != null)
                {
                    methodMap[methodId] = row;
                }
            }
        }

        private static void AddField(XmlElement method, string name, string value)
        {
            XmlElement field = method.OwnerDocument.CreateElement("Field");
            field.SetAttribute("Name", name);
            field.InnerText = value;
            method.AppendChild(field);
        }
    }
}
