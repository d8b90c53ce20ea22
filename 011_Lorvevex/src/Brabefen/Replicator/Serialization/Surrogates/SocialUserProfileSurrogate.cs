using System;
using System.Linq;
using System.Runtime.Serialization;
using Brabefen.Replicator.Entities;

namespace Brabefen.Replicator.Serialization.Surrogates
{
	/// <summary>
	/// Surrogate for SocialUserProfileEntities
	/// </summary>
	internal class SocialUserProfileSurrogate : ISerializationSurrogate
	{
		/// <summary>
		/// These key names are part of the stored form. Renaming one leaves data already written
		/// unreadable, because SetObjectData looks each value up by the same string.
		/// </summary>
		private const string FOLLOWED_TAGS = "_followedTags";
		private const string FOLLOWED_PEOPLE = "_followedPeople";
		private const string SOCIAL_FOLLOWED_TYPE = "_socialFollowedType";
		private const string USER = "_user";

		/// <summary>
		/// Populates <paramref name="info" /> with the data needed to serialize the target object.
		/// </summary>
		/// <param name="obj">The object to populate <paramref name="info" /> with data for. </param>
		/// <param name="info">The <see cref="T:System.Runtime.Serialization.SerializationInfo" /> to populate with data. </param>
		/// <param name="context">The destination (see <see cref="T:System.Runtime.Serialization.StreamingContext" />) for this serialization.</param>
		/// <exception cref="T:System.Security.SecurityException">The caller does not have the required permission. </exception>
		public void GetObjectData(Object obj, SerializationInfo info, StreamingContext context)
		{
			// The stream records this type and assembly name instead of the real entity's, so data
			// matches what the older product wrote. Both names must stay exactly as they are.
			info.FullTypeName = "Lorvevex.Replicator.SharePointEntities.SocialUserProfileEntity"; // this is a fake entity! this is 1.3.8 SocialUserProfileEntity.
			info.AssemblyName = "Lorvevex.Replicator";

			// Throws InvalidCastException if the selector routes any other type to this surrogate.
			SocialUserProfileEntity surrogateEntity = (SocialUserProfileEntity)obj;

			info.AddValue(FOLLOWED_TAGS, surrogateEntity.FollowedTags);
			info.AddValue(FOLLOWED_PEOPLE, surrogateEntity.FollowedPeople);
			info.AddValue(SOCIAL_FOLLOWED_TYPE, surrogateEntity.SocialFollowedType);
			info.AddValue(USER, surrogateEntity.User);

		}

		/// <summary>
		/// Populates the supplied object with the data from the specified SerializationInfo.
		/// </summary>
		/// <param name="obj">Object to populate.</param>
		/// <param name="info">Info to populate the supplied object from.</param>
		/// <param name="context">The destination (see <see cref="T:System.Runtime.Serialization.StreamingContext" />) for this serialization.</param>
		/// <param name="selector">The surrogate selector where the search for a compatible surrogate begins.</param>
		public Object SetObjectData(Object obj, SerializationInfo info, StreamingContext context, ISurrogateSelector selector)
		{
			// A new entity is built and returned, so the obj passed in is ignored. The formatter
			// uses the returned object.
			SocialUserProfileEntity entity = new SocialUserProfileEntity();

			entity.FollowedTags = (string[])info.GetValue(FOLLOWED_TAGS, typeof(string[]));
			entity.FollowedPeople = (ReplicatorUserEntity[])info.GetValue(FOLLOWED_PEOPLE, typeof(ReplicatorUserEntity[]));
			// Read as Int32, so SocialFollowedType must stay an int-compatible value when written.
			// GetInt32 converts, but a missing key throws SerializationException.
			entity.SocialFollowedType = info.GetInt32(SOCIAL_FOLLOWED_TYPE);
			entity.User = (ReplicatorUserEntity)info.GetValue(USER, typeof(ReplicatorUserEntity));
			return entity;
		}

	}
}
