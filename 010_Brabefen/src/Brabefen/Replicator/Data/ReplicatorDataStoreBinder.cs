using System;
using System.Reflection;
using System.Runtime.Serialization;

namespace Brabefen.Replicator.Data
{
    /// <summary>
    /// Internal binder class
    /// </summary>
    internal sealed class ReplicatorDataStoreBinder : SerializationBinder
    {
        #region Public Methods

        /// <summary>
        /// Resolves the type name against the executing assembly
        /// </summary>
        /// <param name="assemblyName">The AssemblyName</param>
        /// <param name="typeName">The TypeName</param>
        /// <returns>returns the <see cref="Type"/>.</returns>
        public override Type BindToType(string assemblyName, string typeName)
        {
            // The assembly name recorded in the stream is replaced, so every serialized type must
            // be defined in the executing assembly. This lets data written by another build of
            // that assembly still resolve.
            assemblyName = Assembly.GetExecutingAssembly().FullName;
            // For example, "Ns.Foo" becomes "Ns.Foo, <executing assembly full name>". Type.GetType
            // returns null if that type is not found.
            return Type.GetType(String.Format("{0}, {1}", typeName, assemblyName));
        }

        #endregion
    }
}
