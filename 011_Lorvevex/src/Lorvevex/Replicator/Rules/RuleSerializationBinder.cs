/*
 * Resolves each serialized type by joining its type and assembly names into one assembly-qualified
 * name, e.g. "Ns.Rule, RulesAsm", and loading it with Type.GetType, which gives null when the name
 * is not found.
 */
using System;
using System.Runtime.Serialization;


namespace Lorvevex.Replicator.Rules
{
    /// <summary>
    /// Used to change class version for serialization
    /// </summary>
    public class RuleSerializationBinder : SerializationBinder
    {
        public override Type BindToType(string assemblyName, string typeName)
        {
            Type typeToDeserialize = null;
            typeToDeserialize = Type.GetType(String.Format("{0}, {1}", typeName, assemblyName));
            return typeToDeserialize;
        }
    }
}
