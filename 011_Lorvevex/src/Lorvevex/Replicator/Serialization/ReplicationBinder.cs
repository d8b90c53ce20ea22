using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.Serialization;

namespace Lorvevex.Replicator.Serialization
{
    /// <summary>
    /// Finds the type to read for each type name stored in replicated data. Names that the
    /// replicator's surrogates write for types of earlier releases (for example
    /// "Lorvevex.Replicator.Utilities.User") are read as the types that replaced them; names of this
    /// product's assemblies are read from the running assemblies whatever version they record.
    /// </summary>
    public class ReplicationBinder : SerializationBinder
    {
        private readonly Dictionary<string, Type> _legacyTypes;

        private ReplicationBinder(Dictionary<string, Type> LegacyTypes)
        {
            _legacyTypes = LegacyTypes;
        }

        /// <summary>
        /// A binder that knows every legacy name the replicator's surrogates write.
        /// </summary>
        public static ReplicationBinder Create()
        {
            Dictionary<string, Type> legacyTypes = new Dictionary<string, Type>();
            foreach (ReplicationBinaryFormatter.SurrogateEntry entry in ReplicationBinaryFormatter.Surrogates)
            {
                if (!string.IsNullOrEmpty(entry.LegacyTypeName) && !legacyTypes.ContainsKey(entry.LegacyTypeName))
                    legacyTypes.Add(entry.LegacyTypeName, entry.Type);
            }
            return new ReplicationBinder(legacyTypes);
        }

        public override Type BindToType(string assemblyName, string typeName)
        {
            Type type;
            if (_legacyTypes.TryGetValue(typeName, out type))
                return type;

            // The simple name of the assembly decides; the version it was written with does not.
            string simpleName = new AssemblyName(assemblyName).Name;
            foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                if (assembly.GetName().Name == simpleName)
                {
                    type = assembly.GetType(typeName);
                    if (type != null)
                        return type;
                }
            }
            return Type.GetType(string.Format("{0}, {1}", typeName, assemblyName));
        }
    }
}
