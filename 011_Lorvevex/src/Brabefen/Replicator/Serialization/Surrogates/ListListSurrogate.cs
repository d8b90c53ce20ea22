using System.Reflection;
using System.Runtime.Serialization;
using System.Collections.Generic;

namespace Brabefen.Replicator.Serialization.Surrogates
{
    /// <summary>
    /// Writes a list of ReplicatorListEntity as a List of the Lorvevex List type, field by field,
    /// and reads it back into a fresh ReplicatorListEntity list.
    /// </summary>
    internal class ListListSurrogate : ISerializationSurrogate
    {
        public void GetObjectData(object obj, SerializationInfo info, StreamingContext context)
        {
            List<Lorvevex.Replicator.SharePointEntities.List> lists = new List<Lorvevex.Replicator.SharePointEntities.List>();
            foreach (Entities.ReplicatorListEntity list in (List<Entities.ReplicatorListEntity>)obj)
            {
                Lorvevex.Replicator.SharePointEntities.List replicatorList = new Lorvevex.Replicator.SharePointEntities.List();
                replicatorList.loadListSettings(list);
                lists.Add(replicatorList);
            }
            // Copies the internal fields of the generic List itself, so the stream holds the
            // wrapped list's fields rather than its items one by one.
            MemberInfo[] serializableMemebers = FormatterServices.GetSerializableMembers(lists.GetType());
            foreach (MemberInfo member in serializableMemebers)
            {
                if (member is FieldInfo)
                {
                    FieldInfo fi = (FieldInfo)member;
                    object value = fi.GetValue(lists);
                    info.AddValue(member.Name, value);
                }
            }
            // Renaming the type makes the stream declare the Lorvevex list type instead of the
            // entity list type.
            info.FullTypeName = lists.GetType().FullName;
        }
        public object SetObjectData(object obj, SerializationInfo info, StreamingContext context, ISurrogateSelector selector)
        {
            // The incoming obj is ignored; a new list is filled and returned, and the formatter
            // uses the returned object.
            List<Entities.ReplicatorListEntity> lists = new List<Entities.ReplicatorListEntity>();
            MemberInfo[] serializableMembers = FormatterServices.GetSerializableMembers(lists.GetType());
            foreach (MemberInfo member in serializableMembers)
            {
                if (member is FieldInfo)
                {
                    FieldInfo fi = (FieldInfo)member;
                    fi.SetValue(lists, info.GetValue(member.Name, fi.FieldType));
                }
            }
            return lists;
        }
    }
}
