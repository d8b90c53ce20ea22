/*
 * Describes a handler for one kind of web part: Supported tells whether it applies, and three
 * methods act on the web part with its web, container file, operation host and property tables.
 * Persist can replace the custom property table through ref, while apply and post-save can replace
 * the WebPart itself.
 */
using Brabefen.Connections;
using Brabefen.Replicator.Entities;
using Microsoft.SharePoint;
using System.Collections;
using System.Web.UI.WebControls.WebParts;

namespace Brabefen.Entities.SOM
{
	public interface ISupportedWebPart
	{
		bool Supported
		{
			get;
		}

		void ExecutePersistWebPartPropertiesClass(ReplicatorWebEntity Web, SPFile spContainerFile, Hashtable WebPartPropertyBag, ref Hashtable CustomWebPartPropertyBag, WebPart WebPart, IEntityOperationHost OperationHost);

		void ExecuteApplyWebPartPropertiesClass(ReplicatorWebEntity Web, IEntityOperationHost OperationHost, SPFile spContainerFile, Hashtable WebPartPropertyBag, Hashtable CustomWebPartPropertyBag, ref WebPart WebPart);

		bool ExecutePostSaveWebPartClass(ReplicatorWebEntity Web, IEntityOperationHost OperationHost, SPFile spContainerFile, Hashtable WebPartPropertyBag, Hashtable CustomWebPartPropertyBag, ref WebPart WebPart);
	}
}
