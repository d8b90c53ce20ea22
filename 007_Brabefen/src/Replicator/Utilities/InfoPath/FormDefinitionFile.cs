/*
 * Mirrors the entity-side InfoPath form definition with lists of wrapper objects for adapters and
 * URLs, and converts in both directions. The copy constructor creates a new list for each source
 * list that is non-null and wraps every item in its counterpart here; null lists stay null.
 * GetFormDefintitionFileEntity goes the other way. XML file, web service, data and submit adapters
 * and URLs are added as they are, since they must be assignable to the entity list types. Both
 * SharePoint list adapter lists are instead rebuilt property by property into new entity objects.
 */
using System;
using System.Xml.Serialization;
using System.Collections.Generic;
using Brabefen;
using Brabefen.Replicator;
using Microsoft.SharePoint;
using Brabefen.Replicator.Entities;
using System.IO.Compression;

namespace Brabefen.Replicator.Utilities.InfoPath
{
    /// <summary>
    /// Every list property may be null, which means the source had no such list; an empty list
    /// means it had one with no entries.
    /// </summary>
    [Serializable()]
    public class FormDefinitionFile
    {
        List<XmlFileAdapter> _xmlFileAdapters;

        public List<XmlFileAdapter> XmlFileAdapters
        {
            get { return _xmlFileAdapters; }
            set { _xmlFileAdapters = value; }
        }

        List<WebServiceAdapter> _webServiceAdapters;

        public List<WebServiceAdapter> WebServiceAdapters
        {
            get { return _webServiceAdapters; }
            set { _webServiceAdapters = value; }
        }


        List<SharePointListAdapter> _dataObjectsSharePointListAdapters;

        public List<SharePointListAdapter> DataObjectsSharePointListAdapters
        {
            get { return _dataObjectsSharePointListAdapters; }
            set { _dataObjectsSharePointListAdapters = value; }
        }

        List<DataAdapter> _dataAdapters;

        public List<DataAdapter> DataAdapters
        {
            get { return _dataAdapters; }
            set { _dataAdapters = value; }
        }

        List<DataAdapter> _submitDataAdapters;

        public List<DataAdapter> SubmitDataAdapters
        {
            get { return _submitDataAdapters; }
            set { _submitDataAdapters = value; }
        }

        List<SharePointListAdapter> _sharePointListAdapters;

        public List<SharePointListAdapter> SharePointListAdapters
        {
            get { return _sharePointListAdapters; }
            set { _sharePointListAdapters = value; }
        }

        List<InfoPathUrl> _Urls;

        public List<InfoPathUrl> Urls
        {
            get { return _Urls; }
            set { _Urls = value; }
        }

        public FormDefinitionFile()
        {
        }

        public FormDefinitionFile(Brabefen.Replicator.Entities.InfoPath.FormDefinitionFile FormDefinitionFile)
        {
            // Each block below follows the same rule: a null source list leaves the matching list
            // null, and an empty one gives an empty list, so null and empty stay distinct after
            // the copy.
            if (FormDefinitionFile.XmlFileAdapters != null)
            {
                this.XmlFileAdapters = new List<XmlFileAdapter>();
                foreach (Brabefen.Replicator.Entities.InfoPath.XmlFileAdapter RXFA in FormDefinitionFile.XmlFileAdapters)
                {
                    // Each entry is wrapped by a new XmlFileAdapter built from it, so the list
                    // here is a new list, not the source's.
                    XmlFileAdapter XFA = new XmlFileAdapter(RXFA);
                    this.XmlFileAdapters.Add(XFA);
                }
            }

            if (FormDefinitionFile.WebServiceAdapters != null)
            {
                this.WebServiceAdapters = new List<WebServiceAdapter>();
                foreach (Brabefen.Replicator.Entities.InfoPath.WebServiceAdapter RWSA in FormDefinitionFile.WebServiceAdapters)
                {
                    WebServiceAdapter WSA = new WebServiceAdapter(RWSA);
                    this.WebServiceAdapters.Add(WSA);
                }
            }

            // DataObjectsSharePointListAdapters and SharePointListAdapters hold the same type but
            // are separate lists, copied independently.
            if (FormDefinitionFile.DataObjectsSharePointListAdapters != null)
            {
                this.DataObjectsSharePointListAdapters = new List<SharePointListAdapter>();
                foreach (Brabefen.Replicator.Entities.InfoPath.SharePointListAdapter RSLA in FormDefinitionFile.DataObjectsSharePointListAdapters)
                {
                    SharePointListAdapter SLA = new SharePointListAdapter(RSLA);
                    this.DataObjectsSharePointListAdapters.Add(SLA);
                }
            }

            if (FormDefinitionFile.DataAdapters != null)
            {
                this.DataAdapters = new List<DataAdapter>();
                foreach (Brabefen.Replicator.Entities.InfoPath.DataAdapter RDA in FormDefinitionFile.DataAdapters)
                {
                    // DataAdapters and SubmitDataAdapters both go through the DataAdapter copy
                    // constructor, which copies only Name and FolderURL.
                    DataAdapter DA = new DataAdapter(RDA);
                    this.DataAdapters.Add(DA);
                }
            }

            if (FormDefinitionFile.SubmitDataAdapters != null)
            {
                this.SubmitDataAdapters = new List<DataAdapter>();
                foreach (Brabefen.Replicator.Entities.InfoPath.DataAdapter RDA in FormDefinitionFile.SubmitDataAdapters)
                {
                    DataAdapter DA = new DataAdapter(RDA);
                    this.SubmitDataAdapters.Add(DA);
                }
            }

            if (FormDefinitionFile.SharePointListAdapters != null)
            {
                this.SharePointListAdapters = new List<SharePointListAdapter>();
                foreach (Brabefen.Replicator.Entities.InfoPath.SharePointListAdapter RSLA in FormDefinitionFile.SharePointListAdapters)
                {
                    SharePointListAdapter SLA = new SharePointListAdapter(RSLA);
                    this.SharePointListAdapters.Add(SLA);
                }
            }

            if (FormDefinitionFile.Urls != null)
            {
                this.Urls = new List<InfoPathUrl>();
                foreach (Brabefen.Replicator.Entities.InfoPath.InfoPathUrl RIPU in FormDefinitionFile.Urls)
                {
                    // URLs are wrapped one by one the same way as the adapters.
                    InfoPathUrl IPU = new InfoPathUrl(RIPU);
                    this.Urls.Add(IPU);
                }
            }
        }

        /// <summary>
        /// Builds a new entity-side form definition, the reverse of the copy constructor, and keeps
        /// the same null-versus-empty rule for each list.
        /// </summary>
        public Brabefen.Replicator.Entities.InfoPath.FormDefinitionFile GetFormDefintitionFileEntity()
        {
            Brabefen.Replicator.Entities.InfoPath.FormDefinitionFile FormDefinitionFile = new Brabefen.Replicator.Entities.InfoPath.FormDefinitionFile();

            if (this.XmlFileAdapters != null)
            {
                FormDefinitionFile.XmlFileAdapters = new List<Brabefen.Replicator.Entities.InfoPath.XmlFileAdapter>();
                foreach (Brabefen.Replicator.Utilities.InfoPath.XmlFileAdapter RUXFA in this.XmlFileAdapters)
                {
                    // Each adapter here is added to the entity-typed list as is, with no
                    // conversion step.
                    FormDefinitionFile.XmlFileAdapters.Add(RUXFA);
                }
            }

            if (this.WebServiceAdapters != null)
            {
                FormDefinitionFile.WebServiceAdapters = new List<Brabefen.Replicator.Entities.InfoPath.WebServiceAdapter>();
                foreach (Brabefen.Replicator.Utilities.InfoPath.WebServiceAdapter RUWSA in this.WebServiceAdapters)
                {
                    FormDefinitionFile.WebServiceAdapters.Add(RUWSA);
                }
            }

            if (this.DataObjectsSharePointListAdapters != null)
            {
                FormDefinitionFile.DataObjectsSharePointListAdapters = new List<Brabefen.Replicator.Entities.InfoPath.SharePointListAdapter>();
                // SharePoint list adapters are not added as they are. The seven scalar properties
                // are copied into a new entity object, and each field entry is rebuilt carrying
                // only its Field value.
                foreach (Brabefen.Replicator.Utilities.InfoPath.SharePointListAdapter SLA in this.DataObjectsSharePointListAdapters)
                {
                    Brabefen.Replicator.Entities.InfoPath.SharePointListAdapter RSLA = new Brabefen.Replicator.Entities.InfoPath.SharePointListAdapter();
                    RSLA.SiteURL = SLA.SiteURL;
                    RSLA.RelativeListUrl = SLA.RelativeListUrl;
                    RSLA.SharePointListID = SLA.SharePointListID;
                    RSLA.SharePointList = SLA.SharePointList;
                    RSLA.SharePointListTitle = SLA.SharePointListTitle;
                    RSLA.ContentTypeName = SLA.ContentTypeName;
                    RSLA.ContentTypeID = SLA.ContentTypeID;
                    // A null Fields list stays null on the copy.
                    if (SLA.Fields != null)
                    {
                        RSLA.Fields = new List<Brabefen.Replicator.Entities.InfoPath.SharePointListAdapterField>();
                        foreach (Brabefen.Replicator.Utilities.InfoPath.SharePointListAdapterField SLAF in SLA.Fields)
                        {
                            Brabefen.Replicator.Entities.InfoPath.SharePointListAdapterField RSLAF = new Brabefen.Replicator.Entities.InfoPath.SharePointListAdapterField();
                            RSLAF.Field = SLAF.Field;
                            RSLA.Fields.Add(RSLAF);
                        }
                    }

                    FormDefinitionFile.DataObjectsSharePointListAdapters.Add(RSLA);
                }
            }

            if (this.DataAdapters != null)
            {
                FormDefinitionFile.DataAdapters = new List<Brabefen.Replicator.Entities.InfoPath.DataAdapter>();
                foreach (Brabefen.Replicator.Utilities.InfoPath.DataAdapter DA in this.DataAdapters)
                {
                    // DataAdapter is a class, so the returned entity's list holds the same objects
                    // as this instance, and a change to one is seen through the other.
                    FormDefinitionFile.DataAdapters.Add(DA);
                }
            }

            if (this.SubmitDataAdapters != null)
            {
                FormDefinitionFile.SubmitDataAdapters = new List<Brabefen.Replicator.Entities.InfoPath.DataAdapter>();
                foreach (Brabefen.Replicator.Utilities.InfoPath.DataAdapter DA in this.SubmitDataAdapters)
                {
                    FormDefinitionFile.SubmitDataAdapters.Add(DA);
                }
            }

            // Uses the same property-by-property copy as the data-objects block above.
            if (this.SharePointListAdapters != null)
            {
                FormDefinitionFile.SharePointListAdapters = new List<Brabefen.Replicator.Entities.InfoPath.SharePointListAdapter>();

                foreach (Brabefen.Replicator.Utilities.InfoPath.SharePointListAdapter SLA in this.SharePointListAdapters)
                {
                    Brabefen.Replicator.Entities.InfoPath.SharePointListAdapter RSLA = new Brabefen.Replicator.Entities.InfoPath.SharePointListAdapter();
                    RSLA.SiteURL = SLA.SiteURL;
                    RSLA.RelativeListUrl = SLA.RelativeListUrl;
                    RSLA.SharePointListID = SLA.SharePointListID;
                    RSLA.SharePointList = SLA.SharePointList;
                    RSLA.SharePointListTitle = SLA.SharePointListTitle;
                    RSLA.ContentTypeName = SLA.ContentTypeName;
                    RSLA.ContentTypeID = SLA.ContentTypeID;
                    if (SLA.Fields != null)
                    {
                        RSLA.Fields = new List<Brabefen.Replicator.Entities.InfoPath.SharePointListAdapterField>();
                        foreach (Brabefen.Replicator.Utilities.InfoPath.SharePointListAdapterField SLAF in SLA.Fields)
                        {
                            Brabefen.Replicator.Entities.InfoPath.SharePointListAdapterField RSLAF = new Brabefen.Replicator.Entities.InfoPath.SharePointListAdapterField();
                            RSLAF.Field = SLAF.Field;
                            RSLA.Fields.Add(RSLAF);
                        }
                    }

                    FormDefinitionFile.SharePointListAdapters.Add(RSLA);
                }
            }

            if (this.Urls != null)
            {
                FormDefinitionFile.Urls = new List<Brabefen.Replicator.Entities.InfoPath.InfoPathUrl>();
                foreach (Brabefen.Replicator.Utilities.InfoPath.InfoPathUrl IPU in this.Urls)
                {
                    // URLs are added as they are, like the plain adapter lists.
                    FormDefinitionFile.Urls.Add(IPU);
                }
            }

            // The result is always a new object whose lists are null wherever this instance's
            // lists are null.
            return FormDefinitionFile;
        }
    }
}
