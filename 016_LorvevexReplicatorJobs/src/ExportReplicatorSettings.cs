using System;
using System.Collections;
using System.IO;

namespace Lorvevex.Replicator.Jobs
{
    /// <summary>
    /// Exports the replicator's settings of this farm (web applications, connections, map families
    /// and classifications) to an XML file, overwriting an earlier export.
    /// </summary>
    [Serializable]
    public class ExportReplicatorSettings
    {
        private string _fileName = Path.Combine(Path.GetTempPath(), "ReplicatorSettings.xml");

        public ExportReplicatorSettings()
        {
        }

        /// <summary>
        /// The file that the settings are written to.
        /// </summary>
        public string FileName
        {
            get { return _fileName; }
        }

        public void Execute()
        {
            using (Replicator rep = new Replicator())
            {
                rep.ExportSettings(_fileName, false, true, new Hashtable());
            }
        }
    }
}
