/*
 * Serialization surrogate that stores a DeletedSocialDataInfo as two values, its social content
 * string and its user, under the type and assembly names set in GetObjectData. On read it builds a
 * new DeletedSocialDataInfo from the same two keys.
 */
using System.Text;
using System.Runtime.Serialization;
using Brabefen.Replicator.Entities;
using Lorvevex.Replicator.Utilities;
using Brabefen.Entities;

namespace Brabefen.Replicator.Serialization.Surrogates
{
    /// <summary>
    /// Maps DeletedSocialDataInfo to and from the stored
    /// "Lorvevex.Replicator.SharePointEntities.DeletedSocialDataInfo" shape, so the field names
    /// below must match that stored type exactly.
    /// </summary>
    class DeletedSocialDataInfoSurrogate : ISerializationSurrogate
    {
        private const string SOCIAL_CONTENT = "_socialContent";
        private const string USER = "_user";

        public void GetObjectData(object obj, SerializationInfo info, StreamingContext context)
        {
            info.FullTypeName = "Lorvevex.Replicator.SharePointEntities.DeletedSocialDataInfo";
            info.AssemblyName = "Lorvevex.Replicator";

            var deletedSocialDataInfo = (DeletedSocialDataInfo)obj;

            info.AddValue(SOCIAL_CONTENT, deletedSocialDataInfo.SocialContent);
            info.AddValue(USER, deletedSocialDataInfo.User);
        }

        public object SetObjectData(object obj, SerializationInfo info, StreamingContext context, ISurrogateSelector selector)
        {
            // The object the formatter passes in is ignored; the formatter uses the new instance
            // returned here.
            var ret = new DeletedSocialDataInfo();

            ret.SocialContent = info.GetString(SOCIAL_CONTENT);
            // The stored user must deserialize as a ReplicatorUserEntity or the cast throws
            // InvalidCastException; a stored null stays null.
            ret.User = (ReplicatorUserEntity)info.GetValue(USER, typeof(ReplicatorUserEntity));

            return ret;
        }
    }

}
