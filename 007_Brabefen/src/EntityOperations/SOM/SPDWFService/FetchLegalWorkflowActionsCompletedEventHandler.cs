using System.CodeDom.Compiler;
using System.Web.Services;

namespace Brabefen.EntityOperations.SOM.SPDWFService
{
	[GeneratedCode("System.Web.Services", "4.6.1087.0")]
	public delegate void FetchLegalWorkflowActionsCompletedEventHandler(object sender, FetchLegalWorkflowActionsCompletedEventArgs e);
}
