/*
 * Provides InfoPath operations whose real work depends on the SharePoint version. Create returns
 * the base class for WSS 3.0 and otherwise loads a subclass by type name from the assembly that
 * WSSVersionHelper supplies. In the base class, the template, content type and workflow methods do
 * nothing. StringToXmlNode is shared by the base class and the subclass and parses XML text.
 */
using System;
using System.Xml;
using Microsoft.SharePoint;

namespace Brabefen.Replicator.Utilities.InfoPath
{
    public class InfoPathHelper
    {
        #region Member Variables

        private bool? m_bSupportsFormService;

        #endregion

        public static InfoPathHelper Create()
        {
            InfoPathHelper infoPathHelper = null;
            // The subclass is created by reflection from its type name. Assembly.CreateInstance
            // returns null when that name is not found, and Create then returns null.
            if (WSSVersionHelper.GetMajorVersion != WSSVersionHelper.SharePointVersion.WSS30)
            {
                // Load the WSS40 Replication wrapper admin framework
                infoPathHelper = (InfoPathHelper)WSSVersionHelper.GetAssembly().CreateInstance("Brabefen.Replicator.WSS40.Utilities.InfoPath.InfoPathHelper");
            }
            else
            {
                infoPathHelper = new InfoPathHelper();
            }

            return infoPathHelper;
        }

        /// <summary>
        /// Protected so that callers go through Create or a subclass.
        /// </summary>
        protected InfoPathHelper() { }

        public virtual void BrowserActivateFormTemplate(SPFile TemplateFile) { }

        protected virtual bool IsFormServiceAvailable
        {
            get
            {
                // The outcome is cached after the first check: success of TryToLoadFormService
                // stores true, any exception stores false, and later reads never retry. In the
                // base class TryToLoadFormService does nothing, so the base reports true.
                if (!m_bSupportsFormService.HasValue)
                {
                    try
                    {
                        TryToLoadFormService();
                        m_bSupportsFormService = true;
                    }
                    catch
                    {
                        m_bSupportsFormService = false;
                    }
                }

                return (m_bSupportsFormService == true);
            }
        }

        protected virtual void TryToLoadFormService() { }

        /// <summary>
        /// Returns null for empty input; otherwise returns the document's root element.
        /// </summary>
        public XmlNode StringToXmlNode(string sXml)
        {
            if (string.IsNullOrEmpty(sXml))
                return null;

            try
            {
                XmlDocument ResultSchema = new XmlDocument();
                ResultSchema.LoadXml(sXml);
                // The returned node still belongs to the new document, so a caller must import it
                // before adding it to another document.
                return ResultSchema.DocumentElement;
            }
            catch (Exception e)
            {
                throw new Brabefen.Replicator.ReplicatorException("Converting an XML string to node failed. The input string is:\n '" + sXml + "'.", e.InnerException);
            }
        }

        public virtual void AddFormTemplateToContentType(Brabefen.Replicator.Entities.ReplicatorWebEntity Web, SPContentType ContentType, byte[] docTemplate) { }

        public virtual void UploadFilesToWorkflowLibrary(Brabefen.Replicator.Entities.SPDWorkflowAssociationEntity newEntity, SPFolder folder) { }
    }
}
