/*
 * Serialization surrogate that maps a ReplicatorGroupEntity to the stored Utilities.Group shape:
 * description, request email, names, four membership flags, about text, owner and members. The
 * single EntityName fills the login name, name and old name keys, and each member is wrapped in a
 * Utilities.User. Reading builds a new ReplicatorGroupEntity, taking the name from those keys and
 * the members back as ReplicatorUserEntity objects.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Runtime.Serialization;
using Brabefen.Replicator.Entities;
using Brabefen.Entities;
using Lorvevex.Replicator.Utilities;
using User = Lorvevex.Replicator.Utilities.User;

namespace Brabefen.Replicator.Serialization.Surrogates
{
    internal class GroupSurrogate : ISerializationSurrogate
    {
        #region Constants

        private const string DESCRIPTION = "_description";
        private const string EMAIL = "_requestEmail";
        private const string LOGINNAME = "_loginName";
        private const string NAME = "_name";
        private const string OLDNAME = "_oldName";
        private const string MEMBERSONLYVIEW = "_membersOnlyView";
        private const string MEMBERSEDIT = "_membersEdit";
        private const string ALLOWREQUEST = "_allowRequest";
        private const string AUTOACCEPT = "_autoAccept";
        private const string ABOUTME = "_aboutMe";
        private const string OWNER = "_owner";
        private const string USERS = "_users";

        #endregion

        #region ISerializationSurrogate Members


        public void GetObjectData(object obj, SerializationInfo info, StreamingContext context)
        {
            info.FullTypeName = "Lorvevex.Replicator.Utilities.Group";
            info.AssemblyName = "Lorvevex.Replicator";
            ReplicatorGroupEntity group = (ReplicatorGroupEntity)obj;

            info.AddValue(DESCRIPTION, group.Description);
            info.AddValue(EMAIL, group.EmailAddress);
            // All three name keys get the same EntityName, so written data always has equal login
            // name, name and old name.
            info.AddValue(LOGINNAME, group.EntityName);
            info.AddValue(NAME, group.EntityName);
            info.AddValue(OLDNAME, group.EntityName);
            info.AddValue(MEMBERSONLYVIEW, group.MembersOnlyView);
            info.AddValue(MEMBERSEDIT, group.MembersEdit);
            info.AddValue(ALLOWREQUEST, group.AllowRequests);
            info.AddValue(AUTOACCEPT, group.AutoAccept);
            info.AddValue(ABOUTME, group.AboutMe);
            info.AddValue(OWNER, group.Owner);

            Lorvevex.Replicator.Utilities.User[] users = null;
            // Null and empty Users both store a null _users value, never an empty array.
            if (group.Users != null && group.Users.Length > 0)
            {
                List<Lorvevex.Replicator.Utilities.User> list = new List<Lorvevex.Replicator.Utilities.User>();

                foreach (IUserEntity user in group.Users)
                {
                    Lorvevex.Replicator.Utilities.User tempUser = new Lorvevex.Replicator.Utilities.User(user);
                    list.Add(tempUser);
                }

                if (list.Count > 0)
                {
                    users = list.ToArray();
                }
            }
            info.AddValue(USERS, users);

        }

        public object SetObjectData(object obj, SerializationInfo info, StreamingContext context, ISurrogateSelector selector)
        {

            ReplicatorGroupEntity newGroup = new ReplicatorGroupEntity();

            newGroup.Description = info.GetString(DESCRIPTION);
            newGroup.EmailAddress = info.GetString(EMAIL);
            // _name is read after _loginName and overwrites it, so _name wins. Both keys must
            // still exist, because GetString throws SerializationException for a missing key.
            newGroup.EntityName = info.GetString(LOGINNAME);
            newGroup.EntityName = info.GetString(NAME);
            // Each flag is fetched as bool? and cast to bool, so the stored value must not be
            // null.
            newGroup.MembersOnlyView = (bool)info.GetValue(MEMBERSONLYVIEW, typeof(bool?));
            newGroup.MembersEdit = (bool)info.GetValue(MEMBERSEDIT, typeof(bool?));
            newGroup.AllowRequests = (bool)info.GetValue(ALLOWREQUEST, typeof(bool?));
            newGroup.AutoAccept = (bool)info.GetValue(AUTOACCEPT, typeof(bool?));
            newGroup.AboutMe = info.GetString(ABOUTME);
            // The owner is stored and read as the object itself, typed only as IEntity.
            newGroup.Owner = (IEntity)info.GetValue(OWNER, typeof(IEntity));
            // A stored null leaves Users null; otherwise the array must deserialize as
            // ReplicatorUserEntity[] for the cast to succeed.
            newGroup.Users = (ReplicatorUserEntity[])info.GetValue(USERS, typeof(ReplicatorUserEntity[]));

            return newGroup;

        }

        #endregion
    }

}
