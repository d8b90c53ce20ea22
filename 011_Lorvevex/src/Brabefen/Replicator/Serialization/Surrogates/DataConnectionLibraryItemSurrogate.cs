/*
 * Maps a data connection library item entity to and from the member layout of the legacy
 * DataConnectionLibraryItem type. A list title and seven URL values are copied under fixed keys,
 * and on reading the URL values come back as SPUrlEntity objects. The connection type crosses
 * between two separate enums by member name, so both enums need members with matching names.
 */
using System;
using System.Text;
using System.Runtime.Serialization;
using System.Web.Services.Protocols;
using Lorvevex.Replicator.SharePointEntities;

namespace Brabefen.Replicator.Serialization.Surrogates
{
	internal class DataConnectionLibraryItemSurrogate : ISerializationSurrogate
	{
		#region Properties 
		/// <summary>
		/// Stream member names; each must match between GetObjectData and SetObjectData.
		/// </summary>
		const string SELECT_COMMAND_LIST_TITLE = "_selectCommandListTitle";
		const string SELECT_COMMAND_WEB_URL = "_selectCommandWebUrl";
		const string SELECT_COMMAND_SERVICE_URL = "_selectCommandServiceUrl";
		const string SELECT_COMMAND_QUERY = "_selectCommandQuery";
		const string UPDATE_COMMAND_SERVICE_URL = "_updateCommandServiceUrl";
		const string UPDATE_SUBMIT_URL = "_updateSubmitUrl";
		const string UPDATE_FOLDER_NAME = "_updateFolderName";
		const string WSDL_URL = "_wsdlUrl";
		const string CONNECTION_TYPE = "_connectionType";
		#endregion

		#region ISerializationSurrogate members

		public void GetObjectData(object obj, SerializationInfo info, StreamingContext context)
		{
			info.FullTypeName = "Lorvevex.Replicator.SharePointEntities.DataConnectionLibraryItem";
			info.AssemblyName = "Lorvevex.Replicator";
			Entities.DataConnectionLibraryItemEntity ent = (Entities.DataConnectionLibraryItemEntity)obj;
			info.AddValue(SELECT_COMMAND_LIST_TITLE, ent.SelectCommandListTitle);
			info.AddValue(SELECT_COMMAND_WEB_URL, ent.SelectCommandWebUrl);
			info.AddValue(SELECT_COMMAND_SERVICE_URL, ent.SelectCommandServiceUrl);
			info.AddValue(SELECT_COMMAND_QUERY, ent.SelectCommandQuery);
			info.AddValue(UPDATE_COMMAND_SERVICE_URL, ent.UpdateCommandServiceUrl);
			info.AddValue(UPDATE_SUBMIT_URL, ent.UpdateSubmitUrl);
			info.AddValue(UPDATE_FOLDER_NAME, ent.UpdateFolderName);
			info.AddValue(WSDL_URL, ent.WsdlUrl);
			// The entity enum value is turned into its member name and parsed into the legacy
			// enum. For example, an entity member named N is written as the legacy member named N.
			// Enum.Parse throws ArgumentException if the legacy enum has no member of that name.
			DataConnectionLibraryItem.ConnectionTypes connType = (DataConnectionLibraryItem.ConnectionTypes)Enum.Parse(typeof(DataConnectionLibraryItem.ConnectionTypes), ent.ConnectionType.ToString());
			info.AddValue(CONNECTION_TYPE, connType);
		}

		public object SetObjectData(object obj, SerializationInfo info, StreamingContext context, ISurrogateSelector selector)
		{
			// A new entity is built, and obj is not used.
			Entities.DataConnectionLibraryItemEntity ent = new Entities.DataConnectionLibraryItemEntity();
			ent.SelectCommandListTitle = info.GetString(SELECT_COMMAND_LIST_TITLE);
			ent.SelectCommandWebUrl = (Entities.SPUrlEntity)info.GetValue(SELECT_COMMAND_WEB_URL, typeof(Entities.SPUrlEntity));
			ent.SelectCommandServiceUrl = (Entities.SPUrlEntity)info.GetValue(SELECT_COMMAND_SERVICE_URL, typeof(Entities.SPUrlEntity));
			ent.SelectCommandQuery = (Entities.SPUrlEntity)info.GetValue(SELECT_COMMAND_QUERY, typeof(Entities.SPUrlEntity));
			ent.UpdateCommandServiceUrl = (Entities.SPUrlEntity)info.GetValue(UPDATE_COMMAND_SERVICE_URL, typeof(Entities.SPUrlEntity));
			ent.UpdateSubmitUrl = (Entities.SPUrlEntity)info.GetValue(UPDATE_SUBMIT_URL, typeof(Entities.SPUrlEntity));
			ent.UpdateFolderName = (Entities.SPUrlEntity)info.GetValue(UPDATE_FOLDER_NAME, typeof(Entities.SPUrlEntity));
			ent.WsdlUrl = (Entities.SPUrlEntity)info.GetValue(WSDL_URL, typeof(Entities.SPUrlEntity));
			// GetString returns the stored enum as its member name. That name is parsed into the
			// legacy enum and then, again by name, into the entity enum, so a value survives only
			// while both enums share the name.
			DataConnectionLibraryItem.ConnectionTypes connectionType 
				= (DataConnectionLibraryItem.ConnectionTypes)Enum.Parse(typeof(DataConnectionLibraryItem.ConnectionTypes), info.GetString(CONNECTION_TYPE));
			ent.ConnectionType = (Entities.DataConnectionLibraryItemEntity.ConnectionTypes)Enum.Parse(
				typeof(Entities.DataConnectionLibraryItemEntity.ConnectionTypes), connectionType.ToString());
			return ent;
		}

		#endregion //ISerializationSurrogate members
	}

}
