using System;
using System.Xml.Serialization;
using System.DirectoryServices;
using Lorvevex.Replicator.Utilities;
using Brabefen.Replicator.Entities;
using Brabefen.Entities;

namespace Lorvevex.Replicator.Utilities
{
	/// <summary>
	/// This is the user object that stores and transfers user information.
	/// </summary>
	[Serializable]
    internal class User : ReplicatorUserEntity
    {
        /// <summary>
        /// This is the standard constructor.
        /// </summary>
        public User()
        {
        }

        /// <summary>
        /// This constructor will take a UserEntity and create a User from it.
        /// </summary>
        /// <param name="UserEntity">The UserEntity to transfer to this object.</param>
        public User(IUserEntity UserEntity)
        {

            // The cast through IEntity reads EntityName from the base entity interface.
            this.EntityName = UserEntity.EntityName;
            this.DisplayName = UserEntity.DisplayName;
            this.EmailAddress = UserEntity.EmailAddress;
            this.Notes = UserEntity.Notes;
            this.IsAdmin = UserEntity.IsAdmin;
            // Only these six values are copied; any other member of the source entity keeps its
            // default on the new User.
            this.IsPlatformGroup = UserEntity.IsPlatformGroup;
        }
   }
}
