/*
 * Sends InfoPath form data to SharePoint lists through the form's "UpdateListItems" web service
 * data connection, then recurses into child mappings. A top-level call builds a batch for one
 * mapping, uploads it and checks the response for error codes. It then reads the new item IDs
 * back, writes them into the form where the mapping names an ID path, and runs each child mapping
 * under every uploaded node with that node's new ID as parent. The namespace manager built from
 * the source document resolves mapping paths in form nodes. A lazily built static manager resolves
 * the SharePoint response elements.
 */
using System;
using System.Xml;
using System.Xml.XPath;
using System.Collections.Generic;
using Microsoft.Office.InfoPath;
namespace Norrevik
{
    public class ShpListSubmit
    {
        #region --Constants
        private const string SINGLE_ITEM_LIST_ERROR = "Error adding item to the list. \nDetails: ";
        private const string MULTI_ITEM_LIST_ERROR = "Error adding items to the list. \nDetails: ";
        private const string GET_FIELDS_ERROR = "Error occurred in function GetFieldValuesAndUploadData. \n Details: ";
        /// <summary>
        /// Prefix that UploadData puts in front of any failure message before rethrowing.
        /// </summary>
        private const string UPLOAD_DATA_ERROR = "Error occurred in function UploadData. \n Details: ";
        private const string MESSAGE_BOX_TITLE = "Norrevik InfoPath To SharePoint List Tool";
        #endregion
        #region --Fields
        private MappingSource mappings;
        private string serviceUrl;
        private XmlFormHostItem formHost;
        private XmlNamespaceManager _namespaceManager;
        /// <summary>
        /// Shared by every instance and created on first read of SharePointNamespaceManager.
        /// </summary>
        private static XmlNamespaceManager _sharePointNamespaceManager;
        #endregion
        #region --Properties
        private MappingSource Mappings
        {
            get { return this.mappings; }
            set { this.mappings = value; }
        }

        private string ServiceUrl
        {
            get { return this.serviceUrl; }
            set { this.serviceUrl = value; }
        }

        private XmlFormHostItem FormHost
        {
            get { return this.formHost; }
            set { this.formHost = value; }
        }

        private XmlNamespaceManager NamespaceManager
        {
            get
            {
                return this._namespaceManager;
            }
            set
            {
                this._namespaceManager = value;
            }
        }
        #endregion


        /// <summary>
        /// The namespace manager comes from sourceDoc, so ListIdPath expressions must use prefixes
        /// declared in that document.
        /// </summary>
        internal ShpListSubmit(MappingSource mappings, string serviceUrl, XmlFormHostItem formHost, XmlDocument sourceDoc)
        {
            Mappings = mappings;            
            ServiceUrl = serviceUrl;
            FormHost = formHost;
            NamespaceManager = GenerateBatch.BuildNamespaceManager(sourceDoc);
        }

        internal void GetFieldValuesAndUploadData(XmlDocument doc, Mapping mapping)
        {
            // A null parent ID marks a top-level mapping; recursive calls pass the new ID of the
            // parent item instead.
            PerformMappingAndSubmit(doc, mapping, null);
        }

        /// <summary>
        /// Parsed from one Result element: ID is its row's ows_ID, and UpdateType is the text after
        /// the comma in its ID attribute.
        /// </summary>
        private struct MethodResult
        {
            public string ID;
            public string UpdateType;
        }

        private void PerformMappingAndSubmit(XmlNode sourceNode, Mapping mapping, string parentId)
        {
            Dictionary<int, XmlNode> methodMap;
            ListName listName = mapping.ListName;
            // methodMap links each batch method number to the source node it came from; AssignIds
            // and BuildIdMap look it up by the number parsed from Result IDs.
            XmlElement batch = GenerateBatch.GenerateBatchElement(sourceNode, NamespaceManager, 
                mapping, parentId, out methodMap);
            if (batch == null)
            {
                // Nothing to upload.
                return;
            }
            XPathNavigator uploadResultsNav;
            // The returned navigator wraps the third Execute argument, and the out value wraps the
            // second; AssignIds reads item IDs from the out value.
            XPathNavigator outputNav = UploadData(listName.ListNameToUse, batch, out uploadResultsNav);
            // Both responses are checked before any ID is written or any child mapping runs, so a
            // list error stops the whole recursion with an exception.
            CheckErrors(outputNav, listName.Name);
            CheckErrors(uploadResultsNav, listName.Name);


            var idMap = AssignIds(mapping, uploadResultsNav, methodMap);

            // Children run only after IDs are known, so each child batch can receive its parent's
            // new ID.
            PerformChildMappings(mapping, sourceNode, idMap);
        }

        private void PerformChildMappings(Mapping mapping, XmlNode sourceNode, Dictionary<XmlNode,string> idMap)
        {
            // Every child mapping runs once per uploaded node; for example, 2 nodes and 3 child
            // mappings give 6 recursive submits. A node with no matching result passes "" as
            // parentId.
            foreach (var keyValuePair in idMap)
            {
                foreach (var childMapping in Mappings.GetChildMappings(mapping))
                {
                    PerformMappingAndSubmit(keyValuePair.Key, childMapping, keyValuePair.Value);
                }
            }
        }

        /// <summary>
        /// Throws an exception if there are any errors in the nav corresponding to the 
        /// given list.
        /// </summary>
        private void CheckErrors(XPathNavigator nav, string listName)
        {
            var errorList = new List<string>();
            // Success codes are filtered out, so only results carrying a non-zero code count as
            // errors.
            XPathNodeIterator errorCodes = nav.Select(
                ".//so:Result/so:ErrorCode[. != '0x00000000']",
                SharePointNamespaceManager
            );

            foreach (XPathNavigator errorCode in errorCodes)
            {
                var errorTextNode = errorCode.SelectSingleNode("../so:ErrorText", 
                    SharePointNamespaceManager);
                // Falls back to the raw code when the result has no ErrorText sibling.
                errorList.Add( errorTextNode == null ? 
                    "Unspecified error: " + errorCode.Value : errorTextNode.Value);
            }
            if (errorList.Count != 0)
            {
                // All messages from one response are joined by newlines into a single exception.
                throw new ApplicationException(
                    "Error mapping to list " + listName + ": " +
                    string.Join(Environment.NewLine, errorList.ToArray())
                );
            }
        }

        /// <summary>
        /// Retrieves the list ID and name from the ListCollection node of the mapping, and 
        /// whether or not to use that name for all the results (this is determined by the 
        /// useName attribute.)
        /// </summary>
        private ListName GetListName(XmlNode mapping)
        {
            XmlNode listNameNode = mapping.SelectSingleNode(".//*[local-name() = 'ListCollection']");
            // useName is true only for the exact text "true"; "True" or a missing attribute gives
            // false, and ListNameToUse then returns the ID.
            var useNameNode = listNameNode.SelectSingleNode("@*[local-name() = 'useName']");
            var listName = listNameNode.SelectSingleNode("@*[local-name() = 'ListName']");
            return new ListName()
            {
                ID = listNameNode.InnerText,
                UseName = useNameNode != null && useNameNode.Value == "true",
                Name = listName.Value
            };
        }

        private static XmlNamespaceManager SharePointNamespaceManager
        {
            get
            {
                if (_sharePointNamespaceManager == null)
                {
                    var manager = new XmlNamespaceManager(new NameTable());
                    manager.AddNamespace("so", "http://schemas.microsoft.com/sharepoint/soap/");
                    // Binds z to the rowset namespace so z:row in result elements can be matched.
                    manager.AddNamespace("z", "#RowsetSchema");
                    _sharePointNamespaceManager = manager;
                }
                return _sharePointNamespaceManager;
            }
        }

        private Dictionary<XmlNode, string> AssignIds(Mapping mapping, 
            XPathNavigator outputNav, Dictionary<int, XmlNode> methodMap)
        {
            try
            {                
                var resultMap = BuildResultMap(outputNav);
                string listIdUpdate = mapping.ListIdPath;
                // With no ListIdPath, nothing is written into the form and only the ID map is
                // built.
                if (listIdUpdate != null)
                {
                    // Only update the ID in the xml if we are not specifically setting it via mappings.
                    foreach (var keyValuePair in resultMap)
                    {
                        XmlNode xmlNode;
                        if (methodMap.TryGetValue(keyValuePair.Key, out xmlNode))
                        {
                            var idXmlNode = xmlNode.SelectSingleNode(listIdUpdate, NamespaceManager);
                            // Only empty ID nodes are filled, so an ID already present in the form
                            // is kept.
                            if (idXmlNode != null && string.IsNullOrEmpty(idXmlNode.InnerText))
                            {
                                idXmlNode.InnerText = keyValuePair.Value.ID;
                            }
                        }
                    }
                }

                return BuildIdMap(methodMap, resultMap);
            }
            catch (Exception ex)
            {
                throw ex;
            }


        }

        private Dictionary<XmlNode, string> BuildIdMap(
            Dictionary<int, XmlNode> methodMap,
            Dictionary<int, MethodResult> resultMap)
        {
            var idMap = new Dictionary<XmlNode, string>();
            foreach (var keyValuePair in methodMap)
            {
                // Defaults to "" when a method has no result row; for example, method 3 with no
                // row maps its node to "".
                string id = "";
                MethodResult result;
                if (resultMap.TryGetValue(keyValuePair.Key, out result))
                {
                    id = result.ID;
                }
                // Throws if the same node appears under two method numbers, because Dictionary.Add
                // rejects duplicate keys.
                idMap.Add(keyValuePair.Value, id);
            }

            return idMap;
        }

        private Dictionary<int, MethodResult> BuildResultMap(XPathNavigator outputNav)
        {
            var resultMap = new Dictionary<int, MethodResult>();
            // number(x) = number(x) is false only for NaN, so a Result is kept only when its ID
            // has a numeric part before a comma and it carries a z:row with ows_ID. "3,New"
            // passes; "abc" or an ID with no comma gives NaN and is dropped. That is why ids[1]
            // below always exists.
            XPathNodeIterator methodNavs = outputNav.Select(
                @"//so:Result
                                               [number(substring-before(@ID, ',')) = number(substring-before(@ID, ','))]
                                               [z:row/@ows_ID]",
                SharePointNamespaceManager
            );
            foreach (XPathNavigator methodNav in methodNavs)
            {
                string[] ids = methodNav.SelectSingleNode("@ID").Value.Split(',');
                int methodId = int.Parse(ids[0]);
                string updateType = ids[1];
                string newId = methodNav.SelectSingleNode("z:row/@ows_ID", 
                    SharePointNamespaceManager).Value;
                // Throws on a repeated method number in one response.
                resultMap.Add(methodId, new MethodResult() { ID = newId, UpdateType = updateType });
            }

            return resultMap;
        }

        private XPathNavigator UploadData(string listName, XmlElement batch, 
            out XPathNavigator outputNav)
        {
            XPathNavigator uploadResultsNav = null;
            try
            {
                XmlDocument outputDocument = new XmlDocument();
                XmlDocument uploadResultsDoc = new XmlDocument();

                XmlDocument updateListItemsMessageDoc = new XmlDocument();
                // The request body uses the SharePoint SOAP namespace; listName and updates are
                // filled in by local name below.
                updateListItemsMessageDoc.LoadXml(@"<UpdateListItems xmlns='http://schemas.microsoft.com/sharepoint/soap/'>      
                                    <listName></listName>
                                    <updates></updates>
                                </UpdateListItems>");

                updateListItemsMessageDoc.SelectSingleNode("//*[local-name() = 'listName']").InnerText = listName;
                // The whole batch element, not just its children, becomes the content of updates.
                updateListItemsMessageDoc.SelectSingleNode("//*[local-name() = 'updates']").InnerXml = batch.OuterXml;

                outputNav = outputDocument.CreateNavigator();
                uploadResultsNav = uploadResultsDoc.CreateNavigator();
                XPathNavigator inputNav = updateListItemsMessageDoc.CreateNavigator();                

                WebServiceConnection callUpdateListItemsWebServiceCommand =
                    (WebServiceConnection)FormHost.DataConnections["UpdateListItems"];
                // The connection's URL is replaced on every upload with the URL given to the
                // constructor.
                callUpdateListItemsWebServiceCommand.ServiceUrl = new Uri(ServiceUrl);
                callUpdateListItemsWebServiceCommand.Execute(inputNav, outputNav, uploadResultsNav);                
            }
            catch (Exception ex)
            {
                // Only the inner message is kept, behind the UPLOAD_DATA_ERROR prefix.
                throw new Exception(UPLOAD_DATA_ERROR + ex.Message);
            }
            return uploadResultsNav;
        }
    }

    internal struct ListName
    {
        internal string Name;
        internal string ID;
        internal bool UseName;
        internal string ListNameToUse
        {
            // For example, with Name "Orders", an ID value and UseName false, the ID value is sent
            // as listName.
            get { return UseName ? Name : ID; }
        }
    }
}
