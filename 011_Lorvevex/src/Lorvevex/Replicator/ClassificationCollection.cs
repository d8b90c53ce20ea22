/*
 * Keeps the classifications of one publish server in memory, keyed by their integer Id, and ties
 * them to a typed dataset read and written through ClassificationsDAL. retrieveRowsFromDB fetches
 * the rows, loadArray turns them into Classification objects, and saveState writes them back; the
 * public lookups call Refresh first. Add builds new classifications from fresh dataset rows and
 * registers them through addObject, which rejects a repeated Id. A cached default classification
 * is set while loading, adding and importing, and DefaultClassification falls back to creating an
 * Id 0 placeholder that ExportSettings leaves out of exported XML. ImportSettings matches imported
 * entries by InternalId and then by Id, adds the unmatched ones, and creates three defaults when
 * no XML node is given.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Xml;
using Brabefen.Replicator;
using Brabefen.Replicator.Interfaces;
using Lorvevex.Replicator.BusinessEntities;
using Lorvevex.Replicator.Data;
using Lorvevex.Replicator.Utilities;
using Lorvevex.Replicator.Utilities.Databases;
namespace Lorvevex.Replicator
{
    [ExportSettings(XMLFriendlyName = "Classifications")]
    public class ClassificationCollection : DatabaseCollection
    {
        /// <summary>
        /// Cached default, set by loadArray, Add and ImportSettings, and filled lazily by
        /// DefaultClassification.
        /// </summary>
        private Classification _defaultClassification;
        private PublishServer _publishServer;
        /// <summary>
        /// Starts as an empty dataset so createNewRow and Table have a table before any database
        /// read; retrieveRowsFromDB and saveState replace it with the dataset the DAL returns.
        /// </summary>
        private ClassificationsDS _dsClassifications = new ClassificationsDS();

        internal ClassificationCollection(Replicator Replicator, PublishServer PublishServer, ReplicatorDatabase Database, BaseObject ParentObject)
            : base(Replicator, Database, ParentObject)
        {
            _publishServer = PublishServer;
        }

        /// <summary>
        /// The cast holds because createCollectionContainer supplies a Dictionary keyed by
        /// classification Id.
        /// </summary>
        protected Dictionary<int, Classification> collection
        {
            get
            {
                return (Dictionary<int, Classification>)collectionContainer;
            }
        }

        public Classification DefaultClassification
        {
            get
            {
                Refresh();
                if (_defaultClassification == null)
                {
                    IEnumerable<Classification> defaults = collection.Values.Where(cls => cls.Default);
                    _defaultClassification = (defaults.Count() > 0) ? defaults.First() : null;
                    if (_defaultClassification == null)
                    {
                        // No entry is flagged default, so a default placeholder with Id 0 and
                        // queue 0 is added; passing false means an existing entry with the same
                        // name is returned instead, and that entry is cached even if it is not
                        // flagged default.
                        _defaultClassification = Add(0, ResourceText.GetString("MISSING_CLASSIFICATION"), 0, false, true, false);
                    }
                }
                return _defaultClassification;
            }
        }

        public Classification GetClassificationById(int ClassificationId)
        {
            Refresh();
            Classification classification = null;
            // Linear scan on Id; when nothing matches it throws KeyNotFoundException rather than
            // returning null.
            foreach (Classification current in collection.Values)
            {
                if (current.Id == ClassificationId)
                {
                    classification = current;
                    break;
                }
            }
            if (classification == null)
            {
                throw new KeyNotFoundException();
            }
            return classification;
        }

        public Classification this[int index]
        {
            get
            {
                Refresh();
                // The index is a dictionary key, that is, a classification Id and not a position;
                // a missing Id throws KeyNotFoundException from the dictionary.
                return collection[index];
            }
        }

        public Classification this[Guid ClassificationId]
        {
            get
            {
                Refresh();
                Classification classification = null;
                foreach (Classification current in collection.Values)
                {
                    // The first entry whose InternalId matches is returned.
                    if (current.InternalId == ClassificationId)
                    {
                        classification = current;
                        break;
                    }
                }
                if (classification == null)
                {
                    throw new KeyNotFoundException();
                }
                return classification;
            }
        }

        public Classification this[string ClassificationName]
        {
            get
            {
                Refresh();
                Classification classification = null;
                // There is no break here, so when names repeat, the last match in dictionary
                // enumeration order wins.
                foreach (Classification current in collection.Values)
                {
                    if (current.Name == ClassificationName)
                    {
                        classification = current;
                    }
                }
                if (classification == null)
                {
                    throw new KeyNotFoundException();
                }
                return classification;
            }
        }

        public PublishServer PublishServer
        {
            get
            {
                return _publishServer;
            }
        }

        protected override void retrieveRowsFromDB()
        {
            ClassificationsDAL classificationsDAL = new ClassificationsDAL(Replicator, base.ReplicatorDatabase);
            using (classificationsDAL)
            {
                // Only the rows for this publish server's ID are loaded.
                _dsClassifications = classificationsDAL.GetAllClassifications(PublishServer.ID);
            }
        }

        internal override void loadArray()
        {
            base.loadArray();
            foreach (ClassificationsDS.ClassificationsRow current in _dsClassifications.Classifications)
            {
                Classification classification = new Classification(PublishServer, this, current, false);
                // If several rows are flagged default, the last one enumerated stays cached.
                if (classification.Default)
                {
                    _defaultClassification = classification;
                }
                this.addObject(classification);
            }
        }

        internal override void saveState()
        {
            if (this.IsUpdateOK && _dsClassifications != null)
            {
                ClassificationsDAL classificationsDAL = new ClassificationsDAL(Replicator, base.ReplicatorDatabase);
                using (classificationsDAL)
                {
                    // The dataset the DAL returns replaces the local one, so later createNewRow
                    // and Table calls use it.
                    _dsClassifications = classificationsDAL.UpdateClassifications(_dsClassifications);
                }
            }
            base.saveState();
        }

        public Classification Add(int Id, string Name)
        {
            // The queue number is taken from the Id, so Add(5, name) gets queue 5; throw-if-exists
            // is true, so a new entry is always attempted.
            return Add(Id, Name, Id, false, false);
        }

        public Classification Add(int Id, string Name, int QueueNumber, bool UseSecondaryUrl, bool DefaultClassification)
        {
            return Add(Id, Name, QueueNumber, UseSecondaryUrl, DefaultClassification, true);
        }

        internal Classification Add(int Id, string Name, int QueueNumber, bool UseSecondaryUrl, bool DefaultClassification, bool ThrowExceptionIfExists)
        {
            Classification classification = null;
            try
            {
                classification = this[Name];
            }
            catch (KeyNotFoundException)
            {
            }
            // This is a non-short-circuit OR: a row is built when the name is unknown or when
            // ThrowExceptionIfExists is true. With true, a repeated name is not rejected here, and
            // only a repeated Id fails, inside addObject. With false, an existing entry with the
            // same name is returned unchanged.
            if (classification == null | ThrowExceptionIfExists)
            {
                ClassificationsDS.ClassificationsRow classificationsRow = (ClassificationsDS.ClassificationsRow)this.createNewRow();
                // Each new row gets a fresh InternalId and is tied to this publish server's ID.
                classificationsRow.InternalId = Guid.NewGuid();
                classificationsRow.WebApplicationId = PublishServer.ID;
                classificationsRow.Id = Id;
                classificationsRow.Name = Name;
                classificationsRow.QueueNumber = QueueNumber;
                classificationsRow.UseSecondaryUrl = UseSecondaryUrl;
                classificationsRow.DefaultClassification = DefaultClassification;
                classification = new Classification(PublishServer, this, classificationsRow, true);
                classification.loadDBState();
                this.addObject(classification);
                // A new entry flagged default replaces the cached default.
                if (classification.Default)
                {
                    _defaultClassification = classification;
                }
            }
            return classification;
        }

        internal override DataRow createNewRow()
        {
            // The row comes from whichever dataset is current, and Add fills its columns before
            // wrapping it.
            return _dsClassifications.Classifications.NewClassificationsRow();
        }

        internal override DataTable Table
        {
            get
            {
                return _dsClassifications.Classifications;
            }
        }

        protected override ICollection createCollectionContainer()
        {
            return new Dictionary<int, Classification>();
        }

        internal override void addObject(BaseObject Object)
        {
            Classification classification = (Classification)Object;
            // A second object with the same Id is rejected with a ReplicatorException naming the
            // Id, and the dictionary is left unchanged.
            if (this.collection.ContainsKey(classification.Id))
            {
                throw new ReplicatorException(ResourceText.GetString("CLASSIFICATION_ID_EXISTS", new object[]
                {
                    classification.Id
                }));
            }
            this.collection[classification.Id] = classification;
        }

        internal override void deleteObject(object Obj)
        {
            Classification classification = (Classification)Obj;
            // Removal is by Id; Dictionary.Remove ignores an absent key.
            this.collection.Remove(classification.Id);
        }

        internal void createDefaultClassifications()
        {
            if (GeneralSettings.TraceInfo)
            {
                GeneralSettings.TraceExecution("ClassificationCollection::CreateDefaultClassifications", "Start");
            }
            // Creates three entries whose Ids and queue numbers run from 1 to 3, and only the
            // second is flagged default. Passing false reuses an existing entry with the same name
            // instead of duplicating it.
            this.Add(1, ResourceText.GetString("DEFAULT_HIGH_CLASSIFICATION"), 1, false, false, false);
            this.Add(2, ResourceText.GetString("DEFAULT_NORMAL_CLASSIFICATION"), 2, false, true, false);
            this.Add(3, ResourceText.GetString("DEFAULT_LOW_CLASSIFICATION"), 3, false, false, false);
            // Sets the base class's refreshed flag directly before saving through update.
            this._refreshed = true;
            this.update(true, false, false);
            if (GeneralSettings.TraceInfo)
            {
                GeneralSettings.TraceExecution("ClassificationCollection::CreateDefaultClassifications", "End");
            }
        }

        public void SetDefault(Classification DefaultClassification)
        {
            Refresh();
            foreach (Classification current in collection.Values)
            {
                // A null argument matches nothing, so every classification ends up non-default;
                // each entry is updated on its own before the collection update.
                if (DefaultClassification != null && current.InternalId == DefaultClassification.InternalId)
                {
                    current.Default = true;
                    current.Update();
                }
                else
                {
                    current.Default = false;
                    current.Update();
                }
            }
            this.update(false, false, false);
        }

        public override XmlElement ExportSettings(XmlDocument XmlDocument, Hashtable ExportSettings)
        {
            XmlElement xmlElement = base.ExportSettings(XmlDocument, ExportSettings);
            XmlNamespaceManager xmlNamespaceManager = new XmlNamespaceManager(XmlDocument.NameTable);
            xmlNamespaceManager.AddNamespace("Rep", VERSIONNAMESPACE);
            // Drops the first Classification element with Id 0, the placeholder
            // DefaultClassification can create, so it is not exported; the Rep prefix maps to
            // VERSIONNAMESPACE for this XPath.
            XmlNode xmlNode = xmlElement.SelectSingleNode("Rep:Classification[@Id='0']", xmlNamespaceManager);
            if (xmlNode != null)
            {
                xmlElement.RemoveChild(xmlNode);
            }
            return xmlElement;
        }

        public override void ImportSettings(XmlNamespaceManager xmlNS, XmlNode Node, Hashtable ImportSettings)
        {
            base.ImportSettings(xmlNS, Node, ImportSettings);
            if (Node != null)
            {
                ReplicatorWriteVerbose.WriteVerbose("Begin applying classification settings.....");
                foreach (XmlNode xmlNode in Node.ChildNodes)
                {
                    // These starting values are overwritten by the retrieveSetting calls below.
                    Guid internalId = Guid.Empty;
                    int id = int.MinValue;
                    string name = string.Empty;
                    internalId = this.retrieveSetting<Guid>("InternalId", xmlNode, false);
                    id = this.retrieveSetting<int>("Id", xmlNode, false);
                    name = this.retrieveSetting("Name", xmlNode, false);
                    Classification classification = null;
                    // A match on InternalId takes priority; a failed lookup is swallowed so the Id
                    // lookup can follow.
                    if (internalId != Guid.Empty)
                    {
                        try
                        {
                            classification = this[internalId];
                        }
                        catch (KeyNotFoundException)
                        {
                        }
                    }
                    // Lookup by Id is a dictionary key lookup, so this[id] throws
                    // KeyNotFoundException when the Id is absent rather than returning null.
                    if (classification == null && id > 0)
                    {
                        try
                        {
                            classification = this[id];
                        }
                        catch (KeyNotFoundException)
                        {
                        }
                    }
                    if (classification == null)
                    {
                        // With no match, an entry needs both an Id and a name to be added. For
                        // example, Id 0 with a name skips the Id lookup above, so Add(0, name)
                        // throws in addObject if the Id 0 placeholder already exists.
                        if (id == int.MinValue || string.IsNullOrEmpty(name))
                        {
                            throw new ReplicatorException(ResourceText.GetString("MISSING_CLASSIFICATION_NAME_OR_ID"));
                        }
                        classification = this.Add(id, name);
                    }
                    classification.ImportSettings(xmlNS, xmlNode, ImportSettings);
                    // Applying the node's settings may change Default, so the cache is checked
                    // only after they are applied.
                    if (classification.Default)
                    {
                        this._defaultClassification = classification;
                    }
                    ReplicatorWriteVerbose.WriteVerbose(string.Format("Classification, {0}, updated successfully", classification.Name));
                }
                // All imported changes are saved in one update after the loop.
                this.update(true, false, false);
                ReplicatorWriteVerbose.WriteVerbose("Complete.");
                return;
            }
            // With no node, no classification settings are given, so the three defaults are
            // created instead.
            this.createDefaultClassifications();
            ReplicatorWriteVerbose.WriteVerbose("Creating default Classifications.");
        }

        public static implicit operator List<IClassification>(ClassificationCollection ClassificationCollection)
        {
            List<IClassification> result = null;
            // A null collection converts to null, and a non-null empty collection gives an empty
            // list.
            if (ClassificationCollection != null)
            {
                result = new List<IClassification>();
                // The items come from the base collection's enumerator, and each is cast to
                // IClassification.
                foreach (IClassification current in ClassificationCollection)
                {
                    result.Add(current);
                }
            }
            return result;
        }
    }
}
