/*
 * Serialization surrogate that writes a LegacyReplicationMapFamiliesDS under the stored
 * ReplicationMapFamiliesDS type name, letting the DataSet's own GetObjectData write its contents.
 * On read it builds a new instance through its non-public constructor that takes SerializationInfo
 * and StreamingContext.
 */
using System;
using System.Reflection;
using System.Runtime.Serialization;
using Lorvevex.Replicator.BusinessEntities;

namespace Brabefen.Replicator.Serialization.Surrogates
{
    internal class LegacyReplicationMapFamiliesDSSurrogate : ISerializationSurrogate
    {
        #region ISerializationSurrogate Members

        public void GetObjectData(object obj, SerializationInfo info, StreamingContext context)
        {
            // Only the type name is changed; unlike the other surrogates, no assembly name is set
            // here.
            info.FullTypeName = "Lorvevex.Replicator.BusinessEntities.ReplicationMapFamiliesDS";
            ((LegacyReplicationMapFamiliesDS)obj).GetObjectData(info, context);
        }

        public object SetObjectData(object obj, SerializationInfo info, StreamingContext context, ISurrogateSelector selector)
        {
            // Reading makes the DataSet from the values its GetObjectData wrote (the formatter's object is empty).
            return Activator.CreateInstance(typeof(LegacyReplicationMapFamiliesDS), BindingFlags.NonPublic | BindingFlags.Instance, null, new object[] { info, context }, null);
        }

        #endregion
    }
}
