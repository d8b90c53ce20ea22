using System;
using System.Collections;

namespace Lorvevex.Replicator.Utilities
{
    /// <summary>
    /// The child entities of an event (permissions, content types, fields) as the entity mappers
    /// carry them in the field table of a package: a plain serializable list, written in order on
    /// the source and read back in the same order on the target.
    /// </summary>
    [Serializable]
    public class ContextCollection : ArrayList
    {
    }
}
