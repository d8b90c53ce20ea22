using System;
using System.Collections;
using System.Reflection;
using System.Runtime.Serialization;
using Brabefen.Replicator.EntityMappers;
using Lorvevex.Replicator.EventHandlers;

namespace Lorvevex.Replicator.Serialization.Surrogates
{
    /// <summary>
    /// Writes and reads a ControllerEvent: every serializable field of the event and its base
    /// classes, except its back reference to the package, which the package restores after reading
    /// (ControllerEvent.PostDeserialize). When an entity mapper is given, the entities also travel
    /// as the mapper's fields, and reading them back is left to that mapper.
    /// </summary>
    public class EventSurrogate : ISerializationSurrogate
    {
        private const string ENTITY_MAPPER_TYPE = "EventSurrogate+_entityMapperType";
        private const string ENTITY_MAPPING_FIELDS = "EventSurrogate+_entityMappingFields";
        private const string ENTITY_MAPPING_TYPE = "EventSurrogate+_entityMappingType";

        private readonly ReplicationPackage _package;
        private readonly IEntityMapper _entityMapper;
        private readonly int _eventType;
        private readonly int _subEventType;

        /// <param name="Package">The package the event belongs to; null when it is not known yet.</param>
        /// <param name="EntityMapper">Mapper that writes the entities as its fields; null to write them as they are.</param>
        /// <param name="EventType">Event code written in place of the event's own; -1 keeps the event's.</param>
        /// <param name="SubEventType">Sub event code written in place of the event's own; -1 keeps the event's.</param>
        public EventSurrogate(ReplicationPackage Package, IEntityMapper EntityMapper, int EventType, int SubEventType)
        {
            _package = Package;
            _entityMapper = EntityMapper;
            _eventType = EventType;
            _subEventType = SubEventType;
        }

        public void GetObjectData(object obj, SerializationInfo info, StreamingContext context)
        {
            ControllerEvent controllerEvent = (ControllerEvent)obj;
            MemberInfo[] members = serializableMembers(obj.GetType());
            object[] values = FormatterServices.GetObjectData(obj, members);
            for (int i = 0; i < members.Length; i++)
            {
                object value = values[i];
                if (members[i].DeclaringType == typeof(ReplicationPackageEvent))
                {
                    if (members[i].Name == "_eventType" && _eventType >= 0)
                        value = _eventType;
                    else if (members[i].Name == "_subeventType" && _subEventType >= 0)
                        value = _subEventType;
                }
                info.AddValue(memberKey(members[i]), value, ((FieldInfo)members[i]).FieldType);
            }

            if (_entityMapper != null)
            {
                Hashtable fields = new Hashtable();
                _entityMapper.Serialize(controllerEvent, fields);
                info.AddValue(ENTITY_MAPPER_TYPE, _entityMapper.GetType().FullName);
                info.AddValue(ENTITY_MAPPING_FIELDS, fields);
                object entity = controllerEvent.NewEntity ?? controllerEvent.OldEntity;
                info.AddValue(ENTITY_MAPPING_TYPE, entity == null ? null : entity.GetType().AssemblyQualifiedName);
            }
        }

        public object SetObjectData(object obj, SerializationInfo info, StreamingContext context, ISurrogateSelector selector)
        {
            ControllerEvent controllerEvent = (ControllerEvent)obj;
            MemberInfo[] members = serializableMembers(obj.GetType());
            object[] values = new object[members.Length];
            for (int i = 0; i < members.Length; i++)
            {
                try
                {
                    values[i] = info.GetValue(memberKey(members[i]), ((FieldInfo)members[i]).FieldType);
                }
                catch (SerializationException)
                {
                    // A field the writer did not have keeps its default.
                    values[i] = ((FieldInfo)members[i]).GetValue(obj);
                }
            }
            FormatterServices.PopulateObjectMembers(obj, members, values);

            string mapperTypeName = null;
            try
            {
                mapperTypeName = info.GetString(ENTITY_MAPPER_TYPE);
            }
            catch (SerializationException) { }

            if (!string.IsNullOrEmpty(mapperTypeName))
            {
                Type mapperType = Type.GetType(mapperTypeName);
                controllerEvent.EntityMappingRequired = true;
                controllerEvent.EntityMappingFields = (Hashtable)info.GetValue(ENTITY_MAPPING_FIELDS, typeof(Hashtable));
                string entityTypeName = info.GetString(ENTITY_MAPPING_TYPE);
                controllerEvent.EntityMappingType = string.IsNullOrEmpty(entityTypeName) ? null : Type.GetType(entityTypeName);
                if (mapperType != null)
                    controllerEvent.EntityMapper = (IEntityMapper)Activator.CreateInstance(mapperType, true);
            }

            if (_package != null)
                controllerEvent.ReplicationPackage = _package;
            return controllerEvent;
        }

        /// <summary>
        /// The fields BinaryFormatter would write for the type, without the package back reference.
        /// </summary>
        private static MemberInfo[] serializableMembers(Type Type)
        {
            MemberInfo[] all = FormatterServices.GetSerializableMembers(Type);
            ArrayList members = new ArrayList(all.Length);
            foreach (MemberInfo member in all)
            {
                if (!typeof(ReplicationPackage).IsAssignableFrom(((FieldInfo)member).FieldType))
                    members.Add(member);
            }
            return (MemberInfo[])members.ToArray(typeof(MemberInfo));
        }

        private static string memberKey(MemberInfo Member)
        {
            return memberKey(Member.DeclaringType, Member.Name);
        }

        private static string memberKey(Type DeclaringType, string FieldName)
        {
            return DeclaringType.Name + "+" + FieldName;
        }
    }
}
