namespace Brabefen.Replicator
{
    /// <summary>Holds constants used within the Brabefen.Replicator classes.</summary>
    public static class Constants
    {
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
