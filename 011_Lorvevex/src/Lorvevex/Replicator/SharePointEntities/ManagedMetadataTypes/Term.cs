/*
 * Wraps an existing term object in a serializable holder; Term only stores the given object in the
 * inherited Holder property.
 */
using System;
using System.Xml.Serialization;

using Brabefen.Licensing;

using Brabefen.Connections;


namespace Lorvevex.Replicator.SharePointEntities.ManagedMetadataTypes
{
    [Serializable]
    public class SerializationHolder
    {
        public object Holder { get; set; }
    }

    [Serializable]
    public class Term: SerializationHolder
    {
        public Term(object ExistingTerm)
        {
            Holder = ExistingTerm;
        }
    }
}
