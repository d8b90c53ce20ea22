using System.Resources;


using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;

using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.WebPartPages;
using Microsoft.SharePoint.Administration;

using System.Security.Principal;



using Lorvevex.Replicator.ReplicationMaps;
using Lorvevex.Replicator.Utilities;

using Lorvevex.Replicator.Rules;
using Lorvevex.Replicator.Rules.Actions;
using Lorvevex.Replicator.Rules.Conditions;

using Lorvevex.Common;


namespace Lorvevex.Replicator.WebUICommon 
{
	/// <summary>
	/// Deals with whether the page was opened to use in a window or a dialog.
	/// </summary>
	public enum WebType
	{
		/// <summary>
		/// This web is central administration.
		/// </summary>
		CentralAdmin, 
		/// <summary>
		/// This web is actually part of a Site Collection.
		/// </summary>
		SiteAdmin 
	}
}
