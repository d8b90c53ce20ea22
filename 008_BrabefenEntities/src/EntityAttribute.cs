using System;

namespace Brabefen.Entities
{
    /// <summary>
    /// Defines an entity object.
    /// </summary>
    [System.AttributeUsage(AttributeTargets.Class)]
    public class EntityAttribute : Attribute
    {
        /// <summary>Type name, with namespace, to be used when loading the ContentFilLevel enumeration.</summary>
        public string ContentFillLevelType
        {
            // Type name is resolved with Type.GetType, so a name without an assembly part only
            // finds types in this assembly or the core library.
            get;
            set;
        }
    }
}
