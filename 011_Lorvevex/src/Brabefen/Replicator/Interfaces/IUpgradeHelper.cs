/*
 * Hooks that run before and after a database upgrade.
 */
namespace Brabefen.Replicator.Interfaces
{
    internal interface IUpgradeHelper
    {
        void PreDatabaseUpgrade();
        void PostDatabaseUpgrade();
    }
}
