/*
 * Changes an existing map family by reusing the parameters and lookup of AddMapFamily. The family
 * is either supplied directly through MapFamilyObject or looked up from Url and MapFamily with
 * getMapFamily(false). Enabled, Pause and MaxEventCount are written only when the caller set them,
 * then the family is saved with Update(false) and a telemetry event is recorded. A
 * ReplicatorException is printed to the console and not rethrown, while any other exception
 * reaches the caller.
 */
using System;
using Lorvevex.Replicator;
using Lorvevex.Replicator.Utilities;
using Lorvevex.Replicator.ReplicationMaps;
using Brabefen.Diagnostics;

namespace Lorvevex.Replicator.Jobs
{
    [Serializable]
    public class UpdateMapFamily : AddMapFamily
    {
        /// <summary>
        /// The flag separates "Pause not given" from "Pause False", so an update that leaves it out
        /// does not resume a paused family.
        /// </summary>
        protected Boolean pauseSet = false;
        protected Boolean _pause = false;
        public Boolean Pause
        {
            get { return _pause; }
            set { _pause = value; pauseSet = true; }
        }

        public override string Name
        {
            get { return "Update Map Family"; }
        }

        public override string Description
        {
            get
            {
                String buffer = "Update an existing Map Family with the specified settings." + Environment.NewLine;
                buffer += "Url                   - Enter a Url to a Web Application." + Environment.NewLine;
                buffer += "MapFamily             - Enter a name for the Map Family." + Environment.NewLine;
                buffer += "Enabled               - Enables or disables the specified map family. If you" + Environment.NewLine;
                buffer += "                        do not specify this value then the status of the map" + Environment.NewLine;
                buffer += "                        family will not change. (optional)" + Environment.NewLine;
                buffer += "MaxEventCount         - Specify the maximum number of events that will be" + Environment.NewLine;
                buffer += "                        included in a replication package. (optional)" + Environment.NewLine;
                buffer += "Pause                 - Pause or resume processing on the specified map family." + Environment.NewLine;
                buffer += Environment.NewLine;
                buffer += "Example:" + Environment.NewLine;
                buffer += "repadm -o UpdateMapFamily -Url http://localwebapplication" + Environment.NewLine;
                buffer += "       -MapFamily \"My Portal\" -Enabled False";
                return buffer;
            }
        }

        public override string Help
        {
            get
            {
                String buffer = "Arguments:" + Environment.NewLine;
                buffer += "\t-Url <Url>" + Environment.NewLine;
                buffer += "\t-MapFamily <Map Family Name>" + Environment.NewLine;
                buffer += "\t[-Enabled <True|False>]" + Environment.NewLine;
                return buffer;
            }
        }

        public override void Execute()
        {
            // When the license check fails, nothing is changed and no exception is thrown.
            if (isValidEdtion)
            {
            ReplicationMapFamily mapFamily = null;
            try
            {
                // A caller that supplies MapFamilyObject skips the Url and name checks and the
                // lookup.
                if (MapFamilyObject == null)
                {
                    if (_url == null)
                    {
                        throw new Exception("Url parameter is missing.");
                    }

                    if (MapFamily == String.Empty)
                        throw new Exception(ResourceText.GetString("ERR_MAP_FAMILY_REQUIRED"));

                    mapFamily = getMapFamily(false);
                }
                else
                    mapFamily = this.MapFamilyObject;

                if (mapFamily == null)
                    throw new Exception(ResourceText.GetString("ERR_MAP_FAMILY_DOES_NOT_EXIST"));

                if (_enabledSet)
                {
                    mapFamily.Enabled = _enabled;
                }
                if (pauseSet)
                    mapFamily.IsPaused = _pause;
                // MaxEventCount is written only when given, as Enabled and Pause are. A value
                // outside the Int16 range throws an OverflowException.
                if (_maxEventCountSet)
                    mapFamily.MaxEventCount = Convert.ToInt16(this.MaxEventCount);
                // Only the flagged values have been changed on the object when it is saved here.
                mapFamily.Update(false);

                // A family with no owner is reported as LogicalContainerType.Unknown, so the
                // telemetry call does not fail on a null owner.
                var ownerType = mapFamily.MapFamilyOwner != null ? mapFamily.MapFamilyOwner.LogicalContainerType : Brabefen.Entities.LogicalContainerType.Unknown;
                ReplicatorTelemetry.Configuration_MapFamilyUpdated(
                    mapFamily.Enabled,
                    ownerType.ToString(),
                    mapFamily.Classification.Name,
                    mapFamily.ScheduleType.ToString());

                Output.WriteVerbose("Map Family updated.");
            }
            catch (Brabefen.Replicator.ReplicatorException e)
            {
                // The job returns normally after printing, so callers see no failure for
                // replicator errors. The plain Exceptions thrown above are not caught here and
                // still propagate.
                Console.WriteLine(e.Message);
            }
            }
        }
    }
}
