using System;
using Brabefen.Entities;
using Brabefen.EntityOperations.SOM;
using Brabefen.Replicator.Entities;
using Lorvevex.Replicator;

namespace Lorvevex.Replicator.SharePointEntities
{
    /// <summary>
    /// DataContent class that has all the data that is needed to
    /// be used with the UI Entities, instead of the actual entities 
    /// that need the SOM in a SPSite object
    /// </summary>
    [Serializable]
    public class DocSet
    {
        public DocSet(){}

        /// <summary>
        /// Serializable copy of a video set rendition that holds only codec, label and source, so
        /// it can travel without the source entity.
        /// </summary>
        [Serializable]
        public struct VideoRendition
        {
            /// <summary>
            /// Copies the three values from the library rendition; the source reference is shared,
            /// not cloned.
            /// </summary>
            public VideoRendition(Brabefen.Replicator.Entities.VideoSetEntity.VideoRendition VideoRendition)
            {
                _codec = VideoRendition.Codec;
                _label = VideoRendition.Label;
                _source = VideoRendition.Source;
            }

            private string _codec;
            public string Codec { get { return _codec; } set { _codec = value; } }

            private string _label;
            public string Label { get { return _label; } set { _label = value; } }

            private Brabefen.Replicator.Entities.SPUrlEntity _source;
            public Brabefen.Replicator.Entities.SPUrlEntity Source { get { return _source; } set { _source = value; } }
        }
    }
}
