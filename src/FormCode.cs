/*
 * Builds mapping definitions that tie fields of an InfoPath form template to SharePoint list
 * columns, then uploads XML form files through them. InternalStartup attaches every button and
 * XML-change handler. Loading and button clicks call the SharePoint Lists.asmx service through the
 * GetListCollection and GetList data connections to fill the ListCollection and ColumnList
 * secondary sources. An attached template is unpacked and its sample data turned into a tree
 * description in the Util source, which the task pane shows; the chosen node comes back through
 * /Util/TreeStateNode and is written into the mapping row recorded in g_CurrentNodeMapInfoNode and
 * g_CurrentMappingNode. Mappings can be imported or exported through XSLT, and file imports hand
 * each top-level mapping to ShpListSubmit with the serviceUrl left by the last list-schema query.
 */
using System;
using System.AddIn.Contract.Collections;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Windows.Forms;
using System.Xml;
using System.Xml.XPath;
using System.Xml.Xsl;
using System.Text;
using System.IO;
using Microsoft.Office.InfoPath;

namespace Norrevik
{
    /// <summary>
    /// Host item for the form. FinishInitialization runs InternalStartup, which reads the
    /// EventManager field, so that field must already have been fetched in OnStartup before any
    /// handler can be attached.
    /// </summary>
    [Microsoft.VisualStudio.Tools.Applications.Contract.EntryPointAttribute(0)]
    public sealed class FormCode : XmlFormHostItem
    {
        /// <summary>
        /// Title shared by most message boxes in this class, so every prompt shows the same
        /// caption.
        /// </summary>
        private const string MESSAGE_BOX_TITLE = "Norrevik InfoPath To SharePoint List Tool";

        // SingleList XPaths
        private const string MappingsPath = "/my:myFields/my:MappingDefinition/my:Mappings";
        /// <summary>
        /// MappingsPath selects every Mappings group, top-level and child alike. ListUrlPath is the
        /// site URL field; it is read before every web service call, rewritten by
        /// EnsureValidSiteUrl, and used by btnAddTopMapping_Clicked as the node new groups are
        /// inserted before.
        /// </summary>
        private const string ListUrlPath = "/my:myFields/my:MappingDefinition/my:SharePointListURL";
        //Variables to hold the Targeted Nodes details
        private XPathNavigator g_CurrentNodeMapInfoNode;
        /// <summary>
        /// Both navigators are set by StartNodeSelection when a select button is clicked and read
        /// later by Util__TreeStateNode_Changed; until the first click the first one is null and
        /// tree-state changes are ignored.
        /// </summary>
        private XPathNavigator g_CurrentMappingNode;

        /// <summary>
        /// Holds the Lists.asmx URL from the most recent QueryListDefinition call; it stays empty
        /// until a list schema has been loaded, and ImportFile passes whatever value is here to
        /// every upload handler.
        /// </summary>
        private String serviceUrl = "";
        /// <summary>
        /// Becomes true once ExtractXSN finishes without an exception.
        /// </summary>
        private bool isXsnProcessed;
        private bool isFolder;

        #region Form Events

        /// <summary>
        /// Attaches the handlers for the form's buttons, its Loading and ViewSwitched events, and
        /// changes to several main and Util data source nodes. Some handlers below check the
        /// sender's name before doing any work, so they act only when the named node itself
        /// changed.
        /// </summary>
        public void InternalStartup()
        {
            ((ButtonEvent)EventManager.ControlEvents["btnExtractSchema"]).Clicked += new ClickedEventHandler(btnExtractSchema_Clicked);
            // The two-argument form binds to the Util secondary data source; this node is the
            // channel through which the task pane reports the node the user picked.
            EventManager.XmlEvents["/Util/TreeStateNode", "Util"].Changed += new XmlChangedEventHandler(Util__TreeStateNode_Changed);
            ((ButtonEvent)EventManager.ControlEvents["btnSelectNode"]).Clicked += new ClickedEventHandler(btnSelectNode_Clicked);
            ((ButtonEvent)EventManager.ControlEvents["btnSelectGroup"]).Clicked += new ClickedEventHandler(btnSelectGroup_Clicked);
            ((ButtonEvent)EventManager.ControlEvents["btnImportForms"]).Clicked += new ClickedEventHandler(btnImportForms_Clicked);
            EventManager.FormEvents.ViewSwitched += new ViewSwitchedEventHandler(FormEvents_ViewSwitched);
            ((ButtonEvent)EventManager.ControlEvents["btnGetSharepointLists"]).Clicked += new ClickedEventHandler(btnGetSharepointLists_Clicked);
            // These four bindings drive the automatic behaviour: toggling repeating mode, hiding
            // the pane after a field edit, loading columns when a list is chosen, and unpacking a
            // newly attached template.
            EventManager.XmlEvents["/my:myFields/my:MappingDefinition/my:Mappings/my:IsRepeating"].Changed += new XmlChangedEventHandler(IsRepeating_Changed);
            EventManager.XmlEvents["/my:myFields/my:MappingDefinition/my:Mappings/my:Mapping/my:FormField"].Changed += new XmlChangedEventHandler(FormField_Changed);
            EventManager.XmlEvents["/my:myFields/my:MappingDefinition/my:Mappings/my:ListCollection"].Changed += new XmlChangedEventHandler(MappingList_Changed);
            EventManager.XmlEvents["/my:myFields/my:SourceXSN"].Changed += new XmlChangedEventHandler(SourceXsn_Changed);
            ((ButtonEvent)EventManager.ControlEvents["btnBrowse"]).Clicked += new ClickedEventHandler(btnBrowse_Clicked);
            ((ButtonEvent)EventManager.ControlEvents["btnImportMapping"]).Clicked += new ClickedEventHandler(btnImportMapping_Clicked);
            ((ButtonEvent)EventManager.ControlEvents["btnQrulesMap"]).Clicked += new ClickedEventHandler(btnQrulesMap_Clicked);
            // Loading is where saved state is refreshed, so handlers below can assume the list
            // dropdowns have been filled for a form that already had a site URL.
            EventManager.FormEvents.Loading += new LoadingEventHandler(FormEvents_Loading);
            ((ButtonEvent)EventManager.ControlEvents["btnAddChild"]).Clicked += new ClickedEventHandler(btnAddChild_Clicked);
            ((ButtonEvent)EventManager.ControlEvents["btnDeleteMapping"]).Clicked += new ClickedEventHandler(btnDeleteMapping_Clicked);
            ((ButtonEvent)EventManager.ControlEvents["btnAddTopMapping"]).Clicked += new ClickedEventHandler(btnAddTopMapping_Clicked);
            ((ButtonEvent)EventManager.ControlEvents["btnRefreshList"]).Clicked += new ClickedEventHandler(btnRefreshList_Clicked);
        }

        /// <summary>
        /// Refreshes the SharePoint dropdowns for a form opened with a saved site URL, and when
        /// both a template and a list are present it reloads column lists and re-extracts the
        /// template so the schema tree is ready. The trial flag is updated on every load, whatever
        /// the URL state.
        /// </summary>
        public void FormEvents_Loading(object sender, LoadingEventArgs e)
        {
            // The static Mapping helpers used by GetParentMapping, btnAddChild_Clicked and
            // DeleteMapping resolve the my: prefix through this manager, so it is assigned before
            // anything else runs.
            Mapping.NamespaceManager = NamespaceManager;

            XPathNavigator navPath = this.CreateNavigator().SelectSingleNode(ListUrlPath, this.NamespaceManager);

            // The URL node must exist in the form schema; only its value may be empty, in which
            // case no web service call is made on load.
            if (!string.IsNullOrEmpty(navPath.Value))
            {
                GetSharePointLists();
                // Columns are loaded before the template is extracted; a failure in either shows
                // its own message and does not stop the license check below.
                if (this.ReadyToExtract())
                {
                    GetListCollectionColums();
                    ExtractXSN();
                }
            }

            CheckLicense();
        }

        /// <summary>
        /// Writes "true" into FormLogic's IsTrialMode when Licensing reports no activation, and
        /// "false" otherwise, because XmlConvert.ToString gives lowercase XML booleans. A FormLogic
        /// source without that node is left untouched.
        /// </summary>
        private void CheckLicense()
        {
            var node = DataSources["FormLogic"].CreateNavigator().SelectSingleNode("/*/Values/IsTrialMode");
            if (node != null)
            {
                node.SetValue(XmlConvert.ToString(!Licensing.IsActivated));
            }
        }

        public void btnGetSharepointLists_Clicked(object sender, ClickedEventArgs e)
        {
            GetSharePointLists();
        }
        #endregion

        #region SharePoint

        /// <summary>
        /// Normalises the site URL, rejects an empty URL or one pointing into a list, calls
        /// GetLists on that site's Lists.asmx and rebuilds the ListCollection source from the
        /// answer. Connection failures and any other exception end in a message box and leave
        /// ListCollection as it was.
        /// </summary>
        private void GetSharePointLists()
        {
            //Ensure Validity
            XPathNavigator navPath = this.CreateNavigator().SelectSingleNode(ListUrlPath, this.NamespaceManager);
            // EnsureValidSiteUrl may rewrite the field itself, for example dropping a trailing
            // "/default.aspx", so the stored URL and the value used here stay the same.
            var siteUrl = EnsureValidSiteUrl(navPath);

            if (siteUrl.Equals(string.Empty))
            {
                MessageBox.Show("Please enter the SharePoint Site URL.", MESSAGE_BOX_TITLE, MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
            }
            else if (siteUrl.Contains("/Lists/"))
            {
                MessageBox.Show("Please enter the SharePoint Site URL, not the list URL", MESSAGE_BOX_TITLE, MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
            }
            else
            {
                // WebException is caught first so connection and authentication problems get their
                // own hint; everything else, including a malformed URL rejected by the Uri
                // constructor, falls to the generic handler.
                try
                {
                    //From here on siteUrl value must be exclude the "/Defaul.aspx" part/
                    string webServiceUrl = siteUrl + "/_vti_bin/Lists.asmx";

                    //Update the webservice connection
                    WebServiceConnection listCollectionConnection = (WebServiceConnection)this.DataConnections["GetListCollection"];
                    // Repointing the connection on every call lets the same data connection serve
                    // whatever site is typed into the form.
                    listCollectionConnection.ServiceUrl = new Uri(webServiceUrl);

                    //Query the webservice
                    XmlDocument getListDoc = new XmlDocument();
                    XmlDocument getListDocResp = new XmlDocument();

                    XPathNavigator navGetList = getListDoc.CreateNavigator();
                    XPathNavigator navGetListResp = getListDocResp.CreateNavigator();

                    // WebServiceConnection.Execute takes input, output and errors in that order: a
                    // null input sends the connection's own query fields, the service response
                    // lands in getListDoc and error details in getListDocResp.
                    listCollectionConnection.Execute(null, navGetList, navGetListResp);

                    //Select the result nodes from the webservice response
                    XmlNamespaceManager nsMgrGetList = new XmlNamespaceManager(navGetList.NameTable);
                    nsMgrGetList.AddNamespace("output", "http://schemas.microsoft.com/sharepoint/soap/");
                    // The search runs on getListDoc because that document received the service
                    // response.
                    XmlNode xListCollectionNode = getListDoc.SelectSingleNode("//output:Lists", nsMgrGetList);

                    //if not null, extract the lists computed into the ListCollection.
                    if (xListCollectionNode != null)
                    {
                        // GetListCollection clears the existing entries before adding, so stale
                        // lists from a previous site do not remain.
                        GetListCollection(xListCollectionNode);
                    }
                    else
                    {
                        MessageBox.Show("No lists found.Please check the SharePoint Site URL.", MESSAGE_BOX_TITLE, MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                    }
                }
                catch (System.Net.WebException we)
                {
                    MessageBox.Show("Could not connect to the specified site URL. Please check the SharePoint Site URL." + Environment.NewLine +
                        "If your SharePoint site requires additional authentication, please close the form, log into the site and try again." + Environment.NewLine +
                        "Exception:" + Environment.NewLine + we.Message,
                        MESSAGE_BOX_TITLE, MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                }
                catch (Exception ex)
                {
                    MessageBox.Show("Error occurred in function BtnGetSharepointLists_Clicked(). \n Details: " + ex.Message, MESSAGE_BOX_TITLE);
                }
            }
        }
        #endregion

        #region Extract Schema
        public void btnExtractSchema_Clicked(object sender, ClickedEventArgs e)
        {
            ExtractListSchema(null);
        }

        // are there enough valuse to perform the Extract Schema operation
        private bool ReadyToExtract()
        {
            // True only when the SourceXSN attachment and a ListCollection value are both
            // non-empty. SelectSingleNode takes the first match, so only the first Mappings
            // group's list is checked, and both nodes are expected to exist in the main source.
            var xpeThisDoc = CreateNavigator();
            var xpFileToImport = xpeThisDoc.SelectSingleNode("my:myFields/my:SourceXSN", NamespaceManager);
            var columnListName = xpeThisDoc.SelectSingleNode("/my:myFields/my:MappingDefinition/my:Mappings/my:ListCollection", NamespaceManager);
            return
                !string.IsNullOrEmpty(xpFileToImport.Value) &&
                !string.IsNullOrEmpty(columnListName.Value);
        }

        /// <summary>
        /// Loads the columns of the list named by the given ListCollection node into ColumnList. A
        /// null node does nothing at all; a missing site URL or an unselected list shows a prompt
        /// instead of calling the service.
        /// </summary>
        private void ExtractListSchema(XPathNavigator listCollectionNode)
        {
            // we can only perform this operation when an item has been selected in the dropdown
            if (listCollectionNode == null)
                return;

            //Ensure Validity
            var xpeThisDoc = CreateNavigator();
            var navPath = xpeThisDoc.SelectSingleNode(ListUrlPath, this.NamespaceManager);
            // This value, taken from the dropdown, is used both as the GetList listName and as the
            // listId that keys the ColumnList entry.
            string columnListName = listCollectionNode.Value;

            if (!string.IsNullOrEmpty(navPath.Value))
            {
                if (!string.IsNullOrEmpty(columnListName))
                {
                    // The whole site-URL node is passed, not just its text, because
                    // EnsureValidSiteUrl may write a corrected URL back into it.
                    LoadListColumns(navPath, columnListName);
                }
                else
                {
                    MessageBox.Show("Please select the SharePoint List.", MESSAGE_BOX_TITLE, MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                }
            }
            else
            {
                MessageBox.Show("Please specify the SharePoint Site URL.", MESSAGE_BOX_TITLE, MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
            }
        }
        #endregion

        #region Data Changed
        /// <summary>
        /// Editing a FormField by hand closes the schema tree, the same as when a tree selection is
        /// written back into the field.
        /// </summary>
        public void FormField_Changed(object sender, XmlEventArgs e)
        {
            HidePane();
        }

        /// <summary>
        /// Guards a group's switch between repeating and non-repeating mode. A prompt appears only
        /// when the group has a filled mapping row and the new flag disagrees with its
        /// RepeatingGroup: "true" while RepeatingGroup is empty, or "false" while it holds a path.
        /// Yes clears the group path and replaces the rows; No puts the old flag back.
        /// </summary>
        public void IsRepeating_Changed(object sender, XmlEventArgs e)
        {
            XPathNavigator xpnNode = (XPathNavigator)sender;
            // The binding can also report changes for other nodes; only a change on IsRepeating
            // itself is handled.
            if (xpnNode.Name != "my:IsRepeating") return;
            // e.Site is the IsRepeating node, so its parent is the Mappings group whose rows may
            // be replaced.
            XPathNavigator xpnGroup = e.Site.SelectSingleNode("..", NamespaceManager);
            XPathNodeIterator xpniCols = xpnGroup.Select("my:Mapping", NamespaceManager);

            // A row counts as filled when either its form field or its SharePoint column has text;
            // a group of only blank rows switches modes without any prompt.
            XPathNavigator xpnFirstMapping = xpnGroup.SelectSingleNode("my:Mapping[my:FormField != '' or my:SharePointColumn != '']", NamespaceManager);

            if (null != xpnFirstMapping)
            {
                XPathNavigator xpnGroupIndicator = xpnGroup.SelectSingleNode("my:RepeatingGroup", NamespaceManager);

                // A null new value is treated as empty, which matches neither "true" nor "false",
                // so no prompt appears.
                string sNewValue = e.NewValue == null ? "" : e.NewValue;

                if ((sNewValue.Equals("true") && (xpnGroupIndicator.Value == ""))
                    || (sNewValue.Equals("false") && (xpnGroupIndicator.Value != "")))
                {
                    DialogResult drRslt = MessageBox.Show("Changing will delete existing mapping for this list. \nContinue?", MESSAGE_BOX_TITLE, MessageBoxButtons.YesNo, MessageBoxIcon.Question);
                    if (drRslt.Equals(DialogResult.Yes))
                    {
                        // Clearing RepeatingGroup first keeps the group consistent with the new
                        // mode before any row is touched.
                        xpnGroupIndicator.SetValue("");
                        XPathNavigator xpnNewMapping = xpnFirstMapping.Clone();
                        XPathNavigator xpnLastMapping = xpnGroup.SelectSingleNode("my:Mapping[last()]", NamespaceManager);
                        // DeleteRange removes the first filled row through the last row inclusive;
                        // any blank rows placed before the first filled row stay in the group.
                        xpnFirstMapping.DeleteRange(xpnLastMapping);
                        // The row reached through the clone is blanked, its IsRichText and IsId
                        // flags are set to "false", and it is appended, so the group ends with one
                        // empty mapping row.
                        xpnNewMapping.SelectSingleNode("my:FormField", NamespaceManager).SetValue("");
                        xpnNewMapping.SelectSingleNode("my:SharePointColumn", NamespaceManager).SetValue("");
                        xpnNewMapping.SelectSingleNode("my:FormField/@my:IsRichText", NamespaceManager).SetValue("false");
                        xpnNewMapping.SelectSingleNode("my:FormField/@my:IsId", NamespaceManager).SetValue("false");
                        xpnNewMapping.SelectSingleNode("my:FormField/@my:IsId", NamespaceManager).SetValue("false");
                        xpnGroup.AppendChild(xpnNewMapping);
                    }
                    else
                    {
                        // Restoring the old value raises this handler again; with the example
                        // "true" declined on an empty RepeatingGroup, the restored "false" matches
                        // neither branch, so no second prompt appears.
                        e.Site.SetValue(e.OldValue.ToString());
                    }
                }
            }
        }

        /// <summary>
        /// Runs when an XSN is attached to SourceXSN; clearing the attachment gives an empty new
        /// value and is ignored.
        /// </summary>
        public void SourceXsn_Changed(object sender, XmlEventArgs e)
        {
            // Do nothing if an attachment was just deleted.
            if (string.IsNullOrEmpty(e.NewValue))
                return;

            ExtractXSN();
        }

        /// <summary>
        /// Choosing a list in a group's dropdown immediately loads that list's columns into
        /// ColumnList.
        /// </summary>
        public void MappingList_Changed(object sender, XmlEventArgs e)
        {
            // Extract schema if we just changed a column list.
            var navigator = sender as XPathNavigator;
            // An emptied dropdown gives no new value and is skipped; the name check ignores
            // changes reported for other nodes.
            if (!string.IsNullOrEmpty(e.NewValue) && navigator.Name == "my:ListCollection")
            {
                ExtractListSchema(e.Site);
            }
        }

        // This event happens whenever a node is selected in task pane AND the OK button is clicked.
        // This event will also happen whenever the pane is initialized if something is populated in
        // the Nodepath element (their FormField XPath reference).
        public void Util__TreeStateNode_Changed(object sender, XmlEventArgs e)
        {
            // The new value is split on "|": field 0 is the chosen node's name, field 2 the button
            // id that opened the tree, field 4 the XPath of its container. For
            // "my:Name|a|btnSelectNode|b|/my:myFields/my:Group", the path segments are "",
            // "my:myFields", "my:Group" and sNewXPath becomes "my:Group". A value with fewer than
            // five fields throws here.
            if (g_CurrentNodeMapInfoNode == null) return;
            string sNewValue = e.NewValue;
            char[] cDelimiter = { '|' };
            string[] sSplitNewValue = sNewValue.Split(cDelimiter);
            string sNodePath = sSplitNewValue[0];
            string sCaller = sSplitNewValue[2];
            string sNewXPath = sSplitNewValue[4];
            string[] sNewPath = sNewXPath.Split("/".ToCharArray());
            sNewXPath = sNewPath[sNewPath.Length - 1];



            // The button id decides what gets written: a FormField of the clicked row, or the
            // RepeatingGroup of its Mappings group.
            XPathNavigator xpnNodeTarget = GetNodeSelectionTarget(sCaller);
            // The last segment of the inherited base path is the repeating group a new path must
            // be relative to; an empty base means the path is written absolute from the root.
            string sBasePath = GetBasePath(xpnNodeTarget);
            string[] sSplitXPath = sBasePath.Split("/".ToCharArray());
            string sBaseTable = sSplitXPath[sSplitXPath.Length - 1];

            // A node path of "n" stands for no node and is replaced by null.
            if (sNodePath == "n")
                sNodePath = null;
            string sBuiltPath = string.Empty;
            if (!string.IsNullOrEmpty(sBaseTable.Trim()))
            {
                // When the container is the base group itself, or its name is a single character
                // or empty, the node name from field 0 is kept unchanged as a path relative to the
                // group.
                if (sBaseTable != sNewXPath && sNewXPath.Length > 1)
                {
                    //WARNING you are not in the right table id are not the same
                    bool bRegPath = false;
                    // Walks the container path backwards from its parent, prefixing segments until
                    // the base group is found. With base "my:Item" and container
                    // "/my:myFields/my:Items/my:Item/my:Detail", the result is
                    // "my:Detail/my:Name".
                    if (sNewPath.Length > 1)
                    {
                        sBuiltPath = sNewXPath + "/" + sNodePath;
                        for (int i = sNewPath.Length - 2; i >= 0; i--)
                        {
                            if (sNewPath[i] != "" & sNewPath[i] != sBaseTable)
                            {
                                sBuiltPath = sNewPath[i] + "/" + sBuiltPath;
                            }
                            else if (sNewPath[i] == sBaseTable)
                            {
                                bRegPath = true;
                                sNodePath = sBuiltPath;
                                break;
                            }
                        }
                    }
                    // A container path that never passes through the base group cannot be made
                    // relative, so a warning goes to the Util source and the target field is left
                    // unchanged.
                    if (!bRegPath)
                    {
                        DataSources["Util"].CreateNavigator().SelectSingleNode("/Util/TreeStateWarning", NamespaceManager).SetValue(
                            string.Format("The path that you are trying to add ({0}) is not a child of the current parent table ({1}); please manually add the field XPath.", sNodePath, sBaseTable));
                        return;
                    }
                }
            }
            else
            {
                // Without a base path an absolute path is built. A "folderTree" container
                // contributes only the node name with its slashes removed; otherwise the container
                // name is prefixed.
                if (sNewXPath.Equals("folderTree"))
                {
                    sNodePath = sNodePath.Replace("/", "");
                    sBuiltPath = sNodePath.Replace("/", "");
                }
                else
                {
                    sBuiltPath = sNewXPath + "/" + sNodePath;
                }
                // Prefixes segments until the empty segment left by the leading "/"; the example
                // above yields "my:myFields/my:Group/my:Name". Without an empty segment the built
                // path is not copied back into sNodePath.
                for (int i = sNewPath.Length - 2; i >= 0; i--)
                {
                    if (sNewPath[i] != "")
                    {
                        sBuiltPath = sNewPath[i] + "/" + sBuiltPath;
                    }
                    else
                    {
                        sNodePath = sBuiltPath;
                        break;
                    }
                }
            }
            // Writing the field raises FormField_Changed when the target is a FormField, and the
            // pane is then hidden here as well.
            xpnNodeTarget.SetValue(sNodePath);
            HidePane();
        }
        #endregion

        #region helper functions

        /// <summary>
        /// Builds a target's base path by joining the RepeatingGroup values of its enclosing groups
        /// from the top down. A FormField starts from its own Mappings group; any other target,
        /// such as a RepeatingGroup, starts from the parent group, because it is the field being
        /// set. With a parent group at "my:myFields/my:Items" and a child group at "my:Item", a
        /// FormField in the child gets "my:myFields/my:Items/my:Item".
        /// </summary>
        private string GetBasePath(XPathNavigator target)
        {
            XPathNavigator relatedMapping = GetRelatedMapping(target);
            if (!target.LocalName.Equals("FormField"))
            {
                relatedMapping = GetParentMapping(relatedMapping);
            }

            if (relatedMapping != null)
            {
                // Each recursive call starts from a Mappings node, which is not a FormField, so it
                // climbs one more level; the recursion ends at a group whose parent lookup finds
                // nothing.
                return JoinPaths(GetBasePath(relatedMapping), GetLocalBasePath(relatedMapping).Value);
            }

            return string.Empty;
        }

        /// <summary>
        /// The parent is the first Mappings group in document order whose name equals this group's
        /// parent name and whose level is exactly one lower; the name comparison is case-sensitive,
        /// and a top-level group gets null.
        /// </summary>
        private XPathNavigator GetParentMapping(XPathNavigator mapping)
        {
            int mappingLevel = Mapping.GetMappingLevelNumber(mapping);
            string parentName = Mapping.GetParentMappingName(mapping).Value;
            int prevLevel = mappingLevel - 1;

            return CreateNavigator().Select(MappingsPath, NamespaceManager)
                                    .OfType<XPathNavigator>()
                                    .Where(e => parentName.Equals(Mapping.GetMappingName(e).Value) && prevLevel == Mapping.GetMappingLevelNumber(e))
                                    .FirstOrDefault();
        }

        /// <summary>
        /// Adds a slash only when both sides have non-blank text: "a" and "b" give "a/b", while "a"
        /// and "" give "a".
        /// </summary>
        private string JoinPaths(string left, string right)
        {
            if (left.Trim().Length > 0 && right.Trim().Length > 0)
            {
                return left + "/" + right;
            }
            else
            {
                return left + right;
            }
        }

        // Get the control to update using the XPath
        private XPathNavigator GetNodeSelectionTarget(string caller)
        {
            {
                // Any caller id other than the two select buttons leaves the target null.
                XPathNavigator xpnNodeTarget = null;

                if (caller.Equals("btnSelectNode"))
                {
                    xpnNodeTarget = g_CurrentNodeMapInfoNode.SelectSingleNode("my:FormField", NamespaceManager);
                }
                else if (caller.Equals("btnSelectGroup"))
                {
                    xpnNodeTarget = g_CurrentMappingNode.SelectSingleNode("my:RepeatingGroup", NamespaceManager);
                }

                return xpnNodeTarget;
            }
        }
        #endregion

        /// <summary>
        /// Node selection opens the tree expanded; group selection opens it collapsed.
        /// </summary>
        public void btnSelectNode_Clicked(object sender, ClickedEventArgs e)
        {
            StartNodeSelection(e.Source, e.ControlId, false);
        }

        public void btnSelectGroup_Clicked(object sender, ClickedEventArgs e)
        {
            StartNodeSelection(e.Source, e.ControlId, true);
        }

        /// <summary>
        /// This method launches the taskpane, which will populate the selected textbox with the XPath
        /// of the chosen node from the schema.
        /// </summary>
        /// <param name="clickedContext">Navigator in context of the clicked button.</param>
        /// <param name="controlId">The ID of the sending button.</param>
        /// <param name="collapseTree"><see langword="true"/> to collapse tree on launch. Otherwise, <see langword="false"/>.</param>
        private void StartNodeSelection(XPathNavigator clickedContext, string controlId, bool collapseTree)
        {
            // Does nothing until a template has been extracted, because the tree is built from
            // XsnSchemaDescription. The clicked context and its parent are stored so the later
            // TreeStateNode change knows which row and group to write to.
            XPathNavigator xpnUtil = DataSources["Util"].CreateNavigator();
            XPathNavigator xpnXsnSchemaDescription = xpnUtil.SelectSingleNode("/Util/XsnSchemaDescription", NamespaceManager);

            if (!string.IsNullOrEmpty(xpnXsnSchemaDescription.InnerXml))
            {
                // XmlConvert writes "true" or "false", the lowercase XML boolean form.
                xpnUtil.SelectSingleNode("/Util/Collapse").SetValue(XmlConvert.ToString(collapseTree));
                ShowTree("Schema", controlId);
                g_CurrentNodeMapInfoNode = clickedContext;
                // The parent of the clicked context is the group whose RepeatingGroup
                // btnSelectGroup will set.
                g_CurrentMappingNode = clickedContext.SelectSingleNode("..");
            }
        }

        #region Browse
        /// <summary>
        /// Stores the chosen folder in FolderPath; btnImportForms_Clicked later imports every .xml
        /// file directly in it. Cancelling leaves the field unchanged.
        /// </summary>
        public void btnBrowse_Clicked(object sender, ClickedEventArgs e)
        {
            FolderBrowserDialog folder = new FolderBrowserDialog();
            if (folder.ShowDialog() == DialogResult.OK)
            {
                var folderPath = MainDataSource.CreateNavigator().SelectSingleNode("/my:myFields/my:FolderPath", NamespaceManager);
                folderPath.SetValue(folder.SelectedPath);
            }
        }
        #endregion

        #region Import Mapping
        /// <summary>
        /// Replaces the form's mapping definition with one loaded from an XML file. After the
        /// overwrite warning and file choice, the file's schemaVersion is checked, a Mappings
        /// element must be present, older files without mappingName go through the legacy XSLT, and
        /// the result is copied in with view updates suspended.
        /// </summary>
        public void btnImportMapping_Clicked(object sender, ClickedEventArgs e)
        {
            DialogResult ConfirmMsg = MessageBox.Show("Importing a mapping will overwrite any current values in the form. Click OK to continue, or Cancel.", "Import Mapping", MessageBoxButtons.OKCancel, MessageBoxIcon.Warning);
            if (ConfirmMsg == DialogResult.Cancel)
            {
                return;
            }
            //Open the files on the client machine and send back to the server
            OpenFileDialog opd = new OpenFileDialog();
            opd.Filter = "xml files (*.xml)|*.xml";
            if (opd.ShowDialog() == DialogResult.OK)
            {
                // grab the mapping from the file, and shove it into the main data source
                XmlDocument fileXml = new XmlDocument();
                // A null resolver stops the loader from fetching external DTDs or entities
                // referenced by the chosen file.
                fileXml.XmlResolver = null;
                fileXml.Load(opd.FileName);

                // The user may decline at this point for a file newer or older than the form; a
                // file with a malformed version string throws before anything is changed.
                if (!CheckMappingVersion(fileXml))
                {
                    return;
                }

                // Matching on local-name finds the Mappings element whatever namespace or prefix
                // the file uses.
                XmlNode mappingXmlNode = fileXml.SelectSingleNode("//*[local-name() = 'Mappings']");
                XPathNavigator mappingNode = mappingXmlNode != null ? mappingXmlNode.CreateNavigator() : null;
                if (mappingNode == null)
                {
                    MessageBox.Show("File does not appear to be a mapping file. Please check your file and try again." +
                        Environment.NewLine + "Selected file path was: " + opd.FileName,
                        "Import Mapping", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }

                // Legacy detection and the transform must agree: the same flag picks the XSLT and
                // later decides whether list display names are filled in.
                bool isPre42Mapping = CheckForLegacyMapping(mappingNode);
                XmlDocument convertedMapping = ConvertImportMapping(fileXml, isPre42Mapping);

                // suspend updating the view while we're updating data sources
                CurrentView.DisableAutoUpdate();
                try
                {
                    ImportConvertedMapping(convertedMapping, isPre42Mapping);
                }
                catch (Exception ex)
                {
                    MessageBox.Show("An error occurred importing mapping. " + Environment.NewLine + "Exception is: " + ex.Message,
                        "Import Mapping", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
                finally
                {
                    // Resume auto-update, even if there was an error.
                    CurrentView.EnableAutoUpdate();
                }
            }
        }

        /// <summary>
        /// Overwrites MappingDefinition with the children of the converted document's root element,
        /// then reloads the list dropdown and the column lists so the imported list ids have
        /// entries to display.
        /// </summary>
        private void ImportConvertedMapping(XmlDocument convertedMapping, bool isPre42Mapping)
        {
            XPathNavigator mappingDefinition = this.MainDataSource.CreateNavigator().SelectSingleNode("/my:myFields/my:MappingDefinition", NamespaceManager);
            mappingDefinition.InnerXml = convertedMapping.SelectSingleNode("/*", NamespaceManager).InnerXml;

            // Lists are fetched before columns because columns are loaded per group from the
            // ListCollection values that were just imported.
            GetSharePointLists();
            GetListCollectionColums();

            //For 4.1 Compatibility find the appropriate column list and update it with the saved Display Name value
            if (isPre42Mapping)
            {
                // Only the first Mappings group is updated here: its mappingName is set to the
                // display name of the list whose Id matches its ListCollection, or to an empty
                // string when no list matches.
                XPathNavigator columnListNav = this.MainDataSource.CreateNavigator().SelectSingleNode(
                    "/my:myFields/my:MappingDefinition/my:Mappings/my:ListCollection", NamespaceManager);
                XPathNavigator columnLabelNav = this.MainDataSource.CreateNavigator().SelectSingleNode(
                    "/my:myFields/my:MappingDefinition/my:Mappings/@my:mappingName", NamespaceManager);

                var displayNameNav = DataSources["ListCollection"].CreateNavigator().SelectSingleNode(
                    "/ListCollection/List[Id='" + columnListNav.Value + "']/DisplayName");
                columnLabelNav.SetValue(displayNameNav != null ? displayNameNav.Value : "");
            }
        }

        private XmlDocument ConvertImportMapping(XmlDocument mappingXml, bool isPre42Mapping)
        {
            // Both stylesheets are read from the form template package at each import.
            string transformResource = isPre42Mapping ? "importOldMappingTransform.xslt" : "importMappingTransform.xslt";

            var xsltTransform = new XslCompiledTransform();
            var xsltDoc = new XmlDocument();
            xsltDoc.Load(Template.OpenFileFromPackage(transformResource));
            xsltTransform.Load(xsltDoc);

            // Apply the transform.
            using (StringWriter importedMappingCleaned = new StringWriter())
            {
                // The transform writes text, which is parsed back into a fresh XmlDocument for
                // ImportConvertedMapping.
                xsltTransform.Transform(mappingXml, null, importedMappingCleaned);

                //Create the new mapping node
                XmlDocument xDocMappingNode = new XmlDocument();
                xDocMappingNode.LoadXml(importedMappingCleaned.ToString());

                return xDocMappingNode;
            }
        }

        /// <summary>
        /// A Mappings element without an unprefixed mappingName attribute is treated as a legacy
        /// mapping.
        /// </summary>
        private static bool CheckForLegacyMapping(XPathNavigator mappings)
        {
            var mappingName = mappings.SelectSingleNode("@mappingName");
            return mappingName == null;
        }

        /// <summary>
        /// Compares the file's version with the form's: newer asks whether to proceed, older asks
        /// whether to upgrade, equal proceeds silently. Only the sign of the comparison matters,
        /// and both prompts default to Yes.
        /// </summary>
        private bool CheckMappingVersion(XmlDocument mappingXml)
        {
            string mappingVersion = GetMappingVersion(mappingXml);
            string currentVersion = GetCurrentVersion();

            int compare = CompareMappingVersions(mappingVersion, currentVersion);

            DialogResult dialogResult;
            if (compare > 0)
            {
                dialogResult = MessageBox.Show("This mapping appears to have been made with a newer version of this tool and may have compatibility issues with this version.\n\nDo you wish to proceed?",
                    "Version Conflict", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button1);
                return dialogResult == DialogResult.Yes;
            }

            if (compare < 0)
            {
                dialogResult = MessageBox.Show("This mapping appears to have been made with an older version of this tool and will be upgraded to the latest format, which may not work with older versions of this tool.\n\nDo you wish to proceed?",
                    "Upgrading Mapping", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button1);
                return dialogResult == DialogResult.Yes;
            }

            return true;
        }

        /// <summary>
        /// Returns the sign of mapping version minus current version. An empty or missing version
        /// counts as the oldest: empty against "4.2" gives -1, both empty give 0. Otherwise
        /// System.Version compares them, so "4.2" against "4.10" is negative; a one-part or
        /// non-numeric string makes the Version constructor throw.
        /// </summary>
        private int CompareMappingVersions(string mappingVersion, string currentVersion)
        {
            // Empty version means pre-versioning: should be treated as the oldest version.
            if (string.IsNullOrEmpty(mappingVersion))
            {
                if (string.IsNullOrEmpty(currentVersion))
                {
                    return 0;
                }
                return -1;
            }
            if (string.IsNullOrEmpty(currentVersion))
            {
                return 1;
            }

            return new Version(mappingVersion).CompareTo(new Version(currentVersion));
        }

        /// <summary>
        /// Reads an unprefixed schemaVersion attribute from the file's root element and returns
        /// null when it is absent.
        /// </summary>
        private string GetMappingVersion(XmlDocument mappingXml)
        {
            var mappingDefn = mappingXml.DocumentElement.SelectSingleNode("@schemaVersion");
            return mappingDefn == null ? null : mappingDefn.InnerText;
        }

        /// <summary>
        /// The form's own version lives on MappingDefinition; the node is expected to exist, or
        /// this throws.
        /// </summary>
        private string GetCurrentVersion()
        {
            return CreateNavigator().SelectSingleNode("/*/my:MappingDefinition/@my:schemaVersion", NamespaceManager).Value;
        }

        /// <summary>
        /// Loads columns for every group's list in turn; each group whose dropdown is still empty
        /// shows its own "select the list" prompt.
        /// </summary>
        private void GetListCollectionColums()
        {
            XPathNodeIterator mappings = this.MainDataSource.CreateNavigator().Select("/my:myFields/my:MappingDefinition/my:Mappings/my:ListCollection", NamespaceManager);

            foreach (XPathNavigator mapping in mappings)
            {
                ExtractListSchema(mapping);
            }

        }

        #endregion

        #region Import Forms
        /// <summary>
        /// Starts an import when either an attached file or a folder path is given and at least one
        /// mapping row anywhere has both a form field and a SharePoint column.
        /// </summary>
        public void btnImportForms_Clicked(object sender, ClickedEventArgs e)
        {
            XPathNavigator xpnMyFields = this.CreateNavigator();
            XPathNavigator xpnFileToImport = xpnMyFields.SelectSingleNode("my:myFields/my:FileToImport", NamespaceManager);
            XPathNavigator xpnFolderPath = xpnMyFields.SelectSingleNode("my:myFields/my:FolderPath", NamespaceManager);
            XPathNavigator xpnDefinedMapping = this.MainDataSource.CreateNavigator().SelectSingleNode("/my:myFields/my:MappingDefinition/my:Mappings/my:Mapping[my:FormField != '' and my:SharePointColumn != '']", this.NamespaceManager);

            if (!xpnFolderPath.Value.Equals(string.Empty))
                isFolder = true;

            // InnerXml is tested here rather than Value, so a node holding only markup still
            // counts as filled.
            if (!xpnFileToImport.InnerXml.Equals(string.Empty) || !xpnFolderPath.InnerXml.Equals(string.Empty))
            {
                if (null != xpnDefinedMapping)
                {
                    this.ImportXmlFiles();
                }
                else
                {
                    MessageBox.Show("Please define the mapping.", MESSAGE_BOX_TITLE, MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                }
            }
            else
            {
                MessageBox.Show("Please attach an XML file \nor enter a path to a folder of XML files for import", MESSAGE_BOX_TITLE, MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
            }
        }
        #endregion

        #region qrules mapping
        /// <summary>
        /// Exports the mapping for an external rules engine: copies myFields, checks the first row
        /// that has a form field, transforms the copy with mappingTransform.xslt, adds a Batch
        /// element to each resulting Mappings element and offers to save the file.
        /// </summary>
        public void btnQrulesMap_Clicked(object sender, ClickedEventArgs e)
        {
            XmlDocument xDocMyFields = new XmlDocument();
            xDocMyFields.LoadXml(this.MainDataSource.CreateNavigator().SelectSingleNode("/my:myFields", NamespaceManager).OuterXml);
            XPathNavigator mainDS = this.MainDataSource.CreateNavigator();
            XPathNavigator xpnMappingDefinitionMapping = mainDS.SelectSingleNode("/my:myFields/my:MappingDefinition/my:Mappings/my:Mapping[my:FormField != '']", NamespaceManager);
            string complMappingErrorText = "";

            if (null == xpnMappingDefinitionMapping)
            {
                // Later checks prepend to the message, so with neither list nor URL the text reads
                // "Enter target SharePoint Site URL" then "Select SharePoint List".
                complMappingErrorText = "Complete Mapping Definition";
            }
            else
            {
                // The list and URL checks look only at the group of the first row with a form
                // field; the URL is checked only when that group has no list.
                string columnListName = xpnMappingDefinitionMapping.SelectSingleNode("../my:ListCollection", NamespaceManager).Value;
                if (columnListName.Equals(""))
                {
                    complMappingErrorText = "Select SharePoint List \n" + complMappingErrorText;
                    XPathNavigator xpnSharePointUrlNode = mainDS.SelectSingleNode(ListUrlPath, NamespaceManager);
                    if (xpnSharePointUrlNode.Value.Equals(""))
                    {
                        complMappingErrorText = "Enter target SharePoint Site URL \n" + complMappingErrorText;
                    }
                }
            }

            if (!String.IsNullOrEmpty(complMappingErrorText))
            {
                MessageBox.Show("Please complete the following, then try again: \n" + complMappingErrorText, MESSAGE_BOX_TITLE, MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            var xsltTransform = new XslCompiledTransform();
            var xsltDoc = new XmlDocument();
            xsltDoc.Load(Template.OpenFileFromPackage("mappingTransform.xslt"));
            xsltTransform.Load(xsltDoc);
            // Apply the transform.
            using (StringWriter qrulesMappingCleaned = new StringWriter())
            {
                xsltTransform.Transform(xDocMyFields, null, qrulesMappingCleaned);
                // The transformed text replaces the copy, so later selections use the element
                // names the stylesheet produced, written here without a prefix.
                xDocMyFields.LoadXml(qrulesMappingCleaned.ToString());
            }

            //For each of the Mappings in the mapping definition, generate the upload batch and insert it into the doc
            XmlNodeList topMappings = xDocMyFields.SelectNodes("/myFields/Mappings");
            // Each Mappings element gets a Batch whose OnError is "Continue"; BuildBatchMulti
            // fills it from a Mapping wrapped around that element.
            foreach (XmlNode xmlNode in topMappings)
            {
                XmlElement commandBatch = xDocMyFields.CreateElement("Batch");
                commandBatch.SetAttribute("OnError", "Continue");
                GenerateBatch.BuildBatchMulti(new Mapping(xmlNode.CreateNavigator()), null, null, null, commandBatch, null);
                xmlNode.AppendChild(commandBatch);
            }



            // The file is written only if the dialog returns OK; cancelling discards the generated
            // document.
            SaveFileDialog sfd = new SaveFileDialog();

            sfd.FileName = "mapping.xml";
            sfd.DefaultExt = ".xml";
            sfd.Title = "Save qRules mapping.xml";

            if (sfd.ShowDialog() == DialogResult.OK)
            {
                xDocMyFields.Save(sfd.FileName);
            }
        }
        #endregion

        #region View Switched
        public void FormEvents_ViewSwitched(object sender, ViewSwitchedEventArgs e)
        {
            //Hides the Taskpane/Pollingloop when No mapping is displayed for the first time.
            ViewInfoCollection infocollect = ViewInfos;
            for (int i = 0; i < infocollect.Count; i++)
            {
                if (infocollect[i].Name.Equals("ImportForms"))
                {
                    HidePane();
                }
            }
        }
        #endregion

        #region Extract XSN
        /// <summary>
        /// Saves the attached template to a temporary file, unpacks it, reads its manifest to find
        /// the sample data file, and turns that data into the schema tree description. Any
        /// exception is reported without stopping the form, and the finally block removes whatever
        /// temporary file and folder were created, on success and failure alike.
        /// </summary>
        private void ExtractXSN()
        {
            string sExtractedFolder = string.Empty;
            string xsnFilePath = null;
            try
            {
                XPathNavigator xpnThisDoc = this.CreateNavigator();
                XPathNavigator xpFileToImport = xpnThisDoc.SelectSingleNode("my:myFields/my:SourceXSN", NamespaceManager);

                // If no file, don't extract.
                if (xpFileToImport == null || xpFileToImport.Value.Equals(""))
                {
                    return;
                }

                xsnFilePath = GetAttachedFilePath(xpFileToImport);

                if (xsnFilePath == null)
                {
                    // A null path means the attachment produced no file; throwing sends this to
                    // the catch block with a readable message.
                    throw new ApplicationException("Failed to save out the XSN file.");
                }

                sExtractedFolder = Utils.ExtractXSNToFolder(xsnFilePath);

                // Get the manifest, where the sample data file name is defined.
                string sManifestFile = sExtractedFolder + "manifest.xsf";
                var objManifestDoc = new XmlDocument();
                objManifestDoc.XmlResolver = null;
                objManifestDoc.Load(sManifestFile);

                string sSampleDataFile = sExtractedFolder + GetSampleDataFileName(objManifestDoc);

                // We want to read this file in as a string for native nodes
                // We also want to load this file as an xmldoc so we can enumerate it
                // to base our tree on it.
                XmlDocument xSampleData = ReadXmlFile(sSampleDataFile);
                // ReadXmlFile has already shown its own error when it returns null; the
                // description is then left as it was, and the processed flag is still set.
                if (xSampleData != null)
                {
                    // This method passes in a properly formed xmlnode.
                    UpdateXsnSchemaDescription(xSampleData);
                }

                isXsnProcessed = true;
            }
            catch (Exception e)
            {
                MessageBox.Show("Error occurred in function ExtractXSN(). \n Details: " + e.Message);
            }
            finally
            {
                // The temp folder and the saved template are removed on success and on failure alike.
                if (!String.IsNullOrEmpty(sExtractedFolder))
                {
                    // Clean up the temporary folder.
                    DeleteTempFolder(sExtractedFolder);
                }
                if (!String.IsNullOrEmpty(xsnFilePath))
                {
                    DeleteTempFile(xsnFilePath);
                }
            }
        }

        /// <summary>
        /// Looks in manifest.xsf for the file entry marked with a sampleData property and returns
        /// its name attribute. A manifest without such an entry throws a NullReferenceException,
        /// which ExtractXSN catches and reports.
        /// </summary>
        public static String GetSampleDataFileName(XmlDocument objManifestDoc)
        {
            // create namespace manager for the XML doc
            var nsMgr = new XmlNamespaceManager(new NameTable());
            nsMgr.AddNamespace("xsf", "http://schemas.microsoft.com/office/infopath/2003/solutionDefinition");

            return objManifestDoc.SelectSingleNode(@"/xsf:xDocumentClass/xsf:package/xsf:files/xsf:file[xsf:fileProperties/xsf:property[@value=""sampleData""]]/@name",
                                                 nsMgr).Value;
        }

        /// <summary>
        /// Load the ColumnList resource from the given site url and list name.
        /// </summary>
        /// <param name="siteUrlNode">Node containing the site url.</param>
        /// <param name="sListName">List ID.</param>
        /// <returns><see langword="false"/> if siteUrlNode is null, otherwise <see langword="true"/>.</returns>
        private bool LoadListColumns(XPathNavigator siteUrlNode, string sListName)
        {
            // Every exception, including web service and parsing failures, is shown as a message
            // and turned into a false return.
            try
            {
                if (null != siteUrlNode)
                {
                    // The service is queried before the column list is cleared, so a failed query
                    // leaves the previously loaded columns in place.
                    XmlNodeList lstFields = QueryFieldDefinitions(siteUrlNode, sListName);
                    XPathNavigator xpnGroup = EnsureColumnListNode(sListName);

                    foreach (XmlNode xFieldNode in lstFields)
                    {
                        AddItemToColumnListNode(xpnGroup, xFieldNode);
                    }

                    return true;
                }
                else
                {
                    return false;
                }
            }
            catch (Exception e)
            {
                MessageBox.Show("Error occurred in function GetListColumns(). \n Details: " + e.Message);
                return false;
            }
        }

        /// <summary>
        /// Retrieve the XmlNodeList of fields for the given list.
        /// </summary>
        /// <param name="siteUrlNode">Site URL node</param>
        /// <param name="sListName"></param>
        /// <returns></returns>
        private XmlNodeList QueryFieldDefinitions(XPathNavigator siteUrlNode, string sListName)
        {
            // Selects every Field element in the GetList answer; the SharePoint SOAP namespace
            // must be bound for the prefixed path to match.
            XmlDocument xResp = QueryListDefinition(siteUrlNode, sListName);

            XmlNamespaceManager nsMgrResp = new XmlNamespaceManager(xResp.NameTable);
            nsMgrResp.AddNamespace("mss", "http://schemas.microsoft.com/sharepoint/soap/");

            return xResp.SelectNodes("//mss:List/mss:Fields/mss:Field", nsMgrResp);
        }

        /// <summary>
        /// Reusing an existing ColumnList node keeps its listId, so controls filtering columns by
        /// that id keep working once the new columns are added.
        /// </summary>
        private XPathNavigator EnsureColumnListNode(string sListName)
        {
            // Find the column list, and clear it if it exists; otherwise, create it.
            XPathNavigator colListSrcDoc = DataSources["ColumnList"].CreateNavigator();
            XPathNavigator xpnGroup = GetColumnList(colListSrcDoc, sListName);
            if (xpnGroup != null)
            {
                ClearResourceColumnList(xpnGroup);
            }
            else
            {
                xpnGroup = AddColumnList(colListSrcDoc, sListName);
            }
            return xpnGroup;
        }

        /// <summary>
        /// Send a request to sharepoint for the fields for a given list.
        /// </summary>
        /// <param name="siteUrlNode"></param>
        /// <param name="sListName"></param>
        /// <returns></returns>
        private XmlDocument QueryListDefinition(XPathNavigator siteUrlNode, string sListName)
        {
            // Sets the listName query field and the service URL on the GetList connection, then
            // runs it. Execute's second argument receives the service output and the third the
            // errors, so xReq, the one returned, holds the list schema. The URL is also kept in
            // serviceUrl for later uploads.
            string sValidSiteUrl = EnsureValidSiteUrl(siteUrlNode);
            //From here on siteUrl value must be exclude the "/Defaul.aspx" part/
            string sWebServiceUrl = sValidSiteUrl + "/_vti_bin/Lists.asmx";
            //Set the list name for the getList SOAP call and fetch the list schema.
            DataSources["GetList"].CreateNavigator().SelectSingleNode("/dfs:myFields/dfs:queryFields/tns:GetList/tns:listName", NamespaceManager).SetValue(sListName);
            //Update the webservice connection
            WebServiceConnection listCollectionConnection = (WebServiceConnection)DataConnections["GetList"];
            listCollectionConnection.ServiceUrl = new Uri(sWebServiceUrl);

            XmlDocument xReq = new XmlDocument();
            XmlDocument xResp = new XmlDocument();

            XPathNavigator xpnReq = xReq.CreateNavigator();
            XPathNavigator xpnResp = xResp.CreateNavigator();

            listCollectionConnection.Execute(null, xpnReq, xpnResp);
            serviceUrl = sWebServiceUrl;

            return xReq;
        }

        /// <summary>
        /// Returns the column list at or below the given column list source.
        /// </summary>
        /// <param name="columnListSrc"></param>
        /// <param name="sListName"></param>
        /// <returns></returns>
        private static XPathNavigator GetColumnList(XPathNavigator columnListSrc, string sListName)
        {
            // For whatever reason, the select node takes in the attribute itself instead of the node. So, because we aren't sure
            // what the case is for the name of the node (can't be sure because it may have been overwritten from a mapping import)
            // we have to make sure to select the listId as a whole.
            // So, this gets a little silly
            return columnListSrc.Select("/Lists/ColumnLists/ColumnList/@listId")
                .OfType<XPathNavigator>()
                .Where(n => n.Value.Equals(sListName))
                .Select(n => n.SelectSingleNode(".."))
                .FirstOrDefault();
        }

        /// <summary>
        /// Appends an empty ColumnList with the given listId and looks it up again, because the
        /// writer returned by AppendChild gives no navigator on the new node. A ColumnList source
        /// without a ColumnLists container throws.
        /// </summary>
        private XPathNavigator AddColumnList(XPathNavigator columnListSrc, string sListName)
        {
            XPathNavigator xpnGroup = columnListSrc.SelectSingleNode("/Lists/ColumnLists");
            if (xpnGroup != null)
            {
                using (XmlWriter writer = xpnGroup.AppendChild())
                {
                    writer.WriteStartElement("ColumnList");
                    writer.WriteAttributeString("listId", sListName);
                    writer.WriteEndElement();
                }
            }
            else
            {
                throw new ApplicationException("Unexpected error: Couldn't find column lists to append to.");
            }
            return GetColumnList(columnListSrc, sListName);
        }

        /// <summary>
        /// Adds a field to the column list only when it can be written to: read-only, hidden,
        /// Attachments and Computed fields are skipped. For example a Field with Type "Computed" or
        /// ReadOnly "TRUE" is left out; a Field without a Type attribute throws, which
        /// LoadListColumns catches.
        /// </summary>
        private void AddItemToColumnListNode(XPathNavigator columnList, XmlNode xFieldNode)
        {
            XmlAttributeCollection xac = xFieldNode.Attributes;
            bool notWriteable = IsTrueValue(xac["ReadOnly"]) ||
                                IsTrueValue(xac["Hidden"]) ||
                                xac["Type"].InnerText == "Attachments" ||
                                xac["Type"].InnerText == "Computed";

            // Don't bother with this field if it's read-only or hidden.
            if (!notWriteable)
            {
                // The internal Name becomes the column Id and DisplayName is what the user sees.
                string sFieldId = xac["Name"].Value;
                string sFieldDisplayName = xac["DisplayName"].Value;
                AddItemToColumnListNode(sFieldId, sFieldDisplayName, columnList);
            }
        }

        private static bool IsTrueValue(XmlNode node)
        {
            if (node == null)
            {
                return false;
            }
            // Surrounding whitespace is ignored, so " True " counts as true.
            string trimmed = node.InnerText.Trim();
            // "1" counts as true here along with "True" in any case; "0", "false" and an empty
            // value count as false, and a missing attribute is false.
            return trimmed.Equals("1", StringComparison.InvariantCultureIgnoreCase) ||
                   trimmed.Equals(bool.TrueString, StringComparison.InvariantCultureIgnoreCase);
        }

        private bool CheckUrlValidity(string sSharePointUrl)
        {
            if (sSharePointUrl.Contains("http://") || sSharePointUrl.Contains("https://"))
            {
                return true;
            }
            else
            {
                MessageBox.Show("Please check the SharePoint Site URL.", MESSAGE_BOX_TITLE, MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }
        }

        /// <summary>
        /// Modify the field node if the URL has changed to be correct; ensure that the URL is valid.
        /// </summary>
        /// <param name="siteUrlNode"></param>
        /// <returns></returns>
        private string EnsureValidSiteUrl(XPathNavigator siteUrlNode)
        {
            string sValidSiteUrl = string.Empty;
            if (null != siteUrlNode)
            {
                //Ensure Validity
                sValidSiteUrl = siteUrlNode.Value;
                if (!sValidSiteUrl.Equals(string.Empty))
                {
                    bool bUrlValidity = CheckUrlValidity(sValidSiteUrl);
                    if (bUrlValidity)
                    {
                        // The index comes from a lowercased copy and is applied to the original;
                        // for ordinary URLs both strings have the same length, so the position
                        // matches.
                        int idxDefault = sValidSiteUrl.ToLower().LastIndexOf("/default.aspx");
                        if (idxDefault > 0)
                        {
                            sValidSiteUrl = sValidSiteUrl.Remove(idxDefault);
                            siteUrlNode.SetValue(sValidSiteUrl);
                        }
                        else
                        {
                            //Ensure it doesn 't have "/" at the end
                            int idxLastStripe = sValidSiteUrl.LastIndexOf("/");
                            if (idxLastStripe == sValidSiteUrl.Length - 1)
                            {
                                sValidSiteUrl = sValidSiteUrl.Remove(idxLastStripe);
                                siteUrlNode.SetValue(sValidSiteUrl);
                            }
                        }
                    }
                }
            }

            return sValidSiteUrl;
        }

        /// <summary>
        /// Deletes every Column child of the given ColumnList. DeleteSelf leaves the navigator on
        /// the parent, so each MoveToChild call looks again from the ColumnList; a failure midway
        /// leaves the remaining columns and shows a message.
        /// </summary>
        private void ClearResourceColumnList(XPathNavigator xpnGroup)
        {
            if (xpnGroup == null)
                return;

            try
            {
                // Clear the existing resources
                while (xpnGroup.MoveToChild("Column", string.Empty))
                {
                    xpnGroup.DeleteSelf();
                }
            }
            catch (Exception e)
            {
                MessageBox.Show("Error occurred in function ClearResourceColumnList(). \n Details: " + e.Message);
            }
        }
        //For the File List Text Box it clears the collection and Loads the resource file
        private void RemoveFirstItem()
        {
            // Deletes the first Column found in any ColumnList; when none exists the null
            // navigator throws and the message is shown.
            try
            {
                XPathNavigator nav1 = DataSources["ColumnList"].CreateNavigator();
                XPathNavigator oNavigator = nav1.SelectSingleNode("//ColumnList/Column", NamespaceManager);
                // Deletes the first item from the resource list
                oNavigator.DeleteSelf();
            }
            catch (Exception e)
            {
                MessageBox.Show("Error occurred in function RemoveFirstItem(). \n Details: " + e.Message);
            }
        }

        /// <summary>
        /// Appends one Column with Id and DisplayName children; a null group is ignored and write
        /// failures are shown as messages.
        /// </summary>
        private void AddItemToColumnListNode(string sFieldId, string sFieldDisplayName, XPathNavigator xpnGroup)
        {
            if (xpnGroup == null)
                return;

            try
            {
                using (XmlWriter writer = xpnGroup.AppendChild())
                {
                    writer.WriteStartElement("Column");
                    writer.WriteElementString("Id", sFieldId);
                    writer.WriteElementString("DisplayName", sFieldDisplayName);
                    writer.WriteEndElement();
                }
            }
            catch (Exception e)
            {
                MessageBox.Show("Error occurred in function AddItemToResourceFile(). \n Details: " + e.Message);
            }
        }
        #endregion

        #region List Collection

        /// <summary>
        /// Rebuilds ListCollection from the Lists element returned by GetLists. Entries are
        /// appended in the order the service returns them, and an entry missing ID, Title or
        /// DefaultViewUrl throws, leaving only the lists added before it.
        /// </summary>
        private void GetListCollection(XmlNode xListNode)
        {
            try
            {
                // The collection is cleared before any entry is read, so a failure midway leaves a
                // partial list rather than the old one.
                XmlNodeList lstLists = xListNode.ChildNodes;
                ClearListCollectionResource();
                string sFieldId;
                string sFieldDisplayName;
                string sFieldUrl;
                string[] sName;

                // A document library whose view URL is "/sites/demo/Shared
                // Documents/Forms/AllItems.aspx" contains no "lists" and is skipped; the lowercase
                // check also accepts any other URL containing that text.
                foreach (XmlNode xItem in lstLists)
                {
                    // Only entries whose default view URL contains "lists" are kept; the segment
                    // before the view page is taken as the list's URL name, for example "Tasks"
                    // from "/sites/demo/Lists/Tasks/AllItems.aspx".
                    if (xItem.Attributes["DefaultViewUrl"].Value.ToLower().Contains("lists"))
                    {
                        sFieldId = xItem.Attributes["ID"].Value;
                        sFieldDisplayName = xItem.Attributes["Title"].Value;
                        sFieldUrl = xItem.Attributes["DefaultViewUrl"].Value;
                        sName = sFieldUrl.Split('/');

                        AddItemToListCollectionResourceFile(sFieldId, sFieldDisplayName, sName[sName.Length - 2]);
                    }
                }
            }
            catch (Exception e)
            {
                MessageBox.Show("Error occurred in function GetListCollection(). \n Details: " + e.Message);
            }
        }
        //Clears the List Resource File
        private void ClearListCollectionResource()
        {
            // Removes every List child of ListCollection using the same DeleteSelf and MoveToChild
            // loop as ClearResourceColumnList.
            try
            {
                XPathNavigator nav1 = DataSources["ListCollection"].CreateNavigator();
                XPathNavigator xpnGroup = nav1.SelectSingleNode("//ListCollection", NamespaceManager);
                while (xpnGroup.MoveToChild("List", string.Empty))
                {
                    xpnGroup.DeleteSelf();
                }
            }
            catch (Exception e)
            {
                MessageBox.Show("Error occurred in function ClearListCollectionResource(). \n Details: " + e.Message);
            }
        }

        /// <summary>
        /// Appends one List with Id, DisplayName and UrlName children to ListCollection; this is
        /// the shape ImportConvertedMapping queries by Id.
        /// </summary>
        private void AddItemToListCollectionResourceFile(string sFieldId, string sFieldDisplayName, string sFieldUrlName)
        {
            try
            {
                XPathNavigator nav1 = DataSources["ListCollection"].CreateNavigator();
                XPathNavigator xpnGroup = nav1.SelectSingleNode("//ListCollection", NamespaceManager);
                // Append items to the resource file

                using (XmlWriter writer = xpnGroup.AppendChild())
                {
                    writer.WriteStartElement("List");
                    writer.WriteElementString("Id", sFieldId);
                    writer.WriteElementString("DisplayName", sFieldDisplayName);
                    writer.WriteElementString("UrlName", sFieldUrlName);
                    writer.WriteEndElement();
                }
            }
            catch (Exception e)
            {
                MessageBox.Show("Error occurred in function AddItemToListCollectionResourceFile(). \n Details: " + e.Message);
            }
        }
        #endregion

        #region treeview stuff

        /// <summary>
        /// Stores the tree description of the template's sample data in Util's
        /// XsnSchemaDescription, which StartNodeSelection checks before opening the tree.
        /// </summary>
        private void UpdateXsnSchemaDescription(XmlDocument xSampleData)
        {
            try
            {
                XPathNavigator xpnUtil = DataSources["Util"].CreateNavigator();
                //I set the uninitialized flag to true here just so that it wouldn't display the targeting image in the schema window (which is actually occuring a step too early).
                xpnUtil.SelectSingleNode("/Util/FlagsForTaskPanePollingLoop/UninitializeTreeState", NamespaceManager).SetValue("true");

                XmlNode removedNode = xSampleData.FirstChild;
                // Removing the XML declaration makes FirstChild the node that follows it, which is
                // the one described.
                if (removedNode != null && removedNode.NodeType == XmlNodeType.XmlDeclaration) xSampleData.RemoveChild(removedNode);
                string sNodesString = DescribeXsnSchema(xSampleData.FirstChild.OuterXml);
                xpnUtil.SelectSingleNode("/Util/XsnSchemaDescription", NamespaceManager).SetValue(sNodesString);
            }
            catch (Exception e)
            {
                MessageBox.Show("Error occurred in function UpdateXsnSchemaDescription(). \n Details: " + e.Message);
            }
        }

        /// <summary>
        /// Builds the tree document from the sample data's root: a tree element holding one entity
        /// for the root, whose contents hold the entities produced by DescribeChildren. Empty input
        /// returns null; any failure is shown and returns null.
        /// </summary>
        private string DescribeXsnSchema(string sSampleDataXml)
        {
            try
            {
                if (sSampleDataXml == string.Empty) return null;

                //Get the Filetype nodeimage
                string oFType = "folder.small.gif";
                //Get the Root nodeimage
                string oRImage = "folder.up.gif";

                XmlDocument xmlDoc = new XmlDocument();
                xmlDoc.LoadXml(sSampleDataXml);

                //Determine the name of the root node of the Xdoc and make one that we'll plug into the Main tree.
                string oDocumentItemNode = xmlDoc.DocumentElement.OuterXml;
                // The root's name is cut from its closing tag: for "<my:myFields
                // ...>...</my:myFields>" the text between the last "</" and the last ">" is
                // "my:myFields".
                int idxBeginningElem = oDocumentItemNode.LastIndexOf("</");
                int idxEndingBracket = oDocumentItemNode.LastIndexOf(">");
                string sSplitNames = oDocumentItemNode.Substring(idxBeginningElem + 2, idxEndingBracket - idxBeginningElem - 2);
                XmlDocument dTempNode = new XmlDocument();
                dTempNode.LoadXml("<tree/>");
                XmlNode rootNode = dTempNode.DocumentElement;
                XmlNode nChild = dTempNode.CreateElement("entity");
                XmlAttribute iAtt2 = dTempNode.CreateAttribute("id");

                // The root entity's id is absolute, "/my:myFields" in the example, while nested
                // entities carry only their own names.
                iAtt2.Value = "/" + sSplitNames;
                nChild.Attributes.Append(iAtt2);

                XmlAttribute iAtt1 = dTempNode.CreateAttribute("type");
                iAtt1.Value = "-101";
                nChild.Attributes.Append(iAtt1);

                XmlNode nDescription = dTempNode.CreateElement("description");
                nDescription.InnerText = sSplitNames;
                nChild.AppendChild(nDescription);

                XmlNode nContextMenu = dTempNode.CreateElement("oncontextmenu");
                nChild.AppendChild(nContextMenu);


                XmlNode nImage1 = dTempNode.CreateElement("image");
                nImage1.InnerText = oFType;
                nChild.AppendChild(nImage1);
                XmlNode nImage2 = dTempNode.CreateElement("imageOpen");
                nImage2.InnerText = oRImage;
                nChild.AppendChild(nImage2);

                XmlNode nContents = dTempNode.CreateElement("contents");
                //This function just builds up the tree by examining the child nodes of the Infopath doc created via SampleDataEditor.
                nContents.InnerXml = DescribeChildren(dTempNode, xmlDoc.FirstChild);
                nChild.AppendChild(nContents);

                //Okay, add this entity (and all its children) to the entities file.
                rootNode.AppendChild(nChild);

                return dTempNode.DocumentElement.OuterXml;
            }
            catch (Exception e)
            {
                MessageBox.Show("Error occurred in function DescribeXsnSchema(). \n Details: " + e.Message);
                return null;
            }
        }

        private string DescribeChildren(XmlDocument docContainer, XmlNode nParent)
        {
            try
            {
                //Get the Filetype nodeimage
                string oFType = "paper.gif";
                //Get the Filetype nodeimage, expanded
                string oFTypeOuter = "paper.closed.GIF";
                //Get the Filetype nodeimage, open
                string oFTypeOpen = "paper.open.GIF";
                //For filetypes with no children
                string oFFType = "folder.small.gif";
                //For filetypes with no children, open(assuming someone might go in to add fake children)
                string oFFTypeOpen = "folder.up.gif";
                //For attributes
                string oAType = "attribute.gif";

                ArrayList excludedPrefixes = new ArrayList();
                excludedPrefixes.AddRange(new string[] { "xmlns", "xd" });

                //First, see if the item has any attributes. Add those to the tree as well.
                //This function is also where I ensure that I'm not going to include the xmlns attributes from child nodes.
                XmlNode nNode = docContainer.CreateElement("temp");
                foreach (XmlNode nAttributes in nParent.Attributes)
                {
                    //exclude the xmlns attributes from child nodes.
                    if (excludedPrefixes.Contains(nAttributes.Prefix)) continue;

                    XmlNode nAttribute = docContainer.CreateElement("entity");
                    XmlAttribute iAtt11 = docContainer.CreateAttribute("id");
                    //Need to build the tree xpath correctly.
                    iAtt11.Value = "./@" + nAttributes.Name;
                    nAttribute.Attributes.Append(iAtt11);
                    XmlAttribute iAtt12 = docContainer.CreateAttribute("type");
                    iAtt12.Value = "-101";
                    nAttribute.Attributes.Append(iAtt12);
                    XmlNode nAttrDescription = docContainer.CreateElement("description");
                    nAttrDescription.InnerText = nAttributes.Name;
                    nAttribute.AppendChild(nAttrDescription);


                    XmlNode nContextMenu1 = docContainer.CreateElement("oncontextmenu");
                    nAttribute.AppendChild(nContextMenu1);

                    XmlNode nAImage1 = docContainer.CreateElement("image");
                    nAImage1.InnerText = oAType;
                    nAttribute.AppendChild(nAImage1);
                    XmlNode nAImage2 = docContainer.CreateElement("imageOpen");
                    nAImage2.InnerText = oAType;
                    nAttribute.AppendChild(nAImage2);

                    nNode.AppendChild(nAttribute);
                }

                //Go through all the child nodes at this level, determine whether they have children or not.
                foreach (XmlNode nChildren in nParent.SelectNodes(@"./node()[local-name(.) != local-name( following-sibling::node() )]"))
                {
                    //exclude the xmlns attributes from child nodes.
                    if (excludedPrefixes.Contains(nChildren.Prefix)) continue;

                    //First, initialize the root node we're going to create.
                    XmlNode nChild = docContainer.CreateElement("entity");
                    XmlAttribute iAtt1 = docContainer.CreateAttribute("id");
                    iAtt1.Value = nChildren.Name;
                    nChild.Attributes.Append(iAtt1);
                    XmlAttribute iAtt2 = docContainer.CreateAttribute("type");
                    iAtt2.Value = "-101";
                    nChild.Attributes.Append(iAtt2);
                    XmlNode nDescription = docContainer.CreateElement("description");
                    nDescription.InnerText = nChildren.Name;
                    nChild.AppendChild(nDescription);
                    XmlNode nContextMenu = docContainer.CreateElement("oncontextmenu");
                    nChild.AppendChild(nContextMenu);



                    //Second, alter that root node's attributes and child based on the kind of node it is.
                    string oImage1;
                    string oImage2;
                    bool hasAttributes = nChildren.Attributes.Count > 0;
                    // An element whose first child is text, or that is empty, gets paper icons,
                    // the closed and open pair when it has attributes; an element with element
                    // children gets folder icons.
                    if (nChildren.HasChildNodes)
                    {
                        //not atomic
                        if (nChildren.ChildNodes[0].Name == "#text")
                        {
                            //atomic (with attributes or not). If this atomic field isn't stored as an XML attribute it won't show up in the tree.
                            if (!hasAttributes)
                            {
                                oImage1 = oFType;
                                oImage2 = oFType;
                            }
                            else
                            {
                                oImage1 = oFTypeOuter;
                                oImage2 = oFTypeOpen;
                            }
                        }
                        else
                        {
                            oImage1 = oFFType;
                            oImage2 = oFFTypeOpen;
                        }
                    }
                    else
                    {
                        //non-existent atomic field (with attributes or not).
                        if (!hasAttributes)
                        {
                            oImage1 = oFType;
                            oImage2 = oFType;
                        }
                        else
                        {
                            oImage1 = oFTypeOuter;
                            oImage2 = oFTypeOpen;
                        }
                    }


                    XmlNode nImage1 = docContainer.CreateElement("image");
                    nImage1.InnerText = oImage1;
                    nChild.AppendChild(nImage1);
                    XmlNode nImage2 = docContainer.CreateElement("imageOpen");
                    nImage2.InnerText = oImage2;
                    nChild.AppendChild(nImage2);


                    //Third:
                    XmlNode nContents = docContainer.CreateElement("contents");
                    //more recursion to handle the nodes
                    if (nChildren.HasChildNodes || hasAttributes)
                    {
                        // Each level's markup is a string assigned through InnerXml, so child
                        // entities are built as text and re-parsed into their parent's contents.
                        nContents.InnerXml = DescribeChildren(docContainer, nChildren);
                    }
                    nChild.AppendChild(nContents);

                    nNode.AppendChild(nChild);
                }

                StringBuilder output = new StringBuilder();
                foreach (XmlNode temp in nNode.ChildNodes)
                {
                    output.Append(temp.OuterXml);
                }
                return output.ToString();
            }
            catch (Exception e)
            {
                MessageBox.Show("Error occurred in function DescribeChildren(). \n Details: " + e.Message);
                return null;
            }
        }

        private void ShowTree(string type, string refType)
        {
            try
            {
                // The tree type and reference are written before Initialize is set to "true", and
                // the old warning is cleared, before the pane is made visible.
                XPathNavigator mainDS = DataSources["Util"].CreateNavigator();
                mainDS.SelectSingleNode("/Util/FlagsForTaskPanePollingLoop/Initialize_type", NamespaceManager).SetValue(type);
                mainDS.SelectSingleNode("/Util/FlagsForTaskPanePollingLoop/Initialize_refType", NamespaceManager).SetValue(refType);
                mainDS.SelectSingleNode("/Util/FlagsForTaskPanePollingLoop/Initialize", NamespaceManager).SetValue("true");
                mainDS.SelectSingleNode("/Util/TreeStateWarning", NamespaceManager).SetValue("");

                ShowPane();
            }
            catch (Exception e)
            {
                MessageBox.Show("Error occurred in function ShowTree(). \n Details: " + e.Message);
            }
        }

        private void ShowTree(string type)
        {
            // Shorthand for opening the tree with an empty reference.
            this.ShowTree(type, "");
        }

        //Displays the Warning Message in the Taskpane.
        private void DisplayDiagramWarningInTaskpane()
        {
            // Sets the DisplayDiagramWarningInTaskpane flag in the Util source to "true".
            try
            {
                //Fuctionality to display Warning message in TaskPane
                XPathNavigator mainDS = DataSources["Util"].CreateNavigator();
                mainDS.SelectSingleNode("/Util/FlagsForTaskPanePollingLoop/DisplayDiagramWarningInTaskpane", NamespaceManager).SetValue("true");
            }
            catch (Exception e)
            {
                MessageBox.Show("Error occurred in function DisplayDiagramWarningInTaskpane(). \n Details: " + e.Message);
            }
        }

        private void HidePane()
        {
            try
            {
                // Uses the form's first task pane; a form with no task pane makes the index throw,
                // and the error is only shown.
                TaskPanes[0].Visible = false;
            }
            catch (Exception e)
            {
                MessageBox.Show("Error occurred in function HidePane(). \n Details: " + e.Message);
            }
        }

        private void ShowPane()
        {
            try
            {
                TaskPanes[0].Visible = true;
            }
            catch (Exception e)
            {
                MessageBox.Show("Error occurred in function ShowPane(). \n Details: " + e.Message);
            }
        }
        #endregion

        private void ImportXmlFiles()
        {
            // Imports each listed file through every top-level mapping. Processing stops at the
            // first failing file, so the error summary names that one file. The temporary copy of
            // an attached file is deleted in the finally block, however the loop ends.
            var xpnThisDoc = this.CreateNavigator();
            string tempFile = null;
            var updateSourceFilesNode = xpnThisDoc.SelectSingleNode("/my:myFields/my:UpdateSourceDocs", NamespaceManager);
            // Source files are rewritten only when UpdateSourceDocs is exactly "true".
            bool updateSourceFiles = updateSourceFilesNode != null && updateSourceFilesNode.Value == "true";

            try
            {
                // tempFile is an out argument and is set before the folder is listed, so if
                // listing throws the attachment copy is still deleted in finally.
                var files = ListFilesToImport(out tempFile);
                var mappings = GetMappingSource(xpnThisDoc);
                var importErrors = new List<string>();
                foreach (var file in files)
                {
                    try
                    {
                        ImportFile(updateSourceFiles, mappings, file);
                    }
                    catch (Exception e)
                    {
                        string fileName = Path.GetFileName(file);
                        MessageBox.Show(string.Format("Error occurred uploading file {0}: {1}", fileName, e.Message),
                            "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        importErrors.Add(fileName);
                        break;
                    }
                }

                if (importErrors.Count == 0)
                {
                    MessageBox.Show("Operation finished!", "Finished", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                else
                {
                    string message = "There were errors encountered processing the following files: " + Environment.NewLine +
                                     string.Join(Environment.NewLine, importErrors.ToArray());
                    MessageBox.Show(message, "Errors encountered", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
            catch (Exception e)
            {
                MessageBox.Show("Error occurred in function ImportXmlFile(). \n Details: " + e.Message);
            }
            finally
            {
                if (!string.IsNullOrEmpty(tempFile))
                {
                    DeleteTempFile(tempFile);
                }
            }
        }

        private void ImportFile(bool updateSourceFiles, MappingSource mappings, string file)
        {
            // Reads the file, then for each top-level mapping creates a ShpListSubmit with the
            // shared serviceUrl and uploads that mapping's values. An unreadable file throws so
            // ImportXmlFiles records it. With updateSourceFiles the in-memory document is saved
            // over the source, keeping any changes made to it during upload.
            XmlDocument xDocFileToImport = ReadXmlFile(file);
            if (xDocFileToImport == null)
            {
                throw new ApplicationException("The file could not be read as XML.");
            }

            foreach (Mapping mapping in mappings.TopLevelMappings)
            {
                var handler = new ShpListSubmit(mappings, serviceUrl, this, xDocFileToImport);
                handler.GetFieldValuesAndUploadData(xDocFileToImport, mapping);
            }

            if (updateSourceFiles)
            {
                xDocFileToImport.Save(file);
            }
        }

        /// <summary>
        /// Produces the list of filenames to import either from a folder, or the single file attached in the form.
        /// </summary>
        /// <param name="sFilePath">File path to clean up when operation completed.</param>
        /// <returns></returns>
        private IEnumerable<string> ListFilesToImport(out string sFilePath)
        {
            // The attached file, when present, is listed first, followed by the folder's files;
            // without activation Take keeps only the first 10 of the combined sequence, so 1
            // attachment plus 12 folder files imports the attachment and 9 of those files.
            var xpnThisDoc = this.CreateNavigator();
            var xpFileToImport = xpnThisDoc.SelectSingleNode("my:myFields/my:FileToImport", NamespaceManager);
            sFilePath = GetAttachedFilePath(xpFileToImport);

            // concat first so that if we error out, our clean-up will occur.
            var files = (sFilePath != null ? new[] { sFilePath } : new string[0])
                .Concat(ListDirectoryFiles(xpnThisDoc));

            // take 10 files only if we aren't licensed yet
            // take all of them for licensed users
            return files.Take(Licensing.IsActivated ? int.MaxValue : 10);
        }

        private T TransformFieldValue<T>(XPathNavigator xpnThisDoc, string xpath, Func<string, T> transform, Func<T> defaultValue)
        {
            // Returns the default when the node is missing or its value is empty, otherwise the
            // transform of its text; an empty FolderPath therefore gives an empty file list
            // without touching the disk.
            var sourcePathNode = xpnThisDoc.SelectSingleNode(xpath, NamespaceManager);
            if (sourcePathNode == null)
            {
                return defaultValue();
            }

            var sourcePath = sourcePathNode.Value;
            return string.IsNullOrEmpty(sourcePath) ? defaultValue() : transform(sourcePath);
        }

        /// <summary>
        /// Returns the file path of the single file attached to the form, or null if there aren't any attached.
        /// </summary>
        /// <returns>File path, else null.</returns>
        private string GetAttachedFilePath(XPathNavigator xpnAttachmentField)
        {
            // The XPath "." reads the attachment field itself, so an empty attachment gives null
            // and a filled one is decoded and saved to the temp folder.
            return TransformFieldValue<string>(xpnAttachmentField, ".", ExtractAttachedFile, () => null);
        }


        private IEnumerable<string> ListDirectoryFiles(string path)
        {
            // Only files directly in the folder are listed, not those in subfolders; a missing
            // folder throws from GetFiles, which ImportXmlFiles reports.
            DirectoryInfo dir = new DirectoryInfo(path);
            return dir.GetFiles("*.xml").Select(f => f.FullName);
        }

        /// <summary>
        /// Iterate over the XMLs in the folder path.
        /// </summary>
        /// <param name="xpnThisDoc"></param>
        /// <returns></returns>
        private IEnumerable<string> ListDirectoryFiles(XPathNavigator xpnThisDoc)
        {
            return TransformFieldValue<IEnumerable<string>>(xpnThisDoc, "my:myFields/my:FolderPath", ListDirectoryFiles, () => new string[0]);
        }

        /// <summary>
        /// Initializes the list of list collections.
        /// </summary>
        /// <param name="xpnThisDoc"></param>
        /// <returns></returns>
        private MappingSource GetMappingSource(XPathNavigator xpnThisDoc)
        {
            // Adds every Mappings group in document order, child groups included; ImportFile then
            // walks TopLevelMappings.
            var mappings = new MappingSource();
            var schemaNodes = xpnThisDoc.Select(MappingsPath, NamespaceManager);
            foreach (XPathNavigator mapping in schemaNodes)
            {
                mappings.Add(mapping);
            }
            return mappings;
        }

        /// <summary>
        /// Extracts the attached file into a temporary folder.
        /// </summary>
        /// <param name="base64"></param>
        /// <returns>Temp file path.</returns>
        private string ExtractAttachedFile(string base64)
        {
            // The field value is passed to the decoder as-is and the saved file's path is
            // returned; callers must delete that file when done.
            var xpcAttachment = new IP_WSS_Mapper.InfoPathAttachmentDecoder(base64);
            return xpcAttachment.SaveAttachment(Path.GetTempPath());
        }

        /// <summary>
        /// Remove the temp folder.
        /// </summary>
        /// <param name="sFolderPath"></param>
        private void DeleteTempFolder(string sFolderPath)
        {
            Utils.RemoveDirectory(sFolderPath, true);
        }

        /// <summary>
        /// Remove the temp file.
        /// </summary>
        /// <param name="sFilePath"></param>
        private void DeleteTempFile(string sFilePath)
        {
            Utils.RemoveFile(sFilePath);
        }

        /// <summary>
        /// Reads the contents of an XML file into an XmlDocument object.
        /// </summary>
        /// <param name="sXmlFilePath">XML file path.</param>
        /// <returns>The loaded XML, otherwise null if the load fails.</returns>
        private XmlDocument ReadXmlFile(string sXmlFilePath)
        {
            // The whole file is read as text and parsed with external resolution disabled.
            // Failures show a message and return null; ImportFile turns that null into an
            // exception, while ExtractXSN skips the tree update.
            try
            {
                string strContents = string.Empty;
                using (StreamReader oRdr = new StreamReader(sXmlFilePath))
                {
                    strContents = oRdr.ReadToEnd();
                }

                XmlDocument xDoc = new XmlDocument();
                xDoc.XmlResolver = null;
                xDoc.LoadXml(strContents);

                return xDoc;
            }
            catch (Exception e)
            {
                MessageBox.Show("Error occurred in function ReadXmlFile(). \n Details: " + e.Message);
                return null;
            }
        }

        /// <summary>
        /// Selects a single node relative to the start node.
        /// </summary>
        /// <param name="start">Node to start searching from.</param>
        /// <returns>Found node, or null if not found.</returns>
        private XPathNavigator SelectNode(XPathNavigator start, string xpath)
        {
            // Uses the form's namespace manager so callers can use the my: prefix.
            return start.SelectSingleNode(xpath, this.NamespaceManager);
        }


        /// <summary>
        /// Finds the surrounding mapping node from the current start node.
        /// </summary>
        /// <param name="start"></param>
        /// <returns></returns>
        private XPathNavigator GetRelatedMapping(XPathNavigator start)
        {
            // ancestor-or-self returns the nearest enclosing Mappings group, or the node itself
            // when it is one, so a button inside a group or the group node both work.
            return SelectNode(start, "ancestor-or-self::my:Mappings");
        }

        /// <summary>
        /// Finds the base path node for a mapping.
        /// </summary>
        /// <param name="mappingNode"></param>
        /// <returns></returns>
        private XPathNavigator GetLocalBasePath(XPathNavigator mappingNode)
        {
            // The group's RepeatingGroup holds its own path segment, joined onto its ancestors'
            // segments by GetBasePath.
            return SelectNode(mappingNode, "my:RepeatingGroup");
        }

        public void btnAddChild_Clicked(object sender, ClickedEventArgs e)
        {
            // Creates a child group from a fresh template copy, with parent name set to the
            // clicked group's name and level one deeper, for example level 1 giving 2. The new
            // group is inserted directly after the clicked group, so the most recently added child
            // comes first.
            var mappingSample = GetSampleDataNode(MappingsPath);
            var thisMapping = GetRelatedMapping(e.Source);
            var mappingLevel = Mapping.GetMappingLevelNumber(thisMapping);
            var mappingName = Mapping.GetMappingName(thisMapping).Value;

            // Turn the single node into a child of this mapping by setting its level, parent name and unique name.
            Mapping.GetParentMappingName(mappingSample).SetValue(mappingName);
            Mapping.GetMappingLevel(mappingSample).SetValue((mappingLevel + 1).ToString());

            string compareLevels = string.Format("following-sibling::my:Mappings[my:Properties/my:Level = '{0}'][1]/preceding-sibling::my:Mappings[1]", mappingLevel);
            XPathNavigator lastChildMapping = null;
            if (lastChildMapping == null)
            {
                lastChildMapping = thisMapping;
            }

            lastChildMapping.InsertAfter(mappingSample);
        }

        public XPathNavigator GetSampleDataNode(string path)
        {
            // Loads sampledata.xml from the template on every call, so each new group starts from
            // the template's default values.
            var sampleData = new XmlDocument();
            sampleData.Load(Template.OpenFileFromPackage("sampledata.xml"));
            return sampleData.CreateNavigator().SelectSingleNode(path, NamespaceManager);
        }

        public void btnDeleteMapping_Clicked(object sender, ClickedEventArgs e)
        {
            DialogResult dialogResult = MessageBox.Show("Are you sure you want to delete this mapping and any child mappings it has?",
                "Delete mapping?", MessageBoxButtons.YesNo, MessageBoxIcon.Question);

            if (dialogResult == DialogResult.Yes)
            {
                DeleteMapping(GetRelatedMapping(e.Source));
            }
        }

        private void DeleteMapping(XPathNavigator mapping)
        {
            // Deletes a group after recursively deleting its children: groups whose parent name
            // matches this name ignoring case and whose level is exactly one deeper. The children
            // are collected with ToList before any deletion, so removing nodes does not disturb
            // the query. Two groups with the same name at one level share children, so deleting
            // either removes the children of both.
            int thisLevel = Mapping.GetMappingLevelNumber(mapping);
            string mappingName = Mapping.GetMappingName(mapping).Value;
            string sNextLevel = (thisLevel + 1).ToString();

            // Blow away any child mappings, too.
            var childMappings = CreateNavigator()
                .Select(MappingsPath, NamespaceManager)
                .OfType<XPathNavigator>().Where(e => mappingName.Equals(Mapping.GetParentMappingName(e).Value, StringComparison.InvariantCultureIgnoreCase) && sNextLevel.Equals(Mapping.GetMappingLevel(e).Value))
                .ToList();

            foreach (var childMapping in childMappings)
            {
                DeleteMapping(childMapping);
            }

            mapping.DeleteSelf();
        }

        public void btnAddTopMapping_Clicked(object sender, ClickedEventArgs e)
        {
            // A new top-level group is inserted immediately before the site URL field, taking its
            // default level and empty parent from the template.
            var mappingSample = GetSampleDataNode(MappingsPath);

            var insertAfterThis = SelectNode(CreateNavigator(), ListUrlPath);
            insertAfterThis.InsertBefore(mappingSample);
        }

        public void btnRefreshList_Clicked(object sender, ClickedEventArgs e)
        {
            // Reloads the columns of the clicked group's list; a button outside a group with a
            // ListCollection child does nothing.
            XPathNavigator listCollectionNode = e.Source.SelectSingleNode("my:ListCollection", NamespaceManager);
            if (listCollectionNode != null)
            {
                ExtractListSchema(listCollectionNode);
            }
        }

        #region Host item

        /// <summary>
        /// Both fields are filled in OnStartup from the host's objects; EventManager must be set
        /// before InternalStartup attaches handlers.
        /// </summary>
        internal Microsoft.Office.InfoPath.Application Application;
        internal Microsoft.Office.InfoPath.EventManager EventManager;

        [EditorBrowsable(EditorBrowsableState.Never)]
        [DebuggerNonUserCode]
        public FormCode(IRemoteArgumentArrayContract initArgs) : base(initArgs)
        {
        }

        /// <summary>
        /// The cookie value "XmlForm" is the identifier handed to the host item base class.
        /// </summary>
        [DebuggerNonUserCode]
        [EditorBrowsable(EditorBrowsableState.Never)]
        protected override string PrimaryCookie
        {
            get
            {
                return "XmlForm";
            }
        }

        /// <summary>
        /// Startup is raised after InternalStartup has attached the form handlers; Shutdown is
        /// raised before the base class shuts down.
        /// </summary>
        public event EventHandler Startup;

        public event EventHandler Shutdown;

        /// <summary>
        /// Runs the base startup first, then fetches the Application and EventManager host objects
        /// that the handlers use.
        /// </summary>
        [DebuggerNonUserCode]
        [EditorBrowsable(EditorBrowsableState.Never)]
        protected override void OnStartup()
        {
            base.OnStartup();
            Application = (Microsoft.Office.InfoPath.Application)base.GetHostObject("Microsoft.Office.InfoPath.Application", "Application");
            EventManager = (Microsoft.Office.InfoPath.EventManager)base.GetHostObject("Microsoft.Office.InfoPath.EventManager", "EventManager");
        }

        /// <summary>
        /// Handlers are attached before Startup subscribers run, so a subscriber can rely on them.
        /// </summary>
        [DebuggerNonUserCode]
        [EditorBrowsable(EditorBrowsableState.Never)]
        protected override void FinishInitialization()
        {
            base.FinishInitialization();
            InternalStartup();
            if (Startup != null)
            {
                Startup(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Subscribers are notified before base.OnShutdown, while the form's host objects are still
        /// in place.
        /// </summary>
        [DebuggerNonUserCode]
        [EditorBrowsable(EditorBrowsableState.Never)]
        protected override void OnShutdown()
        {
            if (Shutdown != null)
            {
                Shutdown(this, EventArgs.Empty);
            }
            base.OnShutdown();
        }
        #endregion
    }
}
