namespace Brabefen.Replicator
{
    /// <summary>Holds constants used within the Brabefen.Replicator classes.</summary>
    public static class Constants
    {
        /// <summary>
        /// The namespace of the farm settings export; its last path segment is the schema version
        /// an import is checked against. The same namespace the exported objects' settings use.
        /// </summary>
        public const string SCHEMA_IDENTIFIER = Lorvevex.Replicator.ExportableObjectBase.VERSIONNAMESPACE;

        /// <summary>Names of the replicator's XML serialization.</summary>
        public static class Xml
        {
            /// <summary>The namespace the replicator's own elements are written in (the one EntityBase uses).</summary>
            public const string ReplicatorV1Namespace = "urn:Brabefen-Replicator/1";
            /// <summary>The prefix conventionally given to <see cref="ReplicatorV1Namespace"/> (the one ViewEntity uses).</summary>
            public const string ReplicatorNamespacePrefix = "rep";
        }
    }
}
