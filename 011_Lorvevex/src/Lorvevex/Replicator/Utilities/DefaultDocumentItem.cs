/*
 * Subclass that adds nothing, passing name and content type id unchanged to the base item.
 */
using Brabefen.Replicator.Entities;
using System;

namespace Lorvevex.Replicator.Utilities
{
    /// <summary>
    /// SerializableAttribute is not inherited, so this subclass must declare it itself.
    /// </summary>
    [Serializable]
    public class DefaultDocumentItem : Brabefen.Replicator.Entities.DefaultDocumentItem
    {
        public DefaultDocumentItem(string name, string contentTypeId) : base(name, contentTypeId)
        {
        }
    }
}
