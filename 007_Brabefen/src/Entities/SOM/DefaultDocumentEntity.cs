using System;
using Brabefen.Entities;

namespace Brabefen.Entities.SOM
{
    /// <summary>
    /// A default document of a content type: its file name and the id of the content type that
    /// it belongs to.
    /// </summary>
    [Serializable]
    public class DefaultDocumentEntity : IDefaultDocumentEntity
    {
        public string Name { get; set; }

        public string ContentTypeId { get; set; }
    }
}
