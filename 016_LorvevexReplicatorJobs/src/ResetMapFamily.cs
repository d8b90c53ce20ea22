/*
 * Resets every replication map in one map family, the repadm ResetMapFamily operation, by calling
 * ResetMap on the family's root map. The family comes either from a MapFamilyObject already set on
 * the instance or from the Url and MapFamily arguments resolved through MapBase.
 */
using System;
using System.Xml.XPath;
using Lorvevex.Replicator.Utilities;
using System.Data;
using Microsoft.SharePoint.Administration;
using Brabefen.Replicator.Interfaces;
using Lorvevex.Replicator.ReplicationMaps;


namespace Lorvevex.Replicator.Jobs
{
    [Serializable]
    public class ResetMapFamily : MapBase
    {
        public ResetMapFamily() { }

        public override string Name
        {
            get
            {
                return "Reset Map Family";
            }
        }

        public override string Description
        {
            get
            {
                string _desc = "Resets all the Replication Maps associated with " + Environment.NewLine;
                _desc += "the specified Url and Map Family, if specified." + Environment.NewLine + Environment.NewLine;
                _desc += "Url                   - Enter a Url to a Web Application, Site " + Environment.NewLine;
                _desc += "                        Collection or a Web Site." + Environment.NewLine;
                _desc += "MapFamily             - Enter a name for the Map Family." + Environment.NewLine;

                _desc += Environment.NewLine;
                _desc += "Example:" + Environment.NewLine;
                _desc += "repadm -o ResetMapFamily -Url http://localwebapplication -MapFamily 'Map Family Name'";

                return _desc;
            }
        }

        public override string Help
        {
            get
            {
                string _help = "Arguments:" + Environment.NewLine;
                _help += "\t\t-Url <Url>" + Environment.NewLine;
                _help += "\t\t-MapFamily <Map Family Name>" + Environment.NewLine;

                return _help;
            }
        }
        #region IReplicationOperation Members

        /// <summary>
        /// Does nothing at all unless isValidEdtion is true. A preset MapFamilyObject skips both
        /// base.Execute and the family-name check.
        /// </summary>
        public override void Execute()
        {
            if (isValidEdtion)
            {
                ReplicationMapFamily _mapFamily = null;
                try
                {
                    // Only in this path must the -MapFamily name be non-empty, and the family is
                    // looked up by getMapFamily(false) after base.Execute has resolved the
                    // arguments.
                    if (MapFamilyObject == null)
                    {
                        base.Execute();

                        if (MapFamily == string.Empty)
                        {
                            throw new Exception(ResourceText.GetString("ERR_MAP_FAMILY_REQUIRED"));
                        }
                        _mapFamily = getMapFamily(false);
                    }
                    else
                    {
                        _mapFamily = MapFamilyObject;
                    }

                    // Both paths can leave the family null, so the check covers a missing lookup
                    // result and a null preset alike.
                    if (_mapFamily == null)
                    {
                        throw new Exception(ResourceText.GetString("ERR_MAP_FAMILY_DOES_NOT_EXIST"));
                    }

                    // reset the map
                    ((ReplicationMap)_mapFamily.RootReplicationMap).ResetMap(true, true);
                }
                catch (Brabefen.Replicator.ReplicatorException ex)
                {
                    // ReplicatorException messages are printed to the console and the method
                    // returns normally. Other exceptions, including the ones thrown above,
                    // propagate to the caller.
                    Console.WriteLine(ex.Message);
                }
            }
        }
        #endregion
    }
}
