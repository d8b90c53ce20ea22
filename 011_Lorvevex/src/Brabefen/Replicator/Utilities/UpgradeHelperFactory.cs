using System;
using System.Linq;

namespace Brabefen.Replicator.Utilities
{
    /// <summary>
    /// Chooses which upgrade step, if any, runs for the version that was installed before the
    /// upgrade.
    /// </summary>
    static class UpgradeHelperFactory
    {
        static Version upgradeListMapsVersion = new Version(7, 3, 0, 0);

        /// <summary>
        /// Returns an upgrade helper given the pre upgrade version of the service.
        /// </summary>
        /// <param name="preUpgradeVersion">Internal Replicator version prior to the upgrade.
        /// If this is null then it is assumed that it is the first install.</param>
        /// <returns></returns>
        public static Interfaces.IUpgradeHelper GetUpgradeHelper(Version preUpgradeVersion)
        {
            //if the preUpgradeVersion is null then it is a fresh install
            if (preUpgradeVersion != null)
            {
                //The ListMaps were introduced in the replicator 7.3. The virtual maps introduced
                //a hierarchy of maps so the list maps don't inherit from the web map
                //so they didn't exist. The upgrade helper creates the list maps from
                //values stored in the Replication Object Lists (these may now be stored
                //as a preference list as list maps will let you change settings without 
                //changing scope).
                if (preUpgradeVersion < upgradeListMapsVersion)
                {
                    return new UpgradeHelper();
                }
            }
            
            // A null result means no upgrade work is needed, either on a fresh install or when the
            // old version is already at or above the threshold.
            return null;
        }
    }
}
