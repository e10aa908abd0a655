using System;
using System.Xml.XPath;
using System.Xml;
using System.Collections.Generic;
using System.Linq;

namespace Norrevik
{
    /// <summary>
    /// Represents a field mapping in the InfoPath form.
    /// </summary>
    internal class Mapping
    {
        /// <summary>
        /// Path to Level node of Mapping.
        /// </summary>
        internal const string PathLevel = "*[local-name() = 'Properties']/*[local-name() = 'Level']";

        /// <summary>
        /// The Xml NameSpaceManager from InfoPath.
        /// </summary>
        private static XmlNamespaceManager namespaceManager;

        /// <summary>
        /// Gets or sets the XmlNamespaceManager.
        /// </summary>
        internal static XmlNamespaceManager NamespaceManager
        {
            get { return namespaceManager; }
            set { namespaceManager = value; }
        }
        
        #region Properties

        /// <summary>
        /// Gets the level of this mapping.
        /// </summary>
        internal int Level { get; private set; }

        /// <summary>
        /// Gets the name of the parent mapping to this one.
        /// </summary>
        internal string Parent { get; private set; }

        /// <summary>
        /// Gets the name of this mapping.
        /// </summary>
        internal string MappingName { get; private set; }

        /// <summary>
        /// Gets the list name for this mapping.
        /// </summary>
        internal ListName ListName { get; private set; }

        /// <summary>
        /// Gets the path of the field to use as the list item ID.
        /// </summary>
        internal string ListIdPath { get; private set; }

        /// <summary>
        /// Gets the path to the repeating groups for this mapping.
        /// </summary>
        internal string BasePath { get; private set; }

        #endregion

        #region Working Variables

        /// <summary>
        /// The XML node for this mapping.
        /// </summary>
        private XPathNavigator BaseNode;

        #endregion
        
        /// <summary>
        /// Creates a new instance of Mapping.
        /// </summary>
        internal Mapping(XPathNavigator node)
        {
            // Kept so that GetFields can later search beneath this mapping.
            this.BaseNode = node;
            this.Level = GetMappingLevelNumber(node);
            // The mapping node must have Properties/ParentMapping and a mappingName attribute. If
            // either is missing, SelectNode returns null and reading Value throws.
            this.Parent = GetParentMappingName(node).Value;
            this.ListName = GetListName(node);
            this.ListIdPath = GetListIdPath(node);
            this.BasePath = GetRepeatingItemPath(node);
            this.MappingName = GetMappingName(node).Value;
        }
        
        /// <summary>
        /// Convenience method to select an XML node relative to a starting node.
        /// </summary>
        internal static XPathNavigator SelectNode(XPathNavigator start, string xpath)
        {
            // All lookups share the static NamespaceManager, which must be set before any query
            // that uses prefixes.
            return start.SelectSingleNode(xpath, Mapping.NamespaceManager);
        }

        /// <summary>
        /// Gets the level of a mapping.
        /// </summary>
        internal static XPathNavigator GetMappingLevel(XPathNavigator mappingNode)
        {
            return SelectNode(mappingNode, PathLevel);
        }

        /// <summary>
        /// Gets the level of a mapping as an integer.
        /// </summary>
        internal static int GetMappingLevelNumber(XPathNavigator mappingNode)
        {
            // The Level node must exist. A value that is empty or not numeric becomes 0, e.g. "2"
            // gives 2 and "x" gives 0, and 0 makes the mapping top-level.
            string s = GetMappingLevel(mappingNode).Value;
            int outValue;
            if (!Int32.TryParse(s, out outValue))
            {
                outValue = 0;
            }
            return outValue;
        }

        /// <summary>
        /// Gets the name of the parent mapping to this one.
        /// </summary>
        internal static XPathNavigator GetParentMappingName(XPathNavigator mappingNode)
        {
            return SelectNode(mappingNode, @"*[local-name() = 'Properties']/*[local-name() = 'ParentMapping']");
        }
        
        /// <summary>
        /// Gets the name of the mapping.
        /// </summary>
        internal static XPathNavigator GetMappingName(XPathNavigator mappingNode)
        {
            return SelectNode(mappingNode, @"@*[local-name() = 'mappingName']");
        }

        /// <summary>
        /// Gets the list name of the mapping.
        /// </summary>
        private static ListName GetListName(XPathNavigator mapping)
        {
            // The descendant axis takes the first ListCollection in document order, which may sit
            // inside a nested mapping. It must exist and carry a ListName attribute, or this
            // throws.
            XPathNavigator listCollection = mapping.SelectSingleNode(@".//*[local-name() = 'ListCollection']");
            XPathNavigator useName = listCollection.SelectSingleNode(@"@*[local-name() = 'useName']");
            XPathNavigator name = listCollection.SelectSingleNode(@"@*[local-name() = 'ListName']");

            // UseName is true only for the exact lowercase "true". A missing attribute gives
            // false.
            return new ListName
            {
                ID = listCollection.Value,
                UseName = useName != null && useName.Value == @"true",
                Name = name.Value
            };
        }

        /// <summary>
        /// Gets the mapping path for the list ID field, if one exists.
        /// </summary>
        internal static string GetListIdPath(XPathNavigator mapping)
        {
            // The first FormField flagged IsId at any depth is used. The result is null when there
            // is none.
            XPathNavigator idItem = mapping.SelectSingleNode(@".//*[local-name() = 'FormField'][@*[local-name() = 'IsId'] = 'true']");
            return idItem == null ? null : idItem.Value;
        }

        /// <summary>
        /// Gets the path to the repeating group of the mapping.
        /// </summary>
        public static string GetRepeatingItemPath(XPathNavigator mappingNode)
        {
			// A RepeatingGroup must exist somewhere below the mapping, or reading Value throws.
			return mappingNode.SelectSingleNode(@".//*[local-name() = 'RepeatingGroup']").Value;
        }

        /// <summary>
        /// Gets nodes containing the child fields of this mapping.
        /// </summary>
        internal XPathNodeIterator GetFields()
        {
            // This returns Mapping elements at any depth, not only direct children.
            return this.BaseNode.Select(@".//*[local-name() = 'Mapping']");
        }

        /// <summary>
        /// Determines whether a field node is not a custom ID field in the mapping.
        /// </summary>
        internal static bool IsNonIdField(XPathNavigator nav)
        {
            // Only direct FormField children are checked, and only the exact "true" marks an ID,
            // so "True" counts as a non-ID field.
            return nav.SelectSingleNode(@"*[local-name() = 'FormField']/@*[local-name() = 'IsId' and . = 'true']") == null;
        }

        /// <summary>
        /// Returns list of field nodes except the custom ID fields.
        /// </summary>
        internal IEnumerable<XPathNavigator> GetNonIdFields()
        {
            return GetFields().OfType<XPathNavigator>().Where(IsNonIdField);
        }
    }
}
