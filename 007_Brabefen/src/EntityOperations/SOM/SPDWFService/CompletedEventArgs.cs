/*
 * Completion arguments for a web service proxy's asynchronous calls, one class per call, all of
 * the same shape. When a call ends, the proxy builds one from its raw results array, the exception
 * it raised (null on success), the cancelled flag and the caller's state object, and the base
 * class keeps the last three. The constructors are internal, so only this assembly creates these
 * objects, while handlers anywhere can read Error, Cancelled and UserState.
 */
using System;
using System.ComponentModel;

namespace Brabefen.EntityOperations.SOM.SPDWFService
{
	// The completion arguments that the event handler delegates of the WebPartPages web service
	// proxy (the files beside this one) take: each carries the call's results, its exception,
	// whether it was cancelled, and the caller's state.

	public class AddWebPartCompletedEventArgs : AsyncCompletedEventArgs
	{
		/// <summary>
		/// The call's return values as the proxy received them. Because the field is readonly, the
		/// reference is fixed at construction, but the array's elements can still change.
		/// </summary>
		private readonly object[] results;

		/// <summary>
		/// The base class stores exception, cancelled and userState as Error, Cancelled and
		/// UserState. Its protected RaiseExceptionIfNecessary throws TargetInvocationException
		/// wrapping Error when Error is set, and InvalidOperationException when Cancelled is true.
		/// </summary>
		internal AddWebPartCompletedEventArgs(object[] results, Exception exception, bool cancelled, object userState)
			: base(exception, cancelled, userState)
		{
			// Only the reference is stored, so whoever else holds the array sees the same
			// elements.
			this.results = results;
		}
	}

	/// <summary>
	/// Completion of an AddWebPartToZone call. It has the same members as the class above and
	/// differs only in type, so each completed event has its own argument class.
	/// </summary>
	public class AddWebPartToZoneCompletedEventArgs : AsyncCompletedEventArgs
	{
		private readonly object[] results;

		internal AddWebPartToZoneCompletedEventArgs(object[] results, Exception exception, bool cancelled, object userState)
			: base(exception, cancelled, userState)
		{
			this.results = results;
		}
	}

	/// <summary>
	/// Completion of an AssociateWorkflowMarkup call. An exception from the call arrives in Error
	/// rather than being thrown, so a handler checks Error before relying on results.
	/// </summary>
	public class AssociateWorkflowMarkupCompletedEventArgs : AsyncCompletedEventArgs
	{
		private readonly object[] results;

		internal AssociateWorkflowMarkupCompletedEventArgs(object[] results, Exception exception, bool cancelled, object userState)
			: base(exception, cancelled, userState)
		{
			this.results = results;
		}
	}

	/// <summary>
	/// Completion of a ConvertWebPartFormat call. A cancelled call still reaches the handler, with
	/// Cancelled set to true.
	/// </summary>
	public class ConvertWebPartFormatCompletedEventArgs : AsyncCompletedEventArgs
	{
		private readonly object[] results;

		internal ConvertWebPartFormatCompletedEventArgs(object[] results, Exception exception, bool cancelled, object userState)
			: base(exception, cancelled, userState)
		{
			this.results = results;
		}
	}

	/// <summary>
	/// Completion of an ExecuteProxyUpdates call. userState is the object the caller passed when
	/// starting the call, which lets concurrent calls be told apart.
	/// </summary>
	public class ExecuteProxyUpdatesCompletedEventArgs : AsyncCompletedEventArgs
	{
		private readonly object[] results;

		internal ExecuteProxyUpdatesCompletedEventArgs(object[] results, Exception exception, bool cancelled, object userState)
			: base(exception, cancelled, userState)
		{
			this.results = results;
		}
	}

	/// <summary>
	/// Completion of a FetchLegalWorkflowActions call, built from the same four values as every
	/// class here.
	/// </summary>
	public class FetchLegalWorkflowActionsCompletedEventArgs : AsyncCompletedEventArgs
	{
		private readonly object[] results;

		internal FetchLegalWorkflowActionsCompletedEventArgs(object[] results, Exception exception, bool cancelled, object userState)
			: base(exception, cancelled, userState)
		{
			this.results = results;
		}
	}

	/// <summary>
	/// Completion of a GetAssemblyMetaData call.
	/// </summary>
	public class GetAssemblyMetaDataCompletedEventArgs : AsyncCompletedEventArgs
	{
		private readonly object[] results;

		internal GetAssemblyMetaDataCompletedEventArgs(object[] results, Exception exception, bool cancelled, object userState)
			: base(exception, cancelled, userState)
		{
			this.results = results;
		}
	}

	/// <summary>
	/// Completion of a GetBindingResourceData call.
	/// </summary>
	public class GetBindingResourceDataCompletedEventArgs : AsyncCompletedEventArgs
	{
		private readonly object[] results;

		internal GetBindingResourceDataCompletedEventArgs(object[] results, Exception exception, bool cancelled, object userState)
			: base(exception, cancelled, userState)
		{
			this.results = results;
		}
	}

	/// <summary>
	/// Completion of a GetCustomControlList call.
	/// </summary>
	public class GetCustomControlListCompletedEventArgs : AsyncCompletedEventArgs
	{
		private readonly object[] results;

		internal GetCustomControlListCompletedEventArgs(object[] results, Exception exception, bool cancelled, object userState)
			: base(exception, cancelled, userState)
		{
			this.results = results;
		}
	}

	/// <summary>
	/// Completion of a GetDataFromDataSourceControl call.
	/// </summary>
	public class GetDataFromDataSourceControlCompletedEventArgs : AsyncCompletedEventArgs
	{
		private readonly object[] results;

		internal GetDataFromDataSourceControlCompletedEventArgs(object[] results, Exception exception, bool cancelled, object userState)
			: base(exception, cancelled, userState)
		{
			this.results = results;
		}
	}

	/// <summary>
	/// Completion of a GetExpandedListViewXml call.
	/// </summary>
	public class GetExpandedListViewXmlCompletedEventArgs : AsyncCompletedEventArgs
	{
		private readonly object[] results;

		internal GetExpandedListViewXmlCompletedEventArgs(object[] results, Exception exception, bool cancelled, object userState)
			: base(exception, cancelled, userState)
		{
			this.results = results;
		}
	}

	/// <summary>
	/// Completion of a GetFormCapabilityFromDataSourceControl call.
	/// </summary>
	public class GetFormCapabilityFromDataSourceControlCompletedEventArgs : AsyncCompletedEventArgs
	{
		private readonly object[] results;

		internal GetFormCapabilityFromDataSourceControlCompletedEventArgs(object[] results, Exception exception, bool cancelled, object userState)
			: base(exception, cancelled, userState)
		{
			this.results = results;
		}
	}

	/// <summary>
	/// Completion of a GetSafeAssemblyInfo call.
	/// </summary>
	public class GetSafeAssemblyInfoCompletedEventArgs : AsyncCompletedEventArgs
	{
		private readonly object[] results;

		internal GetSafeAssemblyInfoCompletedEventArgs(object[] results, Exception exception, bool cancelled, object userState)
			: base(exception, cancelled, userState)
		{
			this.results = results;
		}
	}

	/// <summary>
	/// Completion of a GetWebPart2 call. It is a separate type from GetWebPartCompletedEventArgs
	/// below, so handlers for the two calls cannot be swapped.
	/// </summary>
	public class GetWebPart2CompletedEventArgs : AsyncCompletedEventArgs
	{
		private readonly object[] results;

		internal GetWebPart2CompletedEventArgs(object[] results, Exception exception, bool cancelled, object userState)
			: base(exception, cancelled, userState)
		{
			this.results = results;
		}
	}

	/// <summary>
	/// Completion of a GetWebPart call.
	/// </summary>
	public class GetWebPartCompletedEventArgs : AsyncCompletedEventArgs
	{
		private readonly object[] results;

		internal GetWebPartCompletedEventArgs(object[] results, Exception exception, bool cancelled, object userState)
			: base(exception, cancelled, userState)
		{
			this.results = results;
		}
	}

	/// <summary>
	/// Completion of a GetWebPartCrossPageCompatibility call.
	/// </summary>
	public class GetWebPartCrossPageCompatibilityCompletedEventArgs : AsyncCompletedEventArgs
	{
		private readonly object[] results;

		internal GetWebPartCrossPageCompatibilityCompletedEventArgs(object[] results, Exception exception, bool cancelled, object userState)
			: base(exception, cancelled, userState)
		{
			this.results = results;
		}
	}

	/// <summary>
	/// Completion of a GetWebPartPage call.
	/// </summary>
	public class GetWebPartPageCompletedEventArgs : AsyncCompletedEventArgs
	{
		private readonly object[] results;

		internal GetWebPartPageCompletedEventArgs(object[] results, Exception exception, bool cancelled, object userState)
			: base(exception, cancelled, userState)
		{
			this.results = results;
		}
	}

	/// <summary>
	/// Completion of a GetWebPartPageConnectionInfo call.
	/// </summary>
	public class GetWebPartPageConnectionInfoCompletedEventArgs : AsyncCompletedEventArgs
	{
		private readonly object[] results;

		internal GetWebPartPageConnectionInfoCompletedEventArgs(object[] results, Exception exception, bool cancelled, object userState)
			: base(exception, cancelled, userState)
		{
			this.results = results;
		}
	}

	/// <summary>
	/// Completion of a GetWebPartPageDocument call.
	/// </summary>
	public class GetWebPartPageDocumentCompletedEventArgs : AsyncCompletedEventArgs
	{
		private readonly object[] results;

		internal GetWebPartPageDocumentCompletedEventArgs(object[] results, Exception exception, bool cancelled, object userState)
			: base(exception, cancelled, userState)
		{
			this.results = results;
		}
	}

	/// <summary>
	/// Completion of a GetWebPartProperties2 call. Like GetWebPart2, it keeps its own type apart
	/// from the call without the suffix.
	/// </summary>
	public class GetWebPartProperties2CompletedEventArgs : AsyncCompletedEventArgs
	{
		private readonly object[] results;

		internal GetWebPartProperties2CompletedEventArgs(object[] results, Exception exception, bool cancelled, object userState)
			: base(exception, cancelled, userState)
		{
			this.results = results;
		}
	}

	/// <summary>
	/// Completion of a GetWebPartProperties call.
	/// </summary>
	public class GetWebPartPropertiesCompletedEventArgs : AsyncCompletedEventArgs
	{
		private readonly object[] results;

		internal GetWebPartPropertiesCompletedEventArgs(object[] results, Exception exception, bool cancelled, object userState)
			: base(exception, cancelled, userState)
		{
			this.results = results;
		}
	}

	/// <summary>
	/// Completion of a GetXmlDataFromDataSource call.
	/// </summary>
	public class GetXmlDataFromDataSourceCompletedEventArgs : AsyncCompletedEventArgs
	{
		private readonly object[] results;

		internal GetXmlDataFromDataSourceCompletedEventArgs(object[] results, Exception exception, bool cancelled, object userState)
			: base(exception, cancelled, userState)
		{
			this.results = results;
		}
	}

	/// <summary>
	/// Completion of a RemoveWorkflowAssociation call. An error or cancellation is reported through
	/// the base class, as for every call here.
	/// </summary>
	public class RemoveWorkflowAssociationCompletedEventArgs : AsyncCompletedEventArgs
	{
		private readonly object[] results;

		internal RemoveWorkflowAssociationCompletedEventArgs(object[] results, Exception exception, bool cancelled, object userState)
			: base(exception, cancelled, userState)
		{
			this.results = results;
		}
	}

	/// <summary>
	/// Completion of a RenderWebPartForEdit call.
	/// </summary>
	public class RenderWebPartForEditCompletedEventArgs : AsyncCompletedEventArgs
	{
		private readonly object[] results;

		internal RenderWebPartForEditCompletedEventArgs(object[] results, Exception exception, bool cancelled, object userState)
			: base(exception, cancelled, userState)
		{
			this.results = results;
		}
	}

	/// <summary>
	/// Completion of a ValidateWorkflowMarkupAndCreateSupportObjects call, the last of the proxy's
	/// completion types. Like the others, it only stores what the proxy passes in.
	/// </summary>
	public class ValidateWorkflowMarkupAndCreateSupportObjectsCompletedEventArgs : AsyncCompletedEventArgs
	{
		private readonly object[] results;

		internal ValidateWorkflowMarkupAndCreateSupportObjectsCompletedEventArgs(object[] results, Exception exception, bool cancelled, object userState)
			: base(exception, cancelled, userState)
		{
			this.results = results;
		}
	}
}
