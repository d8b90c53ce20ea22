/*
 * Flattens a group pair into the legacy group layout. Every group property is taken from the new
 * group, and only the name of the old group is kept. Reading rebuilds a GroupPair that acts as its
 * own new group, with a fresh ReplicatorGroupEntity as the old group that carries just the old
 * name.
 */
using System;
using System.Runtime.Serialization;
using System.Collections.Generic;
using Brabefen.Replicator.Utilities;
using Brabefen.Replicator.EntityMappers;
using LegacyUtilities = Lorvevex.Replicator.Utilities;
using Brabefen.Replicator.Entities;
using Brabefen.Entities;

namespace Brabefen.Replicator.Serialization.Surrogates
{
	internal class GroupPairSurrogate : ISerializationSurrogate
	{
		#region Properties 
		const string DESCRIPTION = "_description";
		const string EMAIL = "_requestEmail";
		const string LOGINNAME = "_loginName";
		const string NAME = "_name";
		const string OLDNAME = "_oldName";
		const string MEMBERSONLYVIEW = "_membersOnlyView";
		const string MEMBERSEDIT = "_membersEdit";
		const string ALLOWREQUEST = "_allowRequest";
		const string AUTOACCEPT = "_autoAccept";
		const string ABOUTME = "_aboutMe";
		const string OWNER = "_owner";
		const string USERS = "_users";
		#endregion

		#region ISerializationSurrogate members

		public void GetObjectData(object obj, SerializationInfo info, StreamingContext context)
		{
			info.FullTypeName = "Lorvevex.Replicator.Utilities.Group";
			info.AssemblyName = "Lorvevex.Replicator";



			GroupPair group = (GroupPair)obj;
			ReplicatorGroupEntity gEnt = (ReplicatorGroupEntity)group.NewGroup;
			ReplicatorGroupEntity gEntOld = (ReplicatorGroupEntity)group.OldGroup;
			
			info.AddValue(DESCRIPTION, gEnt.Description);
			info.AddValue(EMAIL, gEnt.EmailAddress);
			info.AddValue(LOGINNAME, gEnt.EntityName);
			// The entity name is stored under both the login name key and the name key. Reading
			// prefers the login name and falls back to the name when that is null or empty.
			info.AddValue(NAME, gEnt.EntityName);
			info.AddValue(MEMBERSONLYVIEW, gEnt.MembersOnlyView);
			info.AddValue(MEMBERSEDIT, gEnt.MembersEdit);
			info.AddValue(ALLOWREQUEST, gEnt.AllowRequests);
			info.AddValue(AUTOACCEPT, gEnt.AutoAccept);
			info.AddValue(ABOUTME, gEnt.AboutMe);
			info.AddValue(OWNER, gEnt.Owner);

			// Users are written as null both when the list is null and when it is empty, so the
			// reader cannot tell these two cases apart.
			LegacyUtilities.User[] rUsers = null;
			if (gEnt.Users != null && gEnt.Users.Length > 0)
			{
				List<LegacyUtilities.User> users = new List<LegacyUtilities.User>();
				foreach (IUserEntity user in gEnt.Users)
				{
					LegacyUtilities.User u = new Lorvevex.Replicator.Utilities.User(user);
					users.Add(u);
				}
				if (users.Count > 0)
				{
					rUsers = users.ToArray();
				}
			}
			info.AddValue(USERS, rUsers);
			info.AddValue(OLDNAME, gEntOld.EntityName);
		}

		public object SetObjectData(object obj, SerializationInfo info, StreamingContext context, ISurrogateSelector selector)
		{
			GroupPair ent = new GroupPair();
			IGroupEntity newEnt = new ReplicatorGroupEntity();


			ent.Description = info.GetString(DESCRIPTION);
			ent.EmailAddress = info.GetString(EMAIL);
			ent.EntityName = info.GetString(LOGINNAME);

			if (string.IsNullOrEmpty(ent.EntityName))
			{
				ent.EntityName = info.GetString(NAME);
			}

			// Each flag is requested as a nullable bool and unboxed to bool on the pair.
			ent.MembersOnlyView = (bool)info.GetValue(MEMBERSONLYVIEW, typeof(bool?));
			ent.MembersEdit = (bool)info.GetValue(MEMBERSEDIT, typeof(bool?));
			ent.AllowRequests = (bool)info.GetValue(ALLOWREQUEST, typeof(bool?));
			ent.AutoAccept = (bool)info.GetValue(AUTOACCEPT, typeof(bool?));
			ent.AboutMe = info.GetString(ABOUTME);
			ent.Owner = (IEntity)info.GetValue(OWNER, typeof(IEntity));
			// A group with no stored owner is made its own owner.
			if (ent.Owner == null)
			{
				ent.Owner = ent;
			}

			ent.Users = (Entities.ReplicatorUserEntity[])info.GetValue(USERS, typeof(Entities.ReplicatorUserEntity[]));
			
			newEnt.EntityName = info.GetString(OLDNAME);
			
			// When no old name was stored, the old group takes the current name, so OldGroup and
			// NewGroup then share one name.
			if (String.IsNullOrEmpty(newEnt.EntityName))
			{
				newEnt.EntityName = ent.EntityName;
			}

			// The pair holds the properties read above itself, so NewGroup points back at the
			// pair.
			ent.OldGroup = newEnt;
			ent.NewGroup = ent;
			return ent;
		}

		#endregion //ISerializationSurrogate members
	}

}
