/*
 * Derives from ReplicatorWebEntity and adds nothing, inheriting all its behavior.
 */
namespace Brabefen.Replicator.Entities
{
	public class SiteLogoEntity : ReplicatorWebEntity
	{
	}
}
