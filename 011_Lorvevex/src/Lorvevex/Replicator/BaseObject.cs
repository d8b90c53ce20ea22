/*
 * Provides the base for replicated objects that track a pending delete and a dirty flag, find a
 * Replicator, and hang off an optional parent collection. Update runs the saveState hook, then
 * updateDataRepository, which by default asks the parent collection to update, then the postUpdate
 * hook, and finally clears the dirty flag. Delete marks the object, optionally removes it from its
 * collection, runs the deleteInternal hook, triggers a parent update and then postUpdate(false).
 * Subclasses also build XML setting elements that carry name and value attributes.
 */
using System;
using System.Data.SqlClient;
using System.Xml;
using System.Collections;

namespace Lorvevex.Replicator
{
	// ===============================================================
	[Serializable]
	public class BaseObject: ExportableObjectBase, IDisposable
	{


		/// <summary>
		/// Cleared by LoadState and read or set through StateLoaded.
		/// </summary>
		[NonSerialized] private bool m_bStateLoaded;
		/// <summary>
		/// Set by Delete and deleteInternal; nothing in this class clears it, so a deleted object
		/// keeps reporting Deleted and Update skips its hooks from then on.
		/// </summary>
		[NonSerialized] private bool m_bDeletePending;
		[NonSerialized] private BaseCollection _parentCollection;
		[NonSerialized] private Replicator m_pReplicator;
		/// <summary>
		/// Set only by MarkDirty and cleared at the end of every Update.
		/// </summary>
		[NonSerialized] private bool m_bDirty;
		/// <summary>
		/// Stops Dispose(bool) from repeating its cleanup.
		/// </summary>
		[NonSerialized] private bool m_bDisposed = false;

        public enum ObjectState
        {
            New,
            Unmodified,
            Modified,
            Deleted
        }

		// ===============================================================
		public BaseObject() : base()
		{
		}
		// ---------------------------------------------------------------
		public BaseObject(BaseCollection ParentCollection) : base()
		{
			_parentCollection = ParentCollection;
		}
		// ---------------------------------------------------------------
		~BaseObject()
		{
			// The finalizer passes false, so managed references such as the parent collection are
			// not touched during finalization.
			Dispose(false);
		}
		// ---------------------------------------------------------------
		internal bool StateLoaded
		{
			get { return m_bStateLoaded; }
			set { m_bStateLoaded = value; }
		}
		// ---------------------------------------------------------------
		internal BaseCollection parentCollection
		{
			get {  return _parentCollection;}
			set {  _parentCollection = value;}
		}
		// ---------------------------------------------------------------
		public Replicator Replicator
		{
			get 
			{
				// The Replicator is resolved on first read: it is taken from the parent
				// collection, or a standalone one is created when there is no parent. It is then
				// cached, so a parent assigned later has no effect. If the parent yields null, the
				// lookup is repeated on the next read.
				if (m_pReplicator == null)
				{
					if (parentCollection == null)
					{
						m_pReplicator = new Replicator();
					}
					else
					{
						m_pReplicator = parentCollection.Replicator;
					}
				}
				return m_pReplicator; 
			}
			internal set {m_pReplicator = value;}
		}
		// ---------------------------------------------------------------
		internal virtual bool IsDirty { get { return m_bDirty; } }
		internal void MarkDirty()
		{
			m_bDirty = true;
		}

		// ---------------------------------------------------------------
		protected bool IsDeletePending {get {return m_bDeletePending;}}
		// ---------------------------------------------------------------
		/// <summary>
		/// Deleted once a delete is pending, Modified while the object is dirty, else Unmodified.
		/// </summary>
		public ObjectState CurrentObjectState
		{
			get
			{
				if (m_bDeletePending)
					return ObjectState.Deleted;
				return m_bDirty ? ObjectState.Modified : ObjectState.Unmodified;
			}
		}
	
		// ---------------------------------------------------------------
		public virtual void LoadState()
		{
			m_bStateLoaded = false;
		}
		// ---------------------------------------------------------------
		virtual internal void saveState(bool UpdateChildren){}
		// ---------------------------------------------------------------
		virtual internal void postUpdate(bool UpdateChildren){}

		// ---------------------------------------------------------------
		public virtual void Update()
		{
			Update(true);
		}
		// ---------------------------------------------------------------
		public virtual void Update(bool UpdateChildren)
		{
            // A pending delete skips both hooks, but updateDataRepository still runs so the parent
            // can write out the removal.
            if (!m_bDeletePending)
            {
                saveState(UpdateChildren);
            }

			updateDataRepository();

            if (!m_bDeletePending)
            {
				postUpdate(UpdateChildren);
            }

			// Cleared even after a delete, so CurrentObjectState reads Deleted rather than
			// Modified.
			m_bDirty = false;
		}

		protected virtual void updateDataRepository()
		{
			// Without a parent collection nothing is written here, and subclasses must override to
			// persist.
			if (parentCollection != null)
			{
				parentCollection.update(false, false, false);
			}
		}
		
		// ---------------------------------------------------------------
		virtual internal void deleteInternal()
		{
			m_bDeletePending =  true;
		}
		internal void Delete(bool RemoveFromCollection)
		{
			// The flag is set before any collection call so that the collection and the hooks
			// already see the object as deleted.
			m_bDeletePending = true;
			if (RemoveFromCollection)
			{
				if (parentCollection != null)
				{
					parentCollection.deleteObject(this);
				}
			}
			// The base hook only sets the flag again, and overrides add their own delete work
			// here.
			deleteInternal();
			if (parentCollection != null)
			{
				parentCollection.update(false, false, false); // Trigger an update when an item is deleted.
			}
			// Unlike Update, a delete still runs postUpdate, with children excluded.
			postUpdate(false);
		}

		public virtual void Delete()
		{
			Delete(true);
		}

		internal virtual void rebuildParentChain(BaseCollection ParentCollection)
		{
			// Only fills in a missing parent. An existing parent is kept and a null argument is
			// ignored.
			if (parentCollection == null && ParentCollection != null)
			{
				parentCollection = ParentCollection;
			}
		}
		#region IDisposable Members
		public virtual void Dispose()
		{
			Dispose(true);
			// The finalizer is suppressed because Dispose(true) has already done the cleanup.
			System.GC.SuppressFinalize(this);
		}

		protected XmlElement CreateSettingElement(XmlDocument XmlDocument, String name, String value, Hashtable extraAttribs)
		{
			return CreateSettingElement(XmlDocument, "Setting", name, value, extraAttribs, true);
		}

        protected XmlElement CreateSettingElement(XmlDocument XmlDocument, String ElementName, String name, String value, Hashtable extraAttribs, Boolean IncludeNamespace)
        {
            return CreateSettingElement(XmlDocument, ElementName, name, value, extraAttribs, IncludeNamespace, String.Empty);
        }

        protected XmlElement CreateSettingElement(XmlDocument XmlDocument, String ElementName, String name, String value, Hashtable extraAttribs, Boolean IncludeNamespace, String Namespace)
        {
            XmlElement Root = null;
            // The namespace is chosen like this: IncludeNamespace false gives no namespace. True
            // with a null or empty Namespace gives VERSIONNAMESPACE, and a call with "urn:x" uses
            // "urn:x".
            if (IncludeNamespace)
            {
                if (string.IsNullOrEmpty(Namespace))
                {
                    Root = XmlDocument.CreateElement(ElementName, VERSIONNAMESPACE);
                }
                else
                {
                    Root = XmlDocument.CreateElement(ElementName, Namespace);
                }
            }
            else
            {
                Root = XmlDocument.CreateElement(ElementName);
            }

            XmlAttribute attribName = XmlDocument.CreateAttribute("name");
            attribName.Value = name;
            Root.Attributes.Append(attribName);
            XmlAttribute attribValue = XmlDocument.CreateAttribute("value");
            attribValue.Value = value;
            Root.Attributes.Append(attribValue);
            // Each key is cast to String and each value goes through ToString. A key named "name"
            // or "value" replaces the matching attribute set above, since Append drops an existing
            // attribute of the same name.
            if (extraAttribs != null && extraAttribs.Count > 0)
            {
                foreach (String s in extraAttribs.Keys)
                {
                    XmlAttribute key = XmlDocument.CreateAttribute(s);
                    key.Value = extraAttribs[s].ToString();
                    Root.Attributes.Append(key);
                }
            }
            extraAttribs = null;
            return Root;
        }
		protected XmlElement CreateSettingElement(XmlDocument XmlDocument, String name, String value)
		{
			return CreateSettingElement(XmlDocument, "Setting", name, value, null, true);
		}
		#endregion
		protected virtual void Dispose(bool Disposing)
		{
			if (!m_bDisposed)
			{
				// Only an explicit Dispose releases the parent reference, and the flag is set
				// either way.
				if(Disposing)
				{
					_parentCollection = null;
				}
			}
			m_bDisposed = true;			
		}

        }
	// ===============================================================
}
