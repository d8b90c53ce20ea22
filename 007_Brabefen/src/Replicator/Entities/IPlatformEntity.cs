/*
 * Gives an entity one read-write slot that can hold any object, typed only as object.
 */
namespace Brabefen.Replicator.Entities
{
	public interface IPlatformEntity
	{
		object PlatformEntity
		{
			get;
			set;
		}
	}
}
