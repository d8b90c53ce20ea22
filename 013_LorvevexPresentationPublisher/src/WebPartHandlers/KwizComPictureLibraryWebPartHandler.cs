/*
 * Carries an ImageGallery web part's web URL, picture list, view, folder and three lists of field
 * names from a source web to a destination through a custom property bag. PersistPartProperties
 * resolves the web and list on the source, wraps each named field in a ppField built from that
 * list, and stores the wrapped fields and raw strings under fixed keys. ApplyWebPartProperties
 * reads those keys, re-binds the URL to the destination web, finds the list there by its stored
 * title, and re-binds each ppField to that list to read its internal name. Both methods must agree
 * on every key.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Web.UI.WebControls.WebParts;
using System.Collections;
using Brabefen.Replicator.Entities;
using KWizCom.SharePoint.WebParts.ImageGallery;
using Microsoft.SharePoint;
using Brabefen.Connections;
using Brabefen.EntityOperations.SOM;
using Lorvevex.Replicator.Utilities;

namespace Lorvevex.PresentationPublisher.WebPartHandlers
{
    internal class KwizComPictureLibraryWebPartHandler : IWebPartHandler
    {

        /// <summary>
        /// Only Web and WebPart are read. The cast throws InvalidCastException for any part that is
        /// not an ImageGallery.
        /// </summary>
        public void PersistPartProperties(Lorvevex.Replicator.SharePointEvents.Event SharePointEvent, ReplicatorWebEntity Web,
            IEntityOperationHost OperationHost, SPFile spContainerFile,
            System.Collections.Hashtable WebPartPropertyBag, ref System.Collections.Hashtable CustomWebPartPropertyBag, System.Web.UI.WebControls.WebParts.WebPart WebPart)
        {
            // rep starts as Web and is replaced by the web resolved from WebUrl.
            ReplicatorWebEntity rep = Web;
            try
            {

                //cast the sharepoint webpart as a ImageGallery webpart
                KWizCom.SharePoint.WebParts.ImageGallery.ImageGallery IGWebPart = (KWizCom.SharePoint.WebParts.ImageGallery.ImageGallery)WebPart;



                //get the fields
                string WebUrl = IGWebPart.IMProperties.WebUrl;
                string ListName = IGWebPart.IMProperties.ListName;
                string ViewName = IGWebPart.IMProperties.ViewName;
                string FolderPath = IGWebPart.IMProperties.FolderPath;

                SPUrlEntity ppUrlField = null;

                // These collect ppField objects for the gallery, presentation and tooltip names,
                // in the part's order. Each stays empty if resolving fails before it is filled.
                System.Collections.ArrayList PropertiesGalleryCol = new System.Collections.ArrayList();
                System.Collections.ArrayList PropertiesPresentationCol = new System.Collections.ArrayList();
                System.Collections.ArrayList PropertiesTooltipCol = new System.Collections.ArrayList();

                ReplicatorListEntity SPList = null;

                // Every failure inside this block is swallowed, including the ReplicatorException
                // for a missing list and the NullReferenceException from a null WebUrl. The raw
                // values are still written to the bag below, and each field list keeps whatever it
                // had collected before the failure.
                try
                {
                    // Only a value with a slash is wrapped as a URL entity, so a token such as
                    // [SITE COLLECTION] is stored as plain text only.
                    if (WebUrl.Contains("/"))
                    {
                        ppUrlField = new SPUrlEntity();

                        ppUrlField.SetContext(Web, WebUrl);
                    }
                    //Get Site List Collection.
                    rep = KwizComHelper.GetWebFromUrl(Web, WebUrl);
                    SPList = new Brabefen.Replicator.Entities.ReplicatorListEntity();
                    // The list is looked up by name on the resolved web.
                    SPList.SetSPList(rep, rep.GetSPWeb().Lists[ListName]);

                    if (SPList == null || SPList.GetSPList() == null)
                    {
                        throw new Brabefen.Replicator.ReplicatorException(ResourceText.GetString("ERR_UNABLE_TO_LOCATE_LIST", new String[] { ListName, rep.Url }));
                    }


                    // Empty names are skipped. A name that does not resolve to a field of the list
                    // is dropped by the empty catch, so one bad name does not stop the rest.
                    foreach (String fieldName in IGWebPart.IMProperties.PropertiesGallery)
                    {
                        if (fieldName != null && fieldName.Length > 0)
                        {
                            try
                            {
                                SPField fieldToAdd = SPList.GetFields().GetFieldByInternalName(fieldName);
                                // The ppField is built from both the list and the field. On the
                                // destination, SetContext re-binds it before its InternalName is
                                // read.
                                Lorvevex.Replicator.SharePointEntities.ppField tempField = new Lorvevex.Replicator.SharePointEntities.ppField(SPList, fieldToAdd);
                                PropertiesGalleryCol.Add(tempField);
                            }
                            catch
                            {
                            }
                        }
                    }
                    // Same handling as the gallery names, applied to the presentation names.
                    foreach (String fieldName in IGWebPart.IMProperties.PropertiesPresentation)
                    {
                        if (fieldName != null && fieldName.Length > 0)
                        {
                            try
                            {
                                SPField fieldToAdd = SPList.GetFields().GetFieldByInternalName(fieldName);
                                Lorvevex.Replicator.SharePointEntities.ppField tempField = new Lorvevex.Replicator.SharePointEntities.ppField(SPList, fieldToAdd);
                                PropertiesPresentationCol.Add(tempField);
                            }
                            catch
                            {
                            }
                        }
                    }
                    // Same handling again, applied to the tooltip names.
                    foreach (String fieldName in IGWebPart.IMProperties.PropertiesTooltip)
                    {
                        if (fieldName != null && fieldName.Length > 0)
                        {
                            try
                            {
                                SPField fieldToAdd = SPList.GetFields().GetFieldByInternalName(fieldName);
                                Lorvevex.Replicator.SharePointEntities.ppField tempField = new Lorvevex.Replicator.SharePointEntities.ppField(SPList, fieldToAdd);
                                PropertiesTooltipCol.Add(tempField);
                            }
                            catch
                            {
                            }
                        }
                    }
                }
                catch
                {
                }




                // Hashtable.Add throws ArgumentException for a key already present, so the bag
                // must arrive without these keys. WebUrl is stored as read, even when ppUrlField
                // also holds it.
                CustomWebPartPropertyBag.Add("WebUrl", WebUrl);
                if (ppUrlField != null)
                    CustomWebPartPropertyBag.Add("ppUrlField", ppUrlField);
                // The resolved list's title is preferred. When resolving failed, the part's raw
                // ListName is stored instead.
                if (SPList != null && SPList.GetSPList() != null)
                {
                    CustomWebPartPropertyBag.Add("ListName", SPList.Title);
                }
                else
                {
                    CustomWebPartPropertyBag.Add("ListName", ListName);
                }
                CustomWebPartPropertyBag.Add("ViewName", ViewName);
                CustomWebPartPropertyBag.Add("FolderPath", FolderPath);

                // The lists are stored even when empty.
                CustomWebPartPropertyBag.Add("PropertiesGalleryCol", PropertiesGalleryCol);
                CustomWebPartPropertyBag.Add("PropertiesPresentationCol", PropertiesPresentationCol);
                CustomWebPartPropertyBag.Add("PropertiesTooltipCol", PropertiesTooltipCol);

            }
            catch
            {
                throw;
            }

        }

        /// <summary>
        /// "WebUrl", "ListName", "ViewName" and "FolderPath" are read from the bag. For a missing
        /// key or a stored null the Hashtable indexer returns null, which is carried across as null.
        /// </summary>
        public void ApplyWebPartProperties(Lorvevex.Replicator.EventHandlers.ReplicationPackageEvent RepEvent, ReplicatorWebEntity Web,
                IEntityOperationHost OperationHost, SPFile spContainerFile, System.Collections.Hashtable WebPartPropertyBag, System.Collections.Hashtable CustomWebPartPropertyBag, ref System.Web.UI.WebControls.WebParts.WebPart WebPart)
        {
            try
            {
                //cast the sharepoint webpart as a ImageGallery webpart
                KWizCom.SharePoint.WebParts.ImageGallery.ImageGallery IGWebPart = (KWizCom.SharePoint.WebParts.ImageGallery.ImageGallery)WebPart;

                //read the properties from the property bag
                string WebUrl = string.Empty;
                string ListName = string.Empty;
                string ViewName = string.Empty;
                string FolderPath = string.Empty;

                ReplicatorWebEntity rep = Web;

                System.Collections.ArrayList PropertiesGalleryCol = null;
                System.Collections.ArrayList PropertiesPresentationCol = null;
                System.Collections.ArrayList PropertiesTooltipCol = null;

                WebUrl = CustomWebPartPropertyBag["WebUrl"] as string;
                ListName = CustomWebPartPropertyBag["ListName"] as string;
                ViewName = CustomWebPartPropertyBag["ViewName"] as string;
                FolderPath = CustomWebPartPropertyBag["FolderPath"] as string;

                // A stored URL entity overrides the plain WebUrl string. SetContext re-binds it to
                // the destination web, so Url gives the address there.
                if (CustomWebPartPropertyBag.Contains("ppUrlField"))
                {
                    SPUrlEntity IGUrlField = (SPUrlEntity)CustomWebPartPropertyBag["ppUrlField"];
                    IGUrlField.SetContext(Web);
                    WebUrl = IGUrlField.Url;
                }
                // A missing collection stays null, and the matching part property then receives an
                // empty array.
                if (CustomWebPartPropertyBag.Contains("PropertiesGalleryCol"))
                {
                    PropertiesGalleryCol = (System.Collections.ArrayList)CustomWebPartPropertyBag["PropertiesGalleryCol"];
                }
                if (CustomWebPartPropertyBag.Contains("PropertiesPresentationCol"))
                {
                    PropertiesPresentationCol = (System.Collections.ArrayList)CustomWebPartPropertyBag["PropertiesPresentationCol"];
                }
                if (CustomWebPartPropertyBag.Contains("PropertiesTooltipCol"))
                {
                    PropertiesTooltipCol = (System.Collections.ArrayList)CustomWebPartPropertyBag["PropertiesTooltipCol"];
                }
                //default to the webfromurl value
                rep = KwizComHelper.GetWebFromUrl(Web, WebUrl);


                // rep is the web resolved from WebUrl, or Web itself for a null, empty or
                // unmatched value. The list is looked up there by its stored title.
                ReplicatorListEntity SPList = null;
                try
                {
                    SPList = new Brabefen.Replicator.Entities.ReplicatorListEntity();
                    SPList.SetSPList(rep, rep.GetSPWeb().Lists[ListName]);
                    if (SPList == null || SPList.GetSPList() == null)
                    {
                        throw new Brabefen.Replicator.ReplicatorException(ResourceText.GetString("ERR_UNABLE_TO_LOCATE_LIST", new String[] { ListName, rep.Url }));
                    }
                }
                catch
                {
                    // Any failure of the lookup surfaces as a ReplicatorException carrying the
                    // name and the web's URL. It is raised before any property of the part has
                    // been changed.
                    throw new Brabefen.Replicator.ReplicatorException(ResourceText.GetString("ERR_UNABLE_TO_LOCATE_LIST", new String[] { ListName, rep.Url }));

                }
                // ListName takes the found list's Title rather than the stored string.
                IGWebPart.IMProperties.WebUrl = WebUrl;
                IGWebPart.IMProperties.ListName = SPList.Title;
                IGWebPart.IMProperties.ViewName = ViewName;
                IGWebPart.IMProperties.FolderPath = FolderPath;



                System.Collections.ArrayList PropertiesGalleryNames = new System.Collections.ArrayList();
                if (PropertiesGalleryCol != null)
                {
                    // The cast throws InvalidCastException for an entry that is not a ppField.
                    // SetContext binds each stored field to the destination list before its
                    // InternalName is read, and the order of names is kept.
                    foreach (Lorvevex.Replicator.SharePointEntities.ppField tempField in PropertiesGalleryCol)
                    {
                        tempField.SetContext(SPList);
                        PropertiesGalleryNames.Add(tempField.InternalName);
                    }
                }
                // ToArray(typeof(string)) yields a string[] even for an empty list. The property
                // is therefore always replaced, never left with its previous value.
                IGWebPart.IMProperties.PropertiesGallery = PropertiesGalleryNames.ToArray(typeof(string)) as string[];


                System.Collections.ArrayList PropertiesPresentationNames = new System.Collections.ArrayList();
                if (PropertiesPresentationCol != null)
                {
                    foreach (Lorvevex.Replicator.SharePointEntities.ppField tempField in PropertiesPresentationCol)
                    {
                        tempField.SetContext(SPList);
                        PropertiesPresentationNames.Add(tempField.InternalName);
                    }
                }
                // Same rebuilding for the presentation names.
                IGWebPart.IMProperties.PropertiesPresentation = PropertiesPresentationNames.ToArray(typeof(string)) as string[];


                System.Collections.ArrayList PropertiesTooltipNames = new System.Collections.ArrayList();
                if (PropertiesTooltipCol != null)
                {
                    foreach (Lorvevex.Replicator.SharePointEntities.ppField tempField in PropertiesTooltipCol)
                    {
                        tempField.SetContext(SPList);
                        PropertiesTooltipNames.Add(tempField.InternalName);
                    }
                }
                // Same rebuilding for the tooltip names.
                IGWebPart.IMProperties.PropertiesTooltip = PropertiesTooltipNames.ToArray(typeof(string)) as string[];
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// Returns false; no post-save step exists for this part type.
        /// </summary>
        public bool PostSaveWebPart(Lorvevex.Replicator.EventHandlers.ReplicationPackageEvent RepEvent, ReplicatorWebEntity Web, IEntityOperationHost OperationHost, Microsoft.SharePoint.SPFile spContainerFile, System.Collections.Hashtable WebPartPropertyBag, System.Collections.Hashtable CustomWebPartPropertyBag, ref System.Web.UI.WebControls.WebParts.WebPart WebPart)
        {
            return false;
        }

    }
}
