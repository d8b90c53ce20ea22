using System.Web;

namespace Lorvevex.Replicator.WebUICommon 
{
	/// <summary>
	/// All post processing types needed by Replicator configuration pages for dialog boxes.
	/// </summary>
	public enum PostDestinationType
	{
		///<summary>Redirect back to page sent in query string</summary>
		ReferringUrl,
		/// <summary>Close the dialog box</summary>
		CloseDialog,
		/// <summary>Redirect to the specified page</summary>
		SpecificPage
	}
}
