/*
 * Holds the General configuration section and the static execution tracing. XmlSerializer fills
 * the public fields from same-named attributes of a General element, and a field keeps its
 * initializer when its attribute is absent; ReplicatorSettings then calls ValidateSettings. The
 * static part writes one comma-separated line per TraceExecution call. Each line combines a
 * per-load session Guid, the local time and the thread name with thread-local values that callers
 * set beforehand through SetThreadName, IncrementSessionId, SetWAContext and the context-id stack
 * methods. Every TraceExecution overload funnels into the five-argument one.
 */
using System;
using System.Text;
using System.Threading;
using System.Xml.Serialization;
using System.Diagnostics;
using System.Collections.Generic;

namespace Lorvevex.Replicator.Utilities
{
    /// <summary>
    /// XmlSerializer ignores the static members and the getter-only FileIOChunkSizeInBytes, so only
    /// the instance fields map to attributes; the element must be named exactly General.
    /// </summary>
    [XmlRoot("General")]
    public class GeneralSettings
    {
        #region Properties

        /// <summary>
        /// Each DataType must fit its field's C# type. If any attribute's text does not parse, for
        /// example EngineStatusCheckInterval="abc", Deserialize throws and ReplicatorSettings
        /// swallows the error, so every field of this section reverts to its initializer, not just
        /// the bad one.
        /// </summary>
        [XmlAttributeAttribute(DataType = "int", AttributeName = "EngineStatusCheckInterval")]
        public int EngineStatusCheckInterval = 60000;

        [XmlAttributeAttribute(DataType = "int", AttributeName = "EnginePingTolerance")]
        public int EnginePingTolerance = 60000;

        [XmlAttributeAttribute(DataType = "int", AttributeName = "SchedulerThreadSleepTime")]
        public int SchedulerThreadSleepTime = 2000;

        [XmlAttributeAttribute(DataType = "boolean", AttributeName = "EnableZipFileFormatOptimizationProcessing")]
        public bool EnableZipFileFormatOptimizationProcessing = true;

        /// <summary>
        /// Stored as a short, so the attribute must lie between -32768 and 32767 or the section
        /// fails to load.
        /// </summary>
        [XmlAttributeAttribute(DataType = "short", AttributeName = "DocxRezipCompressionLevel")]
        public short DocxRezipCompressionLevel = 1;

        [XmlAttributeAttribute(DataType = "int", AttributeName = "PackageConfirmationThreshold")]
        public int PackageConfirmationThreshold = 30;

        [XmlAttributeAttribute(DataType = "int", AttributeName = "RetrievePackageRetryLimit")]
        public int RetrievePackageRetryLimit = 10;

        [XmlAttributeAttribute(DataType = "boolean", AttributeName = "RetryPackageWithErrors")]
        public bool RetryPackageWithErrors = true;

        /// <summary>
        /// The value includes the leading dot; any string is accepted.
        /// </summary>
        [XmlAttributeAttribute(DataType = "string", AttributeName = "QueueItemExtension")]
        public string QueueItemExtension = ".zip";

        [XmlAttributeAttribute(DataType = "boolean", AttributeName = "SkipFileCRCCheck")]
        public bool SkipFileCRCCheck = true;

        [XmlAttributeAttribute(DataType = "boolean", AttributeName = "FailOnMissingRemoteURL")]
        public bool FailOnMissingRemoteURL = true;

        [XmlAttributeAttribute(DataType = "boolean", AttributeName = "LogSQLErrors")]
        public bool LogSQLErrors = false;

        [XmlAttributeAttribute(DataType = "int", AttributeName = "WebServiceTimeout")]
        public int WebServiceTimeout = 120000;

        [XmlAttributeAttribute(DataType = "boolean", AttributeName = "ReplicateReadOnlyFields")]
        public bool ReplicateReadOnlyFields = false;

        [XmlAttributeAttribute(DataType = "int", AttributeName = "RepositoryContactTimeout")]
        public int RepositoryContactTimeout = 60;

        [XmlAttributeAttribute(DataType = "int", AttributeName = "DatabaseCreationTimeout")]
        public int DatabaseCreationTimeout = 300000;

        [XmlAttributeAttribute(DataType = "int", AttributeName = "ServerMaxProcessingTime")]
        public int ServerMaxProcessingTime = 120000;

        [XmlAttributeAttribute(DataType = "boolean", AttributeName = "CreateDatabaseIfMissing")]
        public bool CreateDatabaseIfMissing = true;

        /// <summary>
        /// An unsignedInt, so a negative attribute value makes the whole section fail to load.
        /// </summary>
        [XmlAttributeAttribute(DataType = "unsignedInt", AttributeName = "MinimumDiskSystemDiskSpace")]
        public uint MinimumDiskSystemDiskSpace = 2048;

        [XmlAttributeAttribute(DataType = "int", AttributeName = "TransportJobStatusRefreshInterval")]
        public int TransportJobStatusRefreshInterval = 300000;

        [XmlAttributeAttribute(DataType = "int", AttributeName = "InboundQueueItemLookAhead")]
        public int InboundQueueItemLookAhead = 10;

        [XmlAttributeAttribute(DataType = "int", AttributeName = "OutboundQueueItemLookAhead")]
        public int OutboundQueueItemLookAhead = 10;

        [XmlAttributeAttribute(DataType = "boolean", AttributeName = "CompleteWorkListMode")]
        public bool CompleteWorkListMode = false;

        [XmlAttributeAttribute(DataType = "int", AttributeName = "MatchEventInterval")]
        public int MatchEventInterval = 4000;

        [XmlAttributeAttribute(DataType = "int", AttributeName = "PackageCreationInterval")]
        public int PackageCreationInterval = 4000;

        [XmlAttributeAttribute(DataType = "int", AttributeName = "MovePackagesInterval")]
        public int MovePackagesInterval = 4000;

        [XmlAttributeAttribute(DataType = "int", AttributeName = "ProcessPackagesInterval")]
        public int ProcessPackagesInterval = 4000;

        /// <summary>
        /// After loading, ValidateSettings clamps this value into the range 1..30000.
        /// </summary>
        [XmlAttributeAttribute(DataType = "int", AttributeName = "MinProcessTime")]
        public int MinProcessTime = 5000;

        [XmlAttributeAttribute(DataType = "int", AttributeName = "PackageConnectionUpdateInterval")]
        public int PackageConnectionUpdateInterval = 5000;

        /// <summary>
        /// Stored as a short, so values above 32767 fail to parse.
        /// </summary>
        [XmlAttributeAttribute(DataType = "short", AttributeName = "MaxPackageEventCount")]
        public short MaxPackageEventCount = 25;

        [XmlAttributeAttribute(DataType = "boolean", AttributeName = "DisableReplicatorKeys")]
        public bool DisableReplicatorKeys = false;

        [XmlAttributeAttribute(DataType = "int", AttributeName = "TransportJobUpdateInterval")]
        public int TransportJobUpdateInterval = 60000;

        [XmlAttributeAttribute(DataType = "int", AttributeName = "KPIProcessingJobInterval")]
        public int KPIProcessingJobInterval = 300000;

        [XmlAttributeAttribute(DataType = "int", AttributeName = "KPIPushToMonitorInterval")]
        public int KPIPushToMonitorInterval = 350000;

        [XmlAttributeAttribute(DataType = "int", AttributeName = "KPIReplicationSchedulingJobInterval")]
        public int KPIReplicationSchedulingJobInterval = 1800000;

        [XmlAttributeAttribute(DataType = "int", AttributeName = "SFTPPreProcessInterval")]
        public int SFTPPreProcessInterval = 30000;

        [XmlAttributeAttribute(DataType = "int", AttributeName = "SFTPServerInterval")]
        public int SFTPServerInterval = 60000;

        [XmlAttributeAttribute(DataType = "int", AttributeName = "TransportLogInterpreterInterval")]
        public int TransportLogInterpreterInterval = 30000;

        [XmlAttributeAttribute(DataType = "int", AttributeName = "LookForChangesInterval")]
        public int LookForChangesInterval = 4000;

        [XmlAttributeAttribute(DataType = "int", AttributeName = "FetchEventsFromMCSInterval")]
        public int FetchEventsFromMCSInterval = 4000;

        [XmlAttributeAttribute(DataType = "int", AttributeName = "MaxEventCountToFetchFromMCS")]
        public int MaxEventCountToFetchFromMCS = 50;

        [XmlAttributeAttribute(DataType = "short", AttributeName = "CleanCancelledPackagesThreshold")]
        public short CleanCancelledPackagesThreshold = 5;

        [XmlAttributeAttribute(DataType = "boolean", AttributeName = "RestartOnSQLCommunicationError")]
        public bool RestartOnSQLCommunicationError = true;

        [XmlAttributeAttribute(DataType = "boolean", AttributeName = "UpdateListItemsOnSystemUpdate")]
        public bool UpdateListItemsOnSystemUpdate = true;

        [XmlAttributeAttribute(DataType = "int", AttributeName = "MaxWorkflowTaskWaitTime")]
        public int MaxWorkflowTaskWaitTime = 10000;

        [XmlAttributeAttribute(DataType = "int", AttributeName = "SiteTemplateMatchingThreshold")]
        public int SiteTemplateMatchingThreshold = 60000;

        [XmlAttributeAttribute(DataType = "boolean", AttributeName = "SiteTemplateMatching")]
        public bool SiteTemplateMatching = true;

        [XmlAttributeAttribute(DataType = "int", AttributeName = "NoWorkPause")]
        public int NoWorkPause = 5000;

        [XmlAttributeAttribute(DataType = "int", AttributeName = "EntityCreateThreshold")]
        public int EntityCreateThreshold = 10000;

        [XmlAttributeAttribute(DataType = "int", AttributeName = "ListCreateThreshold")]
        public int ListCreateThreshold = 2500;

        [XmlAttributeAttribute(DataType = "int", AttributeName = "AdaptivePackagConnectionWaitTime")]
        public int AdaptivePackagConnectionWaitTime = 30000;

        [XmlAttributeAttribute(DataType = "int", AttributeName = "PackageConnectionRetyWait")]
        public int PackageConnectionRetyWait = 120000;

        [XmlAttributeAttribute(DataType = "boolean", AttributeName = "InboundFileFormatValidation")]
        public bool InboundFileFormatValidation = false;

        [XmlAttributeAttribute(DataType = "boolean", AttributeName = "SearchForUniqueTextColumn")]
        public bool SearchForUniqueTextColumn = true;

        /// <summary>
        /// Free text; this class does not check it against any list of modes.
        /// </summary>
        [XmlAttributeAttribute(DataType = "string", AttributeName = "AuthenticationMode")]
        public string AuthenticationMode = "Windows";
    
        /// <summary>
        /// With the initializers, the Minimal wait (3600000) is sixty times the Normal one (60000).
        /// </summary>
        [XmlAttributeAttribute(DataType = "int", AttributeName = "RemotePackageStatusUpdateWaitTimeMinimal")]
        public int RemotePackageStatusUpdateWaitTimeMinimal = 3600000;

        [XmlAttributeAttribute(DataType = "int", AttributeName = "RemotePackageStatusUpdateWaitTimeNormal")]
        public int RemotePackageStatusUpdateWaitTimeNormal = 60000;

        [XmlAttributeAttribute(DataType = "int", AttributeName = "MinutesUntilOrphanedThreshold")]
        public int MinutesUntilOrphanedThreshold = 10;

        /// <summary>
        /// FileIOChunkSizeInBytes reads this value in mebibyte units, so the default 4 becomes 4 *
        /// 1024 * 1024 = 4194304.
        /// </summary>
        [XmlAttributeAttribute(DataType = "int", AttributeName = "FileIOChunkSize")]
        public int FileIOChunkSize = 4;
        /// <summary>
        /// Computed in int arithmetic on each read; the product fits in an int only while
        /// FileIOChunkSize stays at or below 2047, because 2048 * 1048576 equals 2^31.
        /// </summary>
        public int FileIOChunkSizeInBytes { get { return FileIOChunkSize * 1024 * 1024; } }

        [XmlAttributeAttribute(DataType = "boolean", AttributeName = "UseConnectionPooling")]
        public bool UseConnectionPooling = true;

        [XmlAttributeAttribute(DataType = "int", AttributeName = "MaxPackageProcessingTime")]
        public int MaxPackageProcessingTime = 300;

        [XmlAttributeAttribute(DataType = "int", AttributeName = "SqlConnectionTimeout")]
        public int SqlConnectionTimeout = 300;

        [XmlAttributeAttribute(DataType = "int", AttributeName = "SqlCommandTimeout")]
        public int SqlCommandTimeout = 300;

        /// <summary>
        /// Free text that is not validated here; the default is FastestFirst.
        /// </summary>
        [XmlAttributeAttribute(DataType = "string", AttributeName = "PackageNotificationOrder")]
        public string PackageNotificationOrder = "FastestFirst";

        [XmlAttributeAttribute(DataType = "int", AttributeName = "PerformanceProbeInterval")]
        public int PerformanceProbeInterval = 720;

        [XmlAttributeAttribute(DataType = "int", AttributeName = "CleanOrphanDiskPackages")]
        public int CleanOrphanDiskPackages = 64800000;

        [XmlAttributeAttribute(DataType = "int", AttributeName = "InboundPackageCreationConnectionThreshold")]
        public int InboundPackageCreationConnectionThreshold = 120;

        [XmlAttributeAttribute(DataType = "int", AttributeName = "ClearWindowSize")]
        public int ClearWindowSize = 1000;

        [XmlAttributeAttribute(DataType = "boolean", AttributeName = "RunConnectionUpdatesMultithreaded")]
        public bool RunConnectionUpdatesMultithreaded = true;

        #endregion

        #region Tracing Methods

        /// <summary>
        /// SourceLevels.All is -1 as an int, so it would fail every &gt;= test, and the explicit
        /// All check covers that case. Example: at Warning (7), 7 &gt;= Error (3) gives true.
        /// </summary>
        public static bool TraceError
        {
            get { return ExecutionTraceSource.Switch.Level == SourceLevels.All || (ExecutionTraceSource.Switch.Level >= SourceLevels.Error); }
        }
        public static bool TraceInfo
        {
            // Same pattern as TraceError: at Warning (7), 7 >= Information (15) is false, so
            // TraceInfo is false while TraceError is true.
            get { return ExecutionTraceSource.Switch.Level == SourceLevels.All || (ExecutionTraceSource.Switch.Level >= SourceLevels.Information); }
        }
        public static bool TraceVerbose
        {
            // True only for exactly Verbose or All; a level that combines Verbose with
            // ActivityTracing matches neither test and gives false.
            get { return ExecutionTraceSource.Switch.Level == SourceLevels.All || (ExecutionTraceSource.Switch.Level == SourceLevels.Verbose); }
        }

        /// <summary>
        /// One Guid per load of this class, written first on every trace line so that lines from
        /// the same run can be grouped.
        /// </summary>
        static Guid _traceSessionId = Guid.NewGuid();
        /// <summary>
        /// A public, assignable static field. The switch level that TraceError, TraceInfo and
        /// TraceVerbose read, and the listeners that receive each line, come from this source as
        /// configured for the application.
        /// </summary>
        public static TraceSource ExecutionTraceSource = new TraceSource("Brabefen Replicator");


        /// <summary>
        /// Because these fields are ThreadStatic, their initializers run only on the thread that
        /// initializes the class. On every other thread the strings start as null, the id as 0 and
        /// the stack as null until they are set.
        /// </summary>
        [ThreadStatic]
        static string _threadWAContext = string.Empty;
        [ThreadStatic]
        static string _threadSessionName = string.Empty;
        [ThreadStatic]
        static long _threadSessionId = 0;
        /// <summary>
        /// Holds nested context ids; only the top one appears in a trace line.
        /// </summary>
        [ThreadStatic]
        static Stack<string> _threadContextId = new Stack<string>();

        /// <summary>
        /// Sets the SessionName which will appear as an associated context in the logging process.
        /// </summary>
        /// <param name="SessionName"></param>
        public static void SetThreadName(string SessionName)
        {
            // Also restarts the session id at 0 once it has reached long.MaxValue, so the next
            // IncrementSessionId yields 1.
            _threadSessionName = SessionName;
            if (_threadSessionId == long.MaxValue)
                _threadSessionId = 0;
        }
        /// <summary>
        /// Increases the associated thread id which appears as a context id within the logging process.
        /// </summary>
        /// <remarks>This will increase to the long maximum (long.MaxValue - 1...reset to 0) by design.</remarks>
        public static void IncrementSessionId()
        {
            // Increments in the default unchecked context, so stepping past long.MaxValue without
            // a SetThreadName call in between wraps to long.MinValue; an id of 0 or below leaves
            // the session field empty in trace lines.
            _threadSessionId++;
        }
        /// <summary>
        /// Sets the current thread id number 
        /// </summary>
        /// <remarks>This parameter should come from outside the class and can be used as a way of giving another thread a work unit's id number</remarks>
        public static long ThreadSessionId
        {
            get { return _threadSessionId; }
            set { _threadSessionId = value; }
        }

        /// <summary>
        /// This can be set as a way of giving a Replicator Agent ID to parts of the codebase outside the WorkerAgent code.
        /// </summary>
        /// <param name="WAName"></param>
        public static void SetWAContext(string WAName)
        {
            // Stored per thread and written as its own column in every trace line from this
            // thread.
            _threadWAContext = WAName;
        }
        /// <summary>
        /// Used to push a context id onto the stack. This is generally used to set up a method call for enhanced logging.
        /// </summary>
        /// <param name="ContextId">The Context Id to get pushed onto the stack.</param>
        public static void PushThreadContextId(string ContextId)
        {
            // The stack is null on any thread other than the one that ran the static initializer,
            // so it is created here on the first push.
            if (_threadContextId == null )
                _threadContextId = new Stack<string>();

            _threadContextId.Push(ContextId);

        }
        /// <summary>
        /// Used to pop the topmost context id from the stack. This should occur at the end of a method that has called a previous context push.
        /// </summary>
        public static void PopThreadContextId()
        {
            // Stack.Pop throws on an empty stack, so the count test turns an unmatched pop into a
            // no-op.
            if (_threadContextId != null && _threadContextId.Count > 0)
                _threadContextId.Pop();
        }
        /// <summary>
        /// Erases/Clears the context id stack.
        /// </summary>
        public static void ClearThreadContextId()
        {
            // Empties the stack but keeps the object; does nothing while the stack is still null.
            if (_threadContextId != null)
                _threadContextId.Clear();
        }

        /// <summary>
        /// Quotes a CSV field: when the text holds a comma, a double quote, CR or LF, it is wrapped
        /// in double quotes and every inner double quote is doubled, so a"b,c becomes "a""b,c". A
        /// null argument throws NullReferenceException.
        /// </summary>
        static public string EscapeString(string str)
        {
            if (str.Contains(",") || str.Contains("\"") || str.Contains("\r") || str.Contains("\n"))
            {
                StringBuilder sb = new StringBuilder();
                sb.Append("\"");
                foreach (char nextChar in str)
                {
                    sb.Append(nextChar);
                    if (nextChar == '"')
                        sb.Append("\"");
                }
                sb.Append("\"");
                return sb.ToString();
            }

            // Text without those characters is returned as the same instance, unquoted.
            return str;
        }

        #region TraceExecution Overloads
        public static void TraceExecution(string Location, string Action)
        {
            // The shorter overloads pass empty strings for the missing fields and end in the
            // five-argument version.
            TraceExecution(Location, Action, string.Empty);
        }

        public static void TraceExecution(string Location, string Action, string Details)
        {
            TraceExecution(Location, Action, Details, string.Empty);
        }

        /// <summary>
        /// The first value is the action; the others are written, comma-separated, as the details.
        /// </summary>
        public static void TraceExecution(string Location, object[] Values)
        {
            // Example: {"Start", 5, "x"} gives action "Start" and details "5, x", which
            // EscapeString later quotes because of the comma; a null or empty array gives an empty
            // action and empty details.
            string action = (Values != null && Values.Length > 0) ? Convert.ToString(Values[0]) : string.Empty;
            string details = string.Empty;
            for (int i = 1; Values != null && i < Values.Length; i++)
                details += (i > 1 ? ", " : string.Empty) + Convert.ToString(Values[i]);
            TraceExecution(Location, action, details);
        }

        /// <summary>
        /// A call with a string third argument binds to the Details overload at compile time, not
        /// to this one; to fill the item id, pass a value typed as object.
        /// </summary>
        public static void TraceExecution(string Location, string Action, object ItemID)
        {
            TraceExecution(Location, Action, string.Empty, ItemID);
        }

        public static void TraceExecution(string Location, string Action, string Details, object ItemID)
        {
            TraceExecution(Location, Action, Details, ItemID, string.Empty);
        }

        /// <summary>
        /// Builds one line of twelve comma-terminated fields: trace Guid, time, thread name,
        /// session id, WA context, session name, top context id, location, action, item id, details
        /// and event type id, so each line ends with a comma.
        /// </summary>
        public static void TraceExecution(string Location, string Action, string Details, object ItemID, object EventTypeID )
        {
            // Any exception, such as a null Location or Action reaching EscapeString, drops this
            // line silently instead of reaching the caller.
            try
            {
                StringBuilder sb = new StringBuilder();
                // The leading space becomes part of the first field.
                sb.AppendFormat(" {0},", _traceSessionId);
                // Local time to the millisecond with a two-digit year; the format contains no
                // commas, so it is not escaped.
                sb.AppendFormat("{0},", DateTime.Now.ToString("yy-MM-dd HH:mm:ss.fff"));
                // An unnamed thread has a null Name, which AppendFormat writes as an empty field.
                sb.AppendFormat("{0},", Thread.CurrentThread.Name);
                // Ids of 0 or below, including the unset default, leave the field empty.
                if (_threadSessionId > 0)
                    sb.AppendFormat("{0},", _threadSessionId);
                else
                    sb.AppendFormat(",");

                sb.AppendFormat("{0},", _threadWAContext);

                sb.AppendFormat("{0},", _threadSessionName);
                // Only the innermost pushed context id is written.
                if (_threadContextId != null && _threadContextId.Count > 0)
                    sb.AppendFormat("{0},", _threadContextId.Peek());
                else
                    sb.AppendFormat("{0},", string.Empty);

                sb.AppendFormat("{0},", EscapeString(Location));
                sb.AppendFormat("{0},", EscapeString(Action));
                // ItemID is converted with ToString before escaping; a null ItemID gives an empty
                // field.
                if (ItemID != null)
                    sb.AppendFormat("{0},", EscapeString(ItemID.ToString()));
                else
                    sb.AppendFormat(",");
                // Details is null only when a caller passes null explicitly; the overloads pass
                // string.Empty.
                if (Details != null)
                    sb.AppendFormat("{0},", EscapeString(Details));
                else
                    sb.AppendFormat(",");

                if (Details != null && Details.IndexOf(",") > -1)
                    Details = "\"" + Details + "\"";
                
                // Only callers of this five-argument overload can set this field; the shorter
                // overloads pass string.Empty.
                if (EventTypeID != null)
                    sb.AppendFormat("{0},", EscapeString(EventTypeID.ToString()));
                else
                    sb.AppendFormat(",");
                    

                // TraceEvent rather than TraceInformation, which Mono's System.dll turns into a no-op.
                ExecutionTraceSource.TraceEvent(TraceEventType.Information, 0, sb.ToString());

            }
            catch { }
        }

        #endregion

        /// <summary>
        /// Keeps MinProcessTime within 1..30000: 45000 becomes 30000, while 0 or a negative value
        /// is reset to the 5000 default rather than to the lower bound.
        /// </summary>
        public void ValidateSettings()
        {
            if (MinProcessTime > 30000)
            {
                MinProcessTime = 30000;
            }
            if (MinProcessTime < 1)
            {
                MinProcessTime = 5000;
            }
        }

        #endregion
    }
}
