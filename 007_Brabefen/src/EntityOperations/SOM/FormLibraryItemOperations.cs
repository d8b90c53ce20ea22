/*
 * Updates form library items during replication and, when requested, relinks a form document to
 * its library's template. UpdateEntity calls relinkForm first when the new entity carries a
 * RelinkForm value, discards any exception it raises, and then hands over to the base update.
 * relinkForm works out the template URL, stores it in the item's TemplateUrl field, and rewrites
 * the href inside the document's solution processing instruction so the saved file points at the
 * same URL.
 */
using System;
using System.Xml;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;
using Brabefen.Entities;
using Brabefen.Replicator;
using Brabefen.Replicator.Entities;
using Brabefen.EntityOperations.SOM.Utilities;

namespace Brabefen.EntityOperations.SOM
{
    public class FormLibraryItemOperations : ListItemOperations
    {
        /// <summary>
        /// These two markers delimit the href value inside the processing instruction's text.
        /// </summary>
        private const string HREFPREFIX = "href=\"";
        private const string HREFPOSTFIX = "\"";

        public FormLibraryItemOperations()
            : base()
        {
        }

        public override IEntity UpdateEntity(IEntity OldEntity, IEntity NewEnity, IEntity TargetEntity, bool IsNew)
        {
            FormLibraryItemEntity Entity = (FormLibraryItemEntity)OldEntity;
            FormLibraryItemEntity NewEntity = (FormLibraryItemEntity)NewEnity;
            FormLibraryItemEntity TargetEntity_ = (FormLibraryItemEntity)TargetEntity;

            // Relink failures, including the ReplicatorException that relinkForm throws, are
            // swallowed so the base update always runs.
            if (NewEntity.RelinkForm != null)
            {
                try
                {
                    this.relinkForm(TargetEntity_);
                }
                catch
                { }
            }

            base.UpdateEntity(OldEntity, NewEnity, TargetEntity, IsNew);

            return TargetEntity_;
        }

        protected void relinkForm(FormLibraryItemEntity TargetForm)
        {
            // Relinking happens only when OperationHost.TestSetting reports the RelinkForms option
            // for the list item event handler key.
            if (this.OperationHost.TestSetting("Lorvevex.Replicator.EventHandlers.ListItemEvent", Constants.ListItemSettings.RelinkForms.ToString()))
            {
                SPListItem LibraryFormItem = TargetForm.GetSPListItem();
                SPWeb ParentWeb = LibraryFormItem.Web;
                SPDocumentLibrary ParentLibrary = (SPDocumentLibrary)LibraryFormItem.ParentList;
                // This default, the web URL plus the library's DocumentTemplateUrl, is used when
                // the item's content type is not found.
                String TemplateUrl = ParentWeb.Url + "/" + ParentLibrary.DocumentTemplateUrl;

                //HACK: This is a workaround for the infopath form corruption bug.
                //      bug exists in MOSS' xspcodegenerators.dll
                SPContentType ContentType = LibraryFormItem.ParentList.ContentTypes[(SPContentTypeId)LibraryFormItem["ContentTypeId"]];
                if (ContentType != null)
                {
                    // An absolute template URL is kept as is, a server-relative one is made
                    // absolute through the site, and anything else is taken relative to the
                    // library's root folder. Each result is path-encoded.
                    if (ContentType.DocumentTemplate.StartsWith("http://") || ContentType.DocumentTemplate.StartsWith("https://"))
                    {
                        TemplateUrl = SPHttpUtility.UrlPathEncode(ContentType.DocumentTemplate, true);
                    }
                    else if (ContentType.DocumentTemplate.StartsWith("/"))
                    {
                        TemplateUrl = SPHttpUtility.UrlPathEncode(ParentWeb.Site.MakeFullUrl(ContentType.DocumentTemplate), true);
                    }
                    else
                        TemplateUrl = SPHttpUtility.UrlPathEncode(ParentWeb.Url + "/" + ParentLibrary.RootFolder + "/" + ContentType.DocumentTemplate, true);
                }

                if (TemplateUrl != null && TemplateUrl.Length > 0)
                {
                    LibraryFormItem["TemplateUrl"] = TemplateUrl;
                    LibraryFormItem.Update();

                    string xml = Lorvevex.Replicator.Utilities.FileHelpers.GetFileContentsAsString(LibraryFormItem.File, ".XML");
                    if (xml.Length > 0)
                    {
                        try
                        {
                            System.Xml.XmlDocument LibraryFormXml = new System.Xml.XmlDocument();
                            // XmlResolver is set to null so no external resources are fetched
                            // while parsing, and whitespace is preserved to keep the rest of the
                            // document's layout when it is saved back.
                            LibraryFormXml.XmlResolver = null;
                            LibraryFormXml.PreserveWhitespace = true;
                            LibraryFormXml.LoadXml(xml);

                            XmlProcessingInstruction documentXmlProcessingInstruction = (XmlProcessingInstruction)LibraryFormXml.SelectSingleNode("/processing-instruction(\"mso-infoPathSolution\")");

                            // For a value a="1" href="T1", the prefix starts at 6, so startIndex
                            // is 12. The closing quote is found at 14, and Substring(12, 2) yields
                            // T1.
                            int startIndex = documentXmlProcessingInstruction.Value.IndexOf(HREFPREFIX) + HREFPREFIX.Length;
                            if (startIndex < documentXmlProcessingInstruction.Value.Length)
                            {
                                int length = documentXmlProcessingInstruction.Value.IndexOf(HREFPOSTFIX, startIndex);
                                String xmlTemplateUrl = documentXmlProcessingInstruction.Value.Substring(startIndex, length - startIndex);
                                // Replace swaps every occurrence of the old URL in the
                                // instruction's value, not only the href.
                                documentXmlProcessingInstruction.Value = documentXmlProcessingInstruction.Value.Replace(xmlTemplateUrl, TemplateUrl);

                                using (System.IO.MemoryStream memory = new System.IO.MemoryStream())
                                {
                                    LibraryFormXml.Save(memory);
                                    byte[] documentLibraryBytes = memory.ToArray();
                                    if (memory != null) memory.Close();
                                    // The rewritten XML bytes overwrite the item's file content.
                                    LibraryFormItem.File.SaveBinary(documentLibraryBytes);
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            // Any parse or save failure is wrapped in a ReplicatorException that
                            // keeps the original exception as its inner exception.
                            throw new ReplicatorException(ResourceText.GetString("UNABLE_RELINK_FORM"), ex);
                        }
                    }
                }
            }
        }
    }
}
