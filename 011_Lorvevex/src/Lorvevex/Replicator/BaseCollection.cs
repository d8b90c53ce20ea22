using System;
using System.Collections;
using System.Xml;

namespace Lorvevex.Replicator
{
	/// <summary>
	/// Summary description for BaseCollection.
	/// </summary>
	[Serializable]
	public abstract class BaseCollection : ExportableObjectBase, IDisposable, IEnumerable
	{
		/// <summary>
		/// Built lazily by collectionContainer; internalClear sets it to null, so the next read
		/// builds a new container.
		/// </summary>
		private ICollection _collection;
		/// <summary>
		/// Left out of serialization; the Replicator getter falls back to the parent's Replicator
		/// when this is null.
		/// </summary>
		[NonSerializedAttribute]
		private BaseObject _parentObject;
		[NonSerializedAttribute]
		private Replicator _Replicator;
		[NonSerializedAttribute]
		protected bool _bDisableUpdates;

		private bool _isDirty;
		protected bool       _refreshed;

		protected bool _disposed;


		#region Abstract methods

		protected abstract ICollection createCollectionContainer();
		internal abstract void addObject(BaseObject Object);

		#endregion

		#region Constructors

		internal BaseCollection(Replicator Replicator, BaseObject ParentObject)
		{
			_Replicator = Replicator;
			_parentObject = ParentObject;
		}

		internal BaseCollection()
		{

		}
		#endregion

		/// <summary>
		/// Passes false so objects held in the collection are not touched from the finalizer.
		/// </summary>
		~BaseCollection()
		{
			Dispose (false);
		}

		#region Properties

		/// <summary>
		/// A reference to the collection used for the storage of objects within this
		/// collection.  Defaults to an <c>ArrayList</c> type.  To change the collectionContainer, 
		/// override <c>createCollectionContainer()</c> to supply a new container type.
		/// </summary>
		public ICollection collectionContainer
		{
			get
			{
				if (_collection == null)
				{
					_collection = createCollectionContainer();
				}
				return _collection;
			}
			set
			{
				_collection = value;
			}
		}


		/// <summary>
		/// An overloaded version of <c>BaseCollection.ParentObject</c>.  This allows for 
		/// instances when the ParentObject is of type <c>BaseObject</c>, and operations are
		/// to be performed internally that require the ParentObject to be set to it's most
		/// generic object type.
		/// </summary>
		internal BaseObject _ParentObject
		{
			get
			{
				return _parentObject;
			}
			set
			{
				_parentObject = value;
			}
		}


		/// <summary>
		/// Returns a reference to the <c>Replicator</c> object responsible for the
		/// retrieval of this <c>BaseCollection</c>.
		/// </summary>
		public Replicator Replicator
		{
			get
			{
				// Caches the parent's Replicator the first time it is needed.
				if ((_Replicator == null) && (_parentObject != null))
					_Replicator = _parentObject.Replicator;
				return _Replicator;
			}
			internal set
			{
				_Replicator = value;
			}
		}

		/// <summary>
		/// Indicates that updates are allow for this <see cref="BaseCollection"/>.
		/// </summary>
		/// <remarks>
		/// Updates are disallowed while updates to children objects of
		/// this collection are being performed.
		/// </remarks>
		protected bool IsUpdateOK
		{
			get
			{
				return (!_bDisableUpdates);
			}
		}

		#endregion


		/// <summary>
		/// Disposes the objects currently held, clears the container and marks
		/// this collection as refreshed.
		/// </summary>
		internal virtual void loadArray()
		{
			// Objects are disposed before the container is dropped; overrides call this first and
			// then add the loaded objects.
			if (collectionContainer != null)
			{
				foreach (object cont in collectionContainer)
				{
					if (cont is IDisposable)
					{
						((IDisposable)cont).Dispose();
					}
				}
			}
			// Leaves the container null, so the next read of collectionContainer creates an empty
			// one.
			internalClear();
			_refreshed = true;
        }


		#region Update methods

		internal virtual bool IsDirty
		{
			get
			{
				return this._isDirty;
			}
			set
			{
				this._isDirty = value;
			}
		}

		protected virtual void internalClear()
		{
			if (collectionContainer != null)
			{
				if (collectionContainer is IList)
				{
					((IList)collectionContainer).Clear();
				}
				this.collectionContainer = null;
			}
		}

		/// <summary>
		/// Clears and deletes all objects within this collection.
		/// </summary>
		public virtual void Clear()
		{
            Clear(false);
        }

		/// <summary>
		/// Refreshes first so that objects not yet loaded are deleted too. Updates are blocked
		/// while each object is deleted, so saveState overrides skip their database write. A single
		/// update then saves and reloads, unless DelayDelete is true. IsDirty is set even when the
		/// collection was already empty.
		/// </summary>
		internal virtual void Clear(bool DelayDelete)
		{
			if (!this._refreshed)
				this.Refresh();
			if (this.collectionContainer.Count > 0)
			{
				_bDisableUpdates = true;
				foreach (BaseObject oBaseObject in this)
				{
					oBaseObject.deleteInternal();
					oBaseObject.postUpdate(false);
					oBaseObject.Dispose();
				}
				this.internalClear();
				_bDisableUpdates = false;
				if (!DelayDelete)
					update(true, true, true);
			}
			this.IsDirty = true;
		}

		/// <summary>
		/// Used to postUpdate data.
		/// </summary>
		internal virtual void saveState()
		{
				this._isDirty = false;
		}

		/// <summary>
		/// This method calls the individual saveState method for
		/// each object in the collection when ForceSaveState is set.
		/// </summary>
		internal virtual void update(bool ForceSaveState, bool ClearCollection, bool UpdateChildren)
		{
			if (ForceSaveState == true)
			{
				foreach (BaseObject oBaseObject in this)
				{
					oBaseObject.saveState(UpdateChildren);
				}
			}
			this.saveState();
			if (ForceSaveState == true)
			{
				foreach (BaseObject oBaseObject in this)
				{
					oBaseObject.postUpdate(UpdateChildren);
				}
			}
			if (ClearCollection) this.loadArray();
		}
		#endregion


		#region IList overloads
		public virtual int Count
		{
			get
			{
				// The first read of Count loads the collection.
				if (!_refreshed)
					Refresh();
				return collectionContainer.Count;
			}
		}

		/// <summary>
		/// Refreshes this collection.  If data has already been populated,
		/// nothing is done.  To force refresh, use the Refresh(Boolean) method.
		/// </summary>
		public virtual void Refresh()
		{
			if (!_refreshed)
			{
				this.loadArray();
				this._refreshed = true;
			}
		}

		public void Refresh(bool Force)
		{
			// Clearing the flag makes the Refresh call below reload, whatever the argument.
			this._refreshed = false;
			Refresh();
		}


		/// <summary>
		/// Internal method to identify that a collection has been refreshed.
		/// </summary>
		internal void markRefreshed()
		{
			_refreshed = true;
		}

		protected virtual void Remove(object obj)
		{
			((IList)collectionContainer).Remove(obj);
		}

		internal virtual void deleteObject(object Obj)
		{
			((IList)collectionContainer).Remove(Obj);
		}

		internal virtual void rebuildParentChain(BaseObject ParentObject)
		{
			if (_ParentObject == null)
				_ParentObject = ParentObject;
		}
		#endregion


		#region ExportableObject overloads
		public override XmlElement ExportSettings(XmlDocument XmlDocument, Hashtable ExportSettings)
		{
			XmlElement oRootNode = base.ExportSettings(XmlDocument, ExportSettings);

			foreach (BaseObject oBaseObject in this)
			{
				XmlElement oChildNode = oBaseObject.ExportSettings(XmlDocument, ExportSettings);
				if (oChildNode != null)
					oRootNode.AppendChild(oChildNode);
			}
			return oRootNode;
		}
		#endregion


        #region IEnumerable Members

        public virtual IEnumerator GetEnumerator()
		{
			if (!_refreshed)
				Refresh();
			
			ICollection oCollection = null;
			// Enumerates a copy when the container can be cloned, so Clear or Remove can change
			// the container during a foreach without breaking the loop.
			if (collectionContainer is ICloneable)
				oCollection = (ICollection)((ICloneable)collectionContainer).Clone();
			else
				oCollection = collectionContainer;

			// Dictionary containers yield only their values.
			if (oCollection is IDictionary)
			{
				oCollection = ((IDictionary)oCollection).Values;
			}
			return oCollection.GetEnumerator();
		}

		#endregion

        #region IDisposable Members

        public void Dispose()
        {
            Dispose(true);
            System.GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool Disposing)
        {
            if (!_disposed)
            {
                // Set before anything else, so a repeated call does nothing.
                _disposed = true;
                // Held objects are disposed only on explicit disposal. An exception from one
                // object is ignored so that the rest are still disposed.
                if (_collection != null & Disposing)
                {
                    if (_collection is IDictionary)
                    {
                        foreach (object oObj in ((IDictionary)_collection).Values)
                        {
                            try
                            {
                                IDisposable oDisp = oObj as IDisposable;
                                oDisp.Dispose();
                            }
                            catch
                            {
                            }
                        }
                    }
                    else
                    {
                        for (int iIndex = 0; iIndex < _collection.Count; iIndex++)
                        {
                            IDisposable oObj = (IDisposable)((IList)_collection)[iIndex];
                            try
                            {
                                if (oObj != null)
                                    if (oObj != null)
                                        oObj.Dispose();
                                oObj = null;
                            }

                            catch { }

                        }

                    }//end of if
                    // Drops the parent and Replicator references before the container is cleared.
                    _ParentObject = null;
                    _Replicator = null;
                    this.internalClear();
                    if (_collection != null && collectionContainer is IDisposable)
                        ((IDisposable)collectionContainer).Dispose();
                }
            }
        }
        #endregion
    }
}
