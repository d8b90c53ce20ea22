/*
 * Carries one stored replicator record through plain get/set properties: an identifier, an untyped
 * payload, the assembly and class names recorded for it as plain strings, and a last-modified
 * time.
 */
using System;

namespace Lorvevex.Replicator
{
    public class ReplicatorDataStoreEntry
    {
        /// <summary>
        /// An unset entry reads as Guid.Empty, a null payload, empty names and DateTime.MinValue;
        /// no setter checks the value it is given.
        /// </summary>
        private Guid _replicatorDataStoreID = Guid.Empty;
        private object _replicatorData = null;
        private string _objectAssemblyName = string.Empty;
        private string _objectClassName = string.Empty;
        private DateTime _LastModified = DateTime.MinValue;

        public Guid ReplicatorDataStoreID
        {
            get { return _replicatorDataStoreID; }
            set { _replicatorDataStoreID = value; }
        }

        public object ReplicatorData
        {
            get { return _replicatorData; }
            set { _replicatorData = value; }
        }

        public string ObjectAssemblyName
        {
            get { return _objectAssemblyName; }
            set { _objectAssemblyName = value; }
        }
        public string ObjectClassName
        {
            get { return _objectClassName; }
            set { _objectClassName = value; }
        }

        public DateTime LastModified
        {
            get { return _LastModified; }
            set { _LastModified = value; }
        }
    }
}
