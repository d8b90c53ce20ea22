/*
 * Holds the settings for one event controller. These are the event and sub-event ids and the
 * platform name and version it applies to. They also include the assembly and type names used to
 * locate its controller, operations and entity types, plus legacy event type and entity mapper
 * names.
 */
using System.Xml.Serialization;
using Lorvevex.Replicator.Serialization;
using Lorvevex.Replicator.Utilities;
using System.Data.SqlClient;
using System.Xml.Schema;
using Brabefen.Replicator.EntityMappers;

namespace Lorvevex.Replicator
{
        // available properties in the config
        public struct EventControllerInfo
        {
            /// <summary>
            /// As struct fields, values left unset default to 0 for the ints and to null for the
            /// strings.
            /// </summary>
            public int EventId;
            public int SubEventId;
            public string PlatformName;
            public string PlatformVersion;

            public string ControllerAssemblyName;
            public string ControllerTypeName;

            public string OperationsAssemblyName;
            public string OperationsTypeName;

            public string EntityAssemblyName;
            public string EntityTypeName;

            public string LegacyEventTypeName;
            public string EntityMapperTypeName;
        }
}
