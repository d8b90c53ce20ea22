/*
 * Carries a grid display adapter part's XML source URL, and a mapping XSL that references a file,
 * to the destination web. PersistPartProperties stores XMLURL as an SPUrlEntity and keeps the raw
 * MappingXSL text. When that text contains "[file]=", it also stores the URL after the prefix as a
 * second entity. ApplyWebPartProperties gives the stored entities the destination web and writes
 * their ContextUrl values back, restoring the prefix on the mapping.
 */
using System;
using System.Collections;

using Microsoft.SharePoint;

using Lorvevex.PresentationPublisher.WebPartHandlers;
using CorasWSC.Grid.Display;
using Lorvevex.Replicator.SharePointEvents;
using Brabefen.Connections;
using Brabefen.Replicator.Entities;
using Brabefen.Connections.SOM;
using Brabefen.EntityOperations;
using Brabefen.EntityOperations.SOM;
using Lorvevex.Replicator.EventHandlers;

namespace Lorvevex.PresentationPublisher.CorasWorksWebPartHandler
{
    class GridDisplayAdapter20WebPartHandler : IWebPartHandler
    {
        /// <summary>
        /// Marks a mapping value whose remainder is a file URL.
        /// </summary>
        private const string FILE_PREFIX = "[file]=";
        public void PersistPartProperties(Event SharePointEvent
                                    , Brabefen.Replicator.Entities.ReplicatorWebEntity Web
                                    , IEntityOperationHost OperationHost
                                    , Microsoft.SharePoint.SPFile spContainerFile
                                    , Hashtable WebPartPropertyBag
                                    , ref Hashtable CustomWebPartPropertyBag
                                    , System.Web.UI.WebControls.WebParts.WebPart WebPart)
        {
            try
            {
                // Keys are added in the order ppURLMappingXSL, mappingXSL, ppURLXMLURL. If a step
                // throws, such as on a duplicate key, later keys are not added and the failure is
                // swallowed.
                Adapter20 cwGridWebpart = (Adapter20)WebPart;
                string xmlurl = cwGridWebpart.XMLURL;
                string mappingxsl = cwGridWebpart.MappingXSL;
                SPUrlEntity xmlurlField = new SPUrlEntity();
                xmlurlField.SetContext(Web, xmlurl);
                // The test ignores case but IndexOf matches case exactly. So "[FILE]=" passes
                // here, finds no match, and stores no mapping entity, while the raw text is still
                // stored.
                if (!string.IsNullOrEmpty(mappingxsl) && mappingxsl.ToUpper().Contains(FILE_PREFIX.ToUpper()))
                {
                    int start = mappingxsl.IndexOf(FILE_PREFIX);
                    if (start > -1)
                    {
                        // Everything after the prefix is the URL: "[file]=/sites/a/Style.xsl"
                        // gives "/sites/a/Style.xsl".
                        string url = mappingxsl.Substring(start + FILE_PREFIX.Length);
                        SPUrlEntity mappingXSLField = new SPUrlEntity();
                        mappingXSLField.SetContext(Web, url);
                        CustomWebPartPropertyBag.Add("ppURLMappingXSL", mappingXSLField);
                    }
                }
                CustomWebPartPropertyBag.Add("mappingXSL", mappingxsl);
                CustomWebPartPropertyBag.Add("ppURLXMLURL", xmlurlField);
            }
            catch { }
        }

        public void ApplyWebPartProperties(Lorvevex.Replicator.EventHandlers.ReplicationPackageEvent RepEvent
                                               , Brabefen.Replicator.Entities.ReplicatorWebEntity Web
                                               , IEntityOperationHost OperationHost
                                               , Microsoft.SharePoint.SPFile spContainerFile
                                               , Hashtable WebPartPropertyBag
                                               , Hashtable CustomWebPartPropertyBag
                                               , ref System.Web.UI.WebControls.WebParts.WebPart WebPart)
        {
            try
            {
                Adapter20 cwGridWebpart = (Adapter20)WebPart;
                // XMLURL is rewritten only when its entity was stored.
                if (CustomWebPartPropertyBag.ContainsKey("ppURLXMLURL"))
                {
                    SPUrlEntity strUrlField = (SPUrlEntity)CustomWebPartPropertyBag["ppURLXMLURL"];

                    strUrlField.SetContext(Web);
                    cwGridWebpart.XMLURL = strUrlField.ContextUrl;
                }
                // Without this key MappingXSL stays as it is; the raw text under mappingXSL is
                // used only when the key holds null.
                if (CustomWebPartPropertyBag.ContainsKey("ppURLMappingXSL"))
                {
                    if (CustomWebPartPropertyBag["ppURLMappingXSL"] != null)
                    {
                        SPUrlEntity strUrlField = (SPUrlEntity)CustomWebPartPropertyBag["ppURLMappingXSL"];

                        strUrlField.SetContext(Web);

                        // The prefix is kept only if the destination part's current value still
                        // contains it, ignoring case. ContextUrl is then appended, giving
                        // "[file]=" plus the destination URL, or otherwise the bare URL.
                        if (cwGridWebpart.MappingXSL.ToUpper().Contains(FILE_PREFIX.ToUpper())) 
                            cwGridWebpart.MappingXSL = FILE_PREFIX;
                        else
                            cwGridWebpart.MappingXSL = string.Empty;

                        cwGridWebpart.MappingXSL += strUrlField.ContextUrl;
                    }
                    else
                    {
                        cwGridWebpart.MappingXSL = CustomWebPartPropertyBag["mappingXSL"].ToString();
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Returns false and does nothing else.
        /// </summary>
        public bool PostSaveWebPart(Lorvevex.Replicator.EventHandlers.ReplicationPackageEvent RepEvent
                                                , Brabefen.Replicator.Entities.ReplicatorWebEntity Web
                                                , IEntityOperationHost OperationHost
                                                , Microsoft.SharePoint.SPFile spContainerFile
                                                , Hashtable WebPartPropertyBag
                                                , Hashtable CustomWebPartPropertyBag
                                                , ref System.Web.UI.WebControls.WebParts.WebPart WebPart)
        {
            return false;
        }
    }
}
