using System;
using System.Collections.Generic;
using System.Text;
using System.ComponentModel;
using Microsoft.SharePoint;
using Lorvevex.Replicator.BusinessEntities;
using System.Collections;
using Lorvevex.Replicator.Data;
using Lorvevex.Replicator.Utilities;
using System.Xml.Schema;
using System.Data;
using Lorvevex.Replicator.Utilities.Databases;
using System.Web.Mail;
using Brabefen.Replicator;
using Brabefen.Replicator.Entities;
using Brabefen.EntityOperations.SOM;
using Brabefen.Connections;
using Brabefen.Entities;

namespace Lorvevex.Replicator
{
    /// <summary>
    /// Collection of lists for one web, keyed by list ID. Indexers read straight from SharePoint on
    /// every call; the dictionary is filled only by loadArray and Add.
    /// </summary>
    public class Lists : BaseCollection
    {
        #region Constructors
        private bool _stateLoaded = false;

        private Site _site = null;
        private Web _web = null;

        /// <summary>
        /// Used for recursive purposes
        /// If it's web based(versus site Collection based) you'll want to have the same copy on both.
        /// </summary>
        private Web _parentWeb = null;

        /// <summary>
        /// Web and parent web start as the same object; loadArray later replaces the web with the
        /// parent object.
        /// </summary>
        internal Lists(Replicator Replicator, Site Site, Web ParentWeb, BaseObject ParentObject)
            : base(Replicator, ParentObject)
        {
            this._web = ParentWeb;
            this._site = Site;
            this._parentWeb = ParentWeb;
        }

        #endregion

        #region Container Implementation

        protected override ICollection createCollectionContainer()
        {
            return new Dictionary<Guid, ReplicatorListEntity>();
        }

        protected Dictionary<Guid, ReplicatorListEntity> collection
        {
            get { return (Dictionary<Guid, ReplicatorListEntity>)this.collectionContainer; }
        }
        #endregion

        #region Properties

        /// <summary>
        /// Parent Site
        /// </summary>
        public Site Site
        {
            get { return _site; }
        }

        /// <summary>
        /// SPWeb that's currently loaded.
        /// </summary>
        public Web Web
        {
            get { return this._web; }
        }

        /// <summary>
        /// Same as Web, here for recursion
        /// </summary>
        public Web ParentWeb
        {
            // Returns the current web, not the separately stored parent web field.
            get { return this._web; }
        }
        /// <summary>
        /// PublishServer object
        /// </summary>
        public PublishServer PublishServer
        {
            get { return this.Site.Sites.PublishServer; }
        }

        /// <summary>
        /// Returns a ReplicatorListEntity
        /// </summary>
        /// <param name="ListID"></param>
        /// <returns></returns>
        public ReplicatorListEntity this[Guid ListID]
        {
            get
            {
                SPList s = null;

                try
                {
                    s = this._web.SPWeb.Lists[ListID];
                }
                catch (Exception e)
                {
                    // Only a missing-key failure is turned into KeyNotFoundException; any other
                    // exception propagates to the caller.
                    if (e is ArgumentException || (e is SPException && ((SPException)e).ErrorCode == -2130575322))
                    {
                        // The given key was not present in the dictionary
                        throw new KeyNotFoundException(ResourceText.GetString("LIST_DNE"));
                    }
                    throw;
                }

                var entity = new ReplicatorListEntity();
                entity.SetSPList(this._web, s);

                return entity;
            }
        }

        public ReplicatorListEntity this[string ListTitle]
        {
            get
            {
                SPList s = null;

                try
                {
                    // Only ArgumentException is converted; other exceptions propagate to the
                    // caller.
                    s = this._web.SPWeb.Lists[ListTitle];
                }
                catch (ArgumentException)
                {
                    // The given key was not present in the dictionary
                    throw new KeyNotFoundException(ResourceText.GetString("LIST_DNE"));
                }

                var entity = new ReplicatorListEntity();
                entity.SetSPList(this._web, s);

                return entity;
            }
        }

        public ReplicatorListEntity this[int index]
        {
            get
            {
                // Index range checking is left to the SharePoint collection.
                SPList s = this._web.SPWeb.Lists[index];

                var entity = new ReplicatorListEntity();
                entity.SetSPList(this._web, s);

                return entity;
            }
        }

        #endregion

        #region Sp Object Methods

        internal override void saveState()
        {
            base.saveState();
        }

        internal override void loadArray()
        {
            // The web is rebound to the parent object each time the collection reloads, so the
            // parent object must be a Web.
            this._web = (Web)this._ParentObject;
            SPListCollection l = this._web.SPWeb.Lists;

            // iterate through the list collection
            // need to do because of a bug in rObjects SPList.Count property, it doesn't return the proper collection size
            bool bItemsMissing = false;

            // Count is read once inside a try, so that a failing Count leaves the collection empty
            // instead of throwing. The loop then reads Count again for each pass.
            try
            {
                if (l.Count > 0)
                    bItemsMissing = true;
            }
            catch { }

            if (bItemsMissing)
            {
                for (int iIndex = 0; iIndex < l.Count; iIndex++)
                {
                    SPList list = l[iIndex];

                    // Skips lists that are already present, so a reload without a clear does not
                    // duplicate entries.
                    if (!this.collection.ContainsKey(list.ID))
                        this.Add(list);
                }
            }
            // Set even when nothing was loaded, so the enumerator does not refresh again until
            // clearChildSharePointEntities resets the flag.
            this._stateLoaded = true;

        }

        /// <summary>
        /// Adds a single object to the collection, returns the object
        /// </summary>
        /// <param name="ListId"></param>
        /// <returns></returns>
        public ReplicatorListEntity Add(Guid ListId)
        {
            SPList spList = null;

            try
            {
                spList = this.Web.SPWeb.Lists[ListId];
            }
            catch (Exception ex)
            {
                // Wraps any lookup failure, including a missing list, in a ReplicatorException
                // that carries the ID and the original message.
                ReplicatorException repex = new ReplicatorException(ResourceText.GetString("UNABLE_TO_LOAD_DATA_FOR_LIST_APPEARS_MISSING", ListId, ex.Message));
                throw repex;
            }

            return Add(spList);
        }

        /// <summary>
        /// Adds an SPList into the collection
        /// </summary>
        /// <param name="spList"></param>
        public ReplicatorListEntity Add(SPList spList)
        {
            // An entity is always built and returned; if the ID is already present, the existing
            // entry is kept and the new instance is not stored.
            ReplicatorListEntity repList = new ReplicatorListEntity();
            repList.SetSPList(this._web, spList);

            var collection = (Dictionary<Guid, ReplicatorListEntity>)this.collectionContainer;
            // add the object
            if (!collection.ContainsKey(repList.EntityId))
            {
                collection.Add(repList.EntityId, repList);
            }

            return repList;
        }

        public override IEnumerator GetEnumerator()
        {
            // Loads lazily on first enumeration.
            if (!_stateLoaded) { this.Refresh(); }

            return collection.Values.GetEnumerator();
        }

        #endregion

        #region clearChildSharePointEntities Methods

        internal void clearChildSharePointEntities()
        {
            // clear the collection
            this.collection.Clear();

            // set loaded to false
            this._stateLoaded = false;
        }


        #endregion

        /// <summary>
        /// Objects can only be added as SharePoint lists, through Add.
        /// </summary>
        internal override void addObject(BaseObject Object)
        {
            throw new NotSupportedException();
        }
    }
}
