using System.Collections.Generic;
using System.Xml.XPath;
using System;
using System.Linq;

namespace Norrevik
{
    /// <summary>
    /// Represents a collection of Mappings from a data source.
    /// </summary>
    internal class MappingSource
    {
        /// <summary>
        /// Gets or sets list of top level mappings.
        /// </summary>
        internal List<Mapping> TopLevelMappings { get; set; }

        /// <summary>
        /// Gets or sets list of all mappings.
        /// </summary>
        internal List<Mapping> AllMappings { get; set; }

        /// <summary>
        /// Creates a new instance of MappingSource.
        /// </summary>
        internal MappingSource()
        {
            this.TopLevelMappings = new List<Mapping>();
            this.AllMappings = new List<Mapping>();
        }

        /// <summary>
        /// Gets list of child mappings.
        /// </summary>
        internal IEnumerable<Mapping> GetChildMappings(Mapping mapping)
        {
            // A child is exactly one level deeper and names this mapping as its parent, ignoring
            // case. Every match is returned, including duplicates. This mapping's name must not be
            // null.
            return this.AllMappings.Where(m => m.Level == mapping.Level + 1 && mapping.MappingName.Equals(m.Parent, StringComparison.InvariantCultureIgnoreCase));            
        }

        /// <summary>
        /// Adds a mapping to the appropriate list based on nesting level
        /// </summary>
        internal void Add(XPathNavigator nav)
        {
            Mapping mapping = new Mapping(nav);
            this.AllMappings.Add(mapping);
            // Every mapping goes into AllMappings. Level 0, which includes unparsable levels, also
            // goes into TopLevelMappings. Adding the same node twice lists it twice.
            if (mapping.Level == 0)
            {
                this.TopLevelMappings.Add(mapping);
            }
        }
    }
}
