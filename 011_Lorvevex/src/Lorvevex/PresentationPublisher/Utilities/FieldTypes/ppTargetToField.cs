using System;
using System.Collections;
using Microsoft.SharePoint;
using Unity;
using Brabefen.Connections;
using Brabefen.EntityOperations.SOM.FieldTypes;
using Brabefen.Replicator;
using Brabefen.Replicator.Entities;
using System.Runtime.Serialization;

namespace Lorvevex.PresentationPublisher.Utilities.FieldTypes
{
    /// <summary>
    /// Serializable audience-targeting field that writes its audience names, groups and value under
    /// fixed keys so they can be read back by the deserialization constructor below.
    /// </summary>
    [Serializable]
    internal class ppTargetToField : TargetToField, ISerializable
    {
        const string AUDIENCE_NAMES = "_audienceNames";
        const string GROUPS = "_groups";
        public ppTargetToField(): base()
        {

        }

        /// <summary>
        /// Each key is read in its own try block, so a stream missing any one of them still yields
        /// an instance with the others filled in.
        /// </summary>
        protected ppTargetToField(SerializationInfo info, StreamingContext context)
        {
            try
            {
                _audienceNames = (string[])info.GetValue(AUDIENCE_NAMES, typeof(string[]));
            }
            catch (SerializationException)
            {
                // SKIP - this property won't exist in this.__objInfo if Replication was used to serialize
                // an instance of this class (basically, only SGR should ever serialize these instances)
            }
            try
            {
                _groups = (ArrayList)info.GetValue(GROUPS, typeof(ArrayList));
            }
            catch (SerializationException)
            {
                // SKIP - this property won't exist in this.__objInfo if Replication was used to serialize
                // an instance of this class (basically, only SGR should ever serialize these instances)
            }
            try
            {
                this.Value = info.GetValue("_value", typeof(object));
            }
            catch (SerializationException)
            {
                // SKIP - this property won't exist in this.__objInfo if Replication was used to serialize
                // an instance of this class (basically, only SGR should ever serialize these instances)
            }

        }
        protected ppTargetToField(IConnection Connection, ReplicatorWebEntity Web, string AudienceFieldValue):base(Connection,Web,AudienceFieldValue)
        { }

 

        /// <summary>
        /// Keys written here must match the names read in the deserialization constructor, or those
        /// fields come back unset.
        /// </summary>
        public void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            info.AddValue(AUDIENCE_NAMES, _audienceNames);
            info.AddValue(GROUPS, _groups);
            info.AddValue("_value", Value);

            
        }
    }
}
