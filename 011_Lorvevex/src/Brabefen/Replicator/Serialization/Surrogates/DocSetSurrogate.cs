/*
 * Serialization surrogate that writes both DocSetEntity and VideoSetEntity as one stored DocSet
 * shape, telling them apart by the _isVideoSet flag. Writing stores the content type name, the
 * entity name twice (as _name and _fileName) and the folder path. For video sets only, it also
 * stores a renditions list converted to DocSet.VideoRendition. Reading uses the flag to choose
 * which entity to create, then reads the name from _fileName for video sets, with _name as a
 * fallback.
 */
using System.Collections.Generic;
using System.Text;
using System.Runtime.Serialization;
using Brabefen.Replicator.Entities;
using Lorvevex.Replicator.SharePointEntities;
using Brabefen.Entities;

namespace Brabefen.Replicator.Serialization.Surrogates
{
    class DocSetSurrogate : ISerializationSurrogate
    {
        private const string CONTENTTYPENAME = "_contentTypeName";
        private const string NAME = "_name";
        private const string NEWFOLDERPATH = "_newFolderPath";
        private const string FILENAME = "_fileName";
        private const string ISVIDEOSET = "_isVideoSet";
        private const string RENDITIONS = "_renditions";

        public void GetObjectData(object obj, SerializationInfo info, StreamingContext context)
        {
            info.FullTypeName = "Lorvevex.Replicator.SharePointEntities.DocSet";
            info.AssemblyName = "Lorvevex.Replicator";
            ReplicatorListItemEntity dset;

            if (obj is VideoSetEntity)
            {
                dset = (VideoSetEntity)obj;
                info.AddValue(ISVIDEOSET, true);
            }
            else
            {
                // Any object that is not a VideoSetEntity must be a DocSetEntity, or this cast
                // throws InvalidCastException.
                dset = (DocSetEntity)obj;
                info.AddValue(ISVIDEOSET, false);
            }

            info.AddValue(CONTENTTYPENAME, dset.ContentTypeName);
            info.AddValue(NAME, dset.EntityName);
            info.AddValue(NEWFOLDERPATH, dset.FolderPath);
            info.AddValue(FILENAME, dset.EntityName);

            if (dset is VideoSetEntity)
            {
                // A null Renditions is stored as null, not as an empty list.
                List<DocSet.VideoRendition> renditions = null;
                if ((dset as VideoSetEntity).Renditions != null)
                {
                    renditions = new List<DocSet.VideoRendition>();
                    foreach (VideoSetEntity.VideoRendition vr in (dset as VideoSetEntity).Renditions)
                    {
                        renditions.Add(new DocSet.VideoRendition(vr));
                    }
                }
                info.AddValue(RENDITIONS, renditions);
            }
        }

        public object SetObjectData(object obj, SerializationInfo info, StreamingContext context, ISurrogateSelector selector)
        {
            ReplicatorListItemEntity dset;
            // The flag is read first because it decides the concrete type and whether _renditions
            // is read at all. Doc set data has no _renditions key, and GetValue throws
            // SerializationException for a missing key.
            bool isVideoSet = info.GetBoolean(ISVIDEOSET);

            if (isVideoSet)
            {
                dset = new VideoSetEntity();
            }
            else
            {
                dset = new DocSetEntity();
            }

            dset.ContentTypeName = info.GetString(CONTENTTYPENAME);

            if (isVideoSet)
            {
                dset.EntityName = info.GetString(FILENAME);
            }
            // A video set whose _fileName is null or empty falls back to _name. Doc sets skip
            // _fileName, so they take _name unless the new entity already has a name.
            if (string.IsNullOrEmpty(dset.EntityName))
            {
                dset.EntityName = info.GetString(NAME);
            }
            dset.FolderPath = info.GetString(NEWFOLDERPATH);

            if (dset is VideoSetEntity)
            {
                (dset as VideoSetEntity).Renditions = (List<VideoSetEntity.VideoRendition>)info.GetValue(RENDITIONS, typeof(List<VideoSetEntity.VideoRendition>));
            }

            return dset;
        }
    }
}
