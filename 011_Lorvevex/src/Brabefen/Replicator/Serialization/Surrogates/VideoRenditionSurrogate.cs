/*
 * Writes either a DocSet.VideoRendition or a VideoSetEntity.VideoRendition under one legacy nested
 * type name with the same three keys, so both kinds produce the same stream shape. Reading fills
 * the supplied object in place as a VideoSetEntity.VideoRendition.
 */
using System.Runtime.Serialization;
using Lorvevex.Replicator.SharePointEntities;
using Brabefen.Replicator.Entities;

namespace Brabefen.Replicator.Serialization.Surrogates
{
	internal class VideoRenditionSurrogate : ISerializationSurrogate
	{
		#region Properties 
		const string CODEC = "_codec";
		const string LABEL = "_label";
		const string SOURCE = "_source";
		#endregion

		#region ISerializationSurrogate members

		public void GetObjectData(object obj, SerializationInfo info, StreamingContext context)
		{
			info.FullTypeName = "Lorvevex.Replicator.SharePointEntities.DocSet+VideoRendition";
			info.AssemblyName = "Lorvevex.Replicator";

			// Any object that is not the DocSet rendition is cast to the VideoSetEntity rendition,
			// and that cast throws InvalidCastException for any other type.
			if (obj is DocSet.VideoRendition)
			{
				DocSet.VideoRendition vr = (DocSet.VideoRendition)obj;
				info.AddValue(CODEC, vr.Codec);
				info.AddValue(LABEL, vr.Label);
				info.AddValue(SOURCE, vr.Source);
			}
			else
			{
				VideoSetEntity.VideoRendition vr = (VideoSetEntity.VideoRendition)obj;

				info.AddValue(CODEC, vr.Codec);
				info.AddValue(LABEL, vr.Label);
				info.AddValue(SOURCE, vr.Source);
			}
		}

		public object SetObjectData(object obj, SerializationInfo info, StreamingContext context, ISurrogateSelector selector)
		{
			VideoSetEntity.VideoRendition vr = (VideoSetEntity.VideoRendition)obj;

			vr.Codec = info.GetString(CODEC);
			vr.Label = info.GetString(LABEL);
			// The source comes back as an SPUrlEntity, whichever rendition type wrote it.
			vr.Source = (SPUrlEntity)info.GetValue(SOURCE, typeof(SPUrlEntity));

			return vr;
		}

		#endregion //ISerializationSurrogate members
	}

}
