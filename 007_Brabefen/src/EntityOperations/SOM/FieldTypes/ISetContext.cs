/*
 * Lets a caller hand a connection, an untyped context object and an operation host to an
 * implementer in one call.
 */
using Brabefen.Connections;

namespace Brabefen.EntityOperations.SOM.FieldTypes
{
	public interface ISetContext
	{
		void SetContext(IConnection Connection, object Context, IEntityOperationHost OperationsHost);
	}
}
