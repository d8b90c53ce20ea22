/*
 * Maps a ReplicatorUserEntity to and from the field layout of the User type named in the stream.
 * GetObjectData records the stream as that type and writes the entity's values under its field
 * names. SetObjectData ignores the object it is handed and returns a fresh entity filled from the
 * same names. The formatter uses that returned entity as the result.
 */
using Brabefen;
using Brabefen.Entities;
using Brabefen.Replicator;
using Brabefen.Replicator.Entities;
using System.Runtime.Serialization;

namespace Brabefen.Replicator.Serialization.Surrogates
{
	internal class UserSurrogate : ISerializationSurrogate
	{
		private const string LOGINNAME = "_loginName";

		private const string NAME = "_name";

		private const string EMAILADDRESS = "_emailAddress";

		private const string NOTES = "_notes";

		private const string ISSITEADMIN = "_isSiteAdmin";

		private const string ISDOMAINGROUP = "_isDomainGroup";

		private const string ORIGINALNAME = "_originalLoginName";

		private const string DOMAIN = "Member+_domain";

		private const string REQUIRESDENORM = "_eventRequiresUserNameNormalized";

		public void GetObjectData(object obj, SerializationInfo info, StreamingContext context)
		{
			info.FullTypeName = "Lorvevex.Replicator.Utilities.User";
			info.AssemblyName = "Lorvevex.Replicator";
            ReplicatorUserEntity replicatorUserEntity = (ReplicatorUserEntity)obj;
			// EntityName goes to _originalLoginName and UserName to _loginName, and SetObjectData
			// reverses the same pairing. Changing either side alone would swap the two names on a
			// round trip.
			info.AddValue("_originalLoginName", replicatorUserEntity.EntityName);
			info.AddValue("_loginName", replicatorUserEntity.UserName);
			info.AddValue("_name", replicatorUserEntity.DisplayName);
			info.AddValue("_emailAddress", replicatorUserEntity.EmailAddress);
			info.AddValue("_notes", replicatorUserEntity.Notes);
			info.AddValue("_isSiteAdmin", replicatorUserEntity.IsAdmin);
			info.AddValue("_isDomainGroup", replicatorUserEntity.IsPlatformGroup);
			info.AddValue("Member+_domain", replicatorUserEntity.Domain);
			info.AddValue("_eventRequiresUserNameNormalized", replicatorUserEntity.EventRequiresUserNameNormalized);
		}

        /// <summary>
        /// The returned entity replaces obj for the formatter.
        /// </summary>
        public object SetObjectData(object obj, SerializationInfo info, StreamingContext context, ISurrogateSelector selector)
        {
            ReplicatorUserEntity replicatorUserEntity = new ReplicatorUserEntity();
            replicatorUserEntity.EntityName = info.GetString("_originalLoginName");
            replicatorUserEntity.UserName = info.GetString("_loginName");
            replicatorUserEntity.DisplayName = info.GetString("_name");
            replicatorUserEntity.EmailAddress = info.GetString("_emailAddress");
            replicatorUserEntity.Notes = info.GetString("_notes");
            // The admin and group flags are read back as nullable bools, so a stored null comes
            // back as null rather than false.
            replicatorUserEntity.IsAdmin = (bool?)info.GetValue("_isSiteAdmin", typeof(bool?));
            replicatorUserEntity.IsPlatformGroup = (bool?)info.GetValue("_isDomainGroup", typeof(bool?));
            replicatorUserEntity.Domain = info.GetString("Member+_domain");
            return replicatorUserEntity;
        }
	}
}
