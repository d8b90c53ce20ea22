/*
 * Builds the replicator's exception type and its logging. Flags chosen at construction (level,
 * stack dump, retry, error number) travel with the exception. The static LogException overloads
 * each fill in defaults and hand off to the next, down to the seven-argument overload. That
 * overload composes one text block and writes it to the "Brabefen Replicator" event log, if the
 * event source can be readied. If the event log write fails, a line goes to a local text file
 * instead. The same block is also traced when error tracing is on. Installing and removing the
 * event sources and the log are separate static calls.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Runtime.Serialization;
using System.Security.Principal;
using Brabefen.Replicator.Utilities;

namespace Brabefen.Connections.SOM
{
    [Serializable]
    public class BrabefenException : ApplicationException
    {
        /// <summary>
        /// The event source used when a caller names none, and the name of the custom log that
        /// every source is registered under.
        /// </summary>
        private const string EVENT_SOURCE_NAME = "Brabefen Replicator";
        private const string EVENT_LOG_NAME = "Brabefen Replicator";

        private bool _retryAllowed;
        private bool _logError;
        private Level _exceptionLevel;
        private ErrorNumber _errorNumber;
        /// <summary>
        /// Starts true, so constructors that do not touch it keep stack dumps on; _logError starts
        /// false, and the level starts at Error because that is the enum's zero value.
        /// </summary>
        private bool _dumpStack = true;

        /// <summary>
        /// Every source name that RemoveReplicatorEventLog deletes; InstallEventLogSources creates
        /// only the last three of these.
        /// </summary>
        private static string[] EventLogSources = new string[] { "Replicator", "Brabefen Replicator", "Brabefen Replicator Manager", "Brabefen Presentation Publisher" };

        /// <summary>
        /// When false, SqlException and ConstraintException are kept out of the event log but are
        /// still traced.
        /// </summary>
        public static bool LogDBErrorsToEventLog = false;

        public enum ErrorNumber
        {
            Unknown = 0,
            SQLCommunicationError = 1,
            SharePointComunnicationError = 2,
            PackageCascadeFailure = 3,
            ReplicatorNotEnabled = 4,
            PackageMissing = 5,
            TransientSharePointError = 6,
            PassPhraseError = 7,
            RemoteTestFailed = 8,
            FolderNotEmpty = 9,
            WSCallException = 10,
            PackageNotProcessedYet = 11,
            ParentContextMissing = 12
        }

        public enum Level
        {
            Error = 0,
            Warning = 1,
            Information = 2
        }

        public enum SharePointErrorCodes
        {
            ENTITY_DOES_NOT_EXIST = -2130575322
        }

        /// <summary>
        /// The level stays Error here, yet LogError stays false, because only the Level
        /// constructors tie the two together.
        /// </summary>
        public BrabefenException()
        {
        }

        public BrabefenException(string Message)
            : base(Message)
        {
        }

        public BrabefenException(string Message, ErrorNumber Error)
            : base(Message)
        {
            _errorNumber = Error;
        }

        public BrabefenException(string Message, bool RetryAllowed)
            : base(Message)
        {
            _retryAllowed = RetryAllowed;
        }

        /// <summary>
        /// An Error level turns on both stack dump and LogError; Warning or Information turns both
        /// off.
        /// </summary>
        public BrabefenException(string Message, Level ExceptionLevel)
            : base(Message)
        {
            _exceptionLevel = ExceptionLevel;
            if (_exceptionLevel == Level.Error)
            {
                _dumpStack = true;
                _logError = true;
            }
            else
            {
                _dumpStack = false;
                _logError = false;
            }
        }

        /// <summary>
        /// The logError argument counts only for Warning and Information, since an Error level
        /// forces LogError to true.
        /// </summary>
        public BrabefenException(string Message, Level ExceptionLevel, bool logError)
            : base(Message)
        {
            _exceptionLevel = ExceptionLevel;
            _logError = logError;
            if (_exceptionLevel == Level.Error)
            {
                _dumpStack = true;
                _logError = true;
            }
            else
            {
                _dumpStack = false;
            }
        }

        /// <summary>
        /// Sets both flags directly and leaves the level at Error.
        /// </summary>
        public BrabefenException(string Message, bool DumpStack, bool LogError)
            : base(Message)
        {
            _dumpStack = DumpStack;
            _logError = LogError;
        }

        public BrabefenException(string Message, Exception InnerException, Level ExceptionLevel)
            : base(Message, InnerException)
        {
            _exceptionLevel = ExceptionLevel;
            if (_exceptionLevel == Level.Error)
            {
                _dumpStack = true;
                _logError = true;
            }
            else
            {
                _dumpStack = false;
                _logError = false;
            }
        }

        public BrabefenException(string Message, Exception InnerException)
            : base(Message, InnerException)
        {
        }

        /// <summary>
        /// Only the stack dump flag is set; LogError stays false.
        /// </summary>
        public BrabefenException(string Message, bool DumpStack, Exception InnerException)
            : base(Message, InnerException)
        {
            _dumpStack = DumpStack;
        }

        protected BrabefenException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }

        public bool RetryAllowed
        {
            get { return _retryAllowed; }
            set { _retryAllowed = value; }
        }

        public bool DumpStack
        {
            get { return _dumpStack; }
            set { _dumpStack = value; }
        }

        public bool LogError
        {
            get { return _logError; }
        }

        /// <summary>
        /// Changes only the level, not the stack dump or LogError flags, and can be called from
        /// outside the assembly, unlike the ExceptionLevel setter.
        /// </summary>
        public void setExceptionLevel(Level ExceptionLevel)
        {
            _exceptionLevel = ExceptionLevel;
        }

        public Level ExceptionLevel
        {
            get { return _exceptionLevel; }
            internal set { _exceptionLevel = value; }
        }

        public ErrorNumber Number
        {
            get { return _errorNumber; }
            set { _errorNumber = value; }
        }

        /// <summary>
        /// Maps a Level to an event log entry type. Any value outside the three cases falls back to
        /// Error.
        /// </summary>
        private static EventLogEntryType getEventLogType(Level RepExceptionLevel)
        {
            EventLogEntryType entryType = EventLogEntryType.Error;
            switch (RepExceptionLevel)
            {
                case Level.Error:
                    entryType = EventLogEntryType.Error;
                    break;
                case Level.Warning:
                    entryType = EventLogEntryType.Warning;
                    break;
                case Level.Information:
                    entryType = EventLogEntryType.Information;
                    break;
            }
            return entryType;
        }

        public void LogException()
        {
            this.LogException(string.Empty);
        }

        public void LogException(string ProblemArea)
        {
            this.LogException(ProblemArea, string.Empty);
        }

        /// <summary>
        /// The instance overloads pass this exception with its own ExceptionLevel, so a
        /// Warning-level instance logs as a warning.
        /// </summary>
        public void LogException(string ProblemArea, string AdditionalDetails)
        {
            LogException(this, ProblemArea, AdditionalDetails, ExceptionLevel);
        }

        public void LogException(string ProblemArea, string AdditionalDetails, bool ForceStackDump)
        {
            LogException(this, ProblemArea, AdditionalDetails, ExceptionLevel, ForceStackDump);
        }

        public static void LogWarningException(Exception Ex)
        {
            LogException(Ex, string.Empty, string.Empty, Level.Warning);
        }

        public static void LogErrorException(Exception Ex)
        {
            LogException(Ex, string.Empty, string.Empty, Level.Error);
        }

        public static void LogException(Exception Ex, string ProblemArea)
        {
            LogException(Ex, ProblemArea, string.Empty, Level.Error);
        }

        public static void LogException(Exception Ex, string ProblemArea, string AdditionalDetails)
        {
            LogException(Ex, ProblemArea, AdditionalDetails, Level.Error);
        }

        public static void LogException(Exception Ex, string ProblemArea, Level RepExceptionLevel)
        {
            LogException(Ex, ProblemArea, string.Empty, RepExceptionLevel);
        }

        public static void LogException(Exception Ex, string ProblemArea, string AdditionalDetails, Level RepExceptionLevel)
        {
            LogException(Ex, ProblemArea, AdditionalDetails, RepExceptionLevel, false);
        }

        /// <summary>
        /// Turns an exception into message and stack-trace text, then forwards it. A null Ex leaves
        /// both strings empty, so only the problem area and details get logged.
        /// </summary>
        public static void LogException(Exception Ex, string ProblemArea, string AdditionalDetails, Level RepExceptionLevel, bool ForceDumpStack)
        {
            string errorMessage = string.Empty;
            string stackTrace = string.Empty;

            BrabefenException repException = Ex as BrabefenException;
            // Any exception that is not a BrabefenException, or a null one, always gets a stack
            // dump; a BrabefenException follows its DumpStack flag unless ForceDumpStack is set.
            bool dumpStack = repException == null || repException.DumpStack;
            if (ForceDumpStack)
            {
                dumpStack = true;
            }

            if (Ex != null)
            {
                // Only one level of inner exception is included: the outer message, then the inner
                // message, each followed by a newline.
                errorMessage = Ex.Message + Environment.NewLine;
                if (Ex.InnerException != null)
                {
                    errorMessage = errorMessage + Ex.InnerException.Message + Environment.NewLine;
                }

                if (dumpStack)
                {
                    // An exception that was never thrown has no stack trace, so the current call
                    // stack is recorded instead.
                    if (string.IsNullOrEmpty(Ex.StackTrace))
                    {
                        stackTrace = Environment.StackTrace;
                    }
                    else
                    {
                        stackTrace = Ex.StackTrace + Environment.NewLine;
                    }

                    if (Ex.InnerException != null)
                    {
                        // The inner exception's stack trace goes through the STACK_TRACE resource
                        // text along with a newline.
                        stackTrace += ResourceText.GetString("STACK_TRACE", new object[] { Ex.InnerException.StackTrace, Environment.NewLine });
                    }
                }
            }

            bool logToEventLog = true;
            if (Ex is SqlException || Ex is ConstraintException)
            {
                logToEventLog = LogDBErrorsToEventLog;
            }

            // Goes through the six-argument overload, which supplies the default event source.
            LogException(ProblemArea, errorMessage, AdditionalDetails, stackTrace, RepExceptionLevel, logToEventLog);
        }

        public static void LogException(string ErrorMessage, Level RepExceptionLevel, bool LogToEventLog)
        {
            LogException(string.Empty, ErrorMessage, string.Empty, string.Empty, RepExceptionLevel, LogToEventLog);
        }

        public static void LogException(string ProblemArea, string ErrorMessage, Level RepExceptionLevel, bool LogToEventLog)
        {
            LogException(ProblemArea, ErrorMessage, string.Empty, string.Empty, RepExceptionLevel, LogToEventLog);
        }

        public static void LogException(string ProblemArea, string ErrorMessage, string AdditionalDetails, Level RepExceptionLevel, bool LogToEventLog)
        {
            LogException(ProblemArea, ErrorMessage, AdditionalDetails, string.Empty, RepExceptionLevel, LogToEventLog);
        }

        /// <summary>
        /// Each source sits in its own try block, so a failure on one (for example, lacking rights)
        /// does not stop the next.
        /// </summary>
        public static void InstallEventLogSources()
        {
            try
            {
                checkEventSource(EVENT_SOURCE_NAME);
            }
            catch
            {
            }

            try
            {
                checkEventSource("Brabefen Replicator Manager");
            }
            catch
            {
            }

            try
            {
                checkEventSource("Brabefen Presentation Publisher");
            }
            catch
            {
            }
        }

        /// <summary>
        /// Deletes each known source that exists, then the whole custom log. All errors are
        /// swallowed so that removal runs to the end.
        /// </summary>
        public static void RemoveReplicatorEventLog()
        {
            try
            {
                foreach (string source in EventLogSources)
                {
                    try
                    {
                        if (EventLog.SourceExists(source))
                        {
                            EventLog.DeleteEventSource(source);
                        }
                    }
                    catch
                    {
                    }
                }
            }
            catch
            {
            }

            try
            {
                EventLog.Delete(EVENT_LOG_NAME);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Makes sure the source is registered under the custom log. A source that exists but is
        /// mapped to a log whose name starts with "Application" is deleted and recreated. The
        /// result is false only when one of the EventLog calls throws.
        /// </summary>
        private static bool checkEventSource(string EventSourceName)
        {
            bool sourceReady = false;
            try
            {
                bool createSource = false;
                if (EventLog.SourceExists(EventSourceName))
                {
                    // The "." argument means the local machine. IndexOf == 0 tests whether the log
                    // name starts with "Application".
                    if (EventLog.LogNameFromSourceName(EventSourceName, ".").IndexOf("Application") == 0)
                    {
                        createSource = true;
                        EventLog.DeleteEventSource(EventSourceName);
                    }
                }
                else
                {
                    createSource = true;
                }

                if (createSource)
                {
                    EventLog.CreateEventSource(EventSourceName, EVENT_LOG_NAME);
                }

                if (EventLog.SourceExists(EventSourceName) && EventLog.LogNameFromSourceName(EventSourceName, ".").IndexOf("Application") != 0)
                {
                    sourceReady = true;
                }
                sourceReady = true;
            }
            catch
            {
                sourceReady = false;
            }
            return sourceReady;
        }

        /// <summary>
        /// Builds the entry in this order: user context, problem area, additional details, error
        /// message, stack trace. Each of the first three parts is followed by a blank line. The
        /// strings must not be null, since their Length is read; the callers in this file pass
        /// string.Empty instead.
        /// </summary>
        public static void LogException(string EventSource, string ProblemArea, string ErrorMessage, string AdditionalDetails, string StackTrace, Level RepExceptionLevel, bool LogToEventLog)
        {
            string message = string.Empty;
            try
            {
                // If the current Windows identity cannot be read, the entry simply has no user
                // line.
                using (WindowsIdentity identity = WindowsIdentity.GetCurrent())
                {
                    message = "User Context: " + identity.Name + Environment.NewLine + Environment.NewLine;
                }
            }
            catch
            {
            }

            if (ProblemArea.Length > 0)
            {
                message = message + ProblemArea + Environment.NewLine + Environment.NewLine;
            }
            if (AdditionalDetails.Length > 0)
            {
                message = message + AdditionalDetails + Environment.NewLine + Environment.NewLine;
            }
            message = message + ErrorMessage + Environment.NewLine;
            if (StackTrace.Length > 0)
            {
                message += ResourceText.GetString("STACK_TRACE", new object[] { StackTrace, Environment.NewLine });
            }

            if (LogToEventLog)
            {
                EventLog eventLog = null;
                try
                {
                    if (checkEventSource(EventSource))
                    {
                        eventLog = new EventLog();
                        eventLog.Source = EventSource;
                        eventLog.Log = EVENT_LOG_NAME;
                        // Switches a log that would stop accepting entries, or only overwrite old
                        // ones, to overwrite as needed, so new entries keep being written.
                        if (eventLog.OverflowAction == OverflowAction.DoNotOverwrite || eventLog.OverflowAction == OverflowAction.OverwriteOlder)
                        {
                            eventLog.ModifyOverflowPolicy(OverflowAction.OverwriteAsNeeded, 10);
                        }
                        eventLog.WriteEntry(message, getEventLogType(RepExceptionLevel));
                    }
                    else
                    {
                        // When the source could not be readied, the static write is used, which
                        // names the source but not the custom log.
                        EventLog.WriteEntry(EventSource, message, getEventLogType(RepExceptionLevel));
                    }
                }
                catch (Exception ex)
                {
                    // This records the exception thrown by the event log write, not the message
                    // that was being logged.
                    logErrorToFile(ex);
                }
                finally
                {
                    // The instance exists only if the source was ready, so it is closed and
                    // disposed only in that case.
                    if (eventLog != null)
                    {
                        eventLog.Close();
                        eventLog.Dispose();
                    }
                }
            }

            // Tracing happens whether or not the event log was written, and it covers database
            // errors kept out of the log.
            if (Lorvevex.Replicator.Utilities.GeneralSettings.TraceError)
            {
                Lorvevex.Replicator.Utilities.GeneralSettings.TraceExecution("Event Log Entry", "\"" + message + "\"");
            }
        }

        public static void LogException(string ProblemArea, string ErrorMessage, string AdditionalDetails, string StackTrace, Level RepExceptionLevel, bool LogToEventLog)
        {
            LogException(EVENT_SOURCE_NAME, ProblemArea, ErrorMessage, AdditionalDetails, StackTrace, RepExceptionLevel, LogToEventLog);
        }

        /// <summary>
        /// Appends "time - user - message" to critical_error.txt. The name is relative, so it
        /// resolves against the process's current directory. Any failure here is swallowed, so
        /// logging never throws.
        /// </summary>
        private static void logErrorToFile(Exception Ex)
        {
            try
            {
                string fileName = "critical_error.txt";
                string entry = string.Empty;
                using (WindowsIdentity identity = WindowsIdentity.GetCurrent())
                {
                    entry = identity.Name + " - " + Ex.Message;
                }

                using (StreamWriter writer = File.AppendText(fileName))
                {
                    writer.WriteLine(DateTime.Now + " - " + entry);
                }
            }
            catch
            {
            }
        }

        public static void ThrowException(string ErrorMessage, Exception Ex)
        {
            throw new BrabefenException(ErrorMessage, Ex, Level.Error);
        }

        /// <summary>
        /// Wraps Ex with Ex's own message and an Error level, so both LogError and the stack dump
        /// are on.
        /// </summary>
        public static void ThrowException(Exception Ex)
        {
            throw new BrabefenException(Ex.Message, Ex, Level.Error);
        }

        /// <summary>
        /// The object initializer sets only the level, so the stack dump stays on and LogError
        /// stays false, whatever level is given.
        /// </summary>
        public static void ThrowException(string ErrorMessage, Level ExceptionLevel)
        {
            throw new BrabefenException(ErrorMessage) { ExceptionLevel = ExceptionLevel };
        }

        /// <summary>
        /// The level stays Error and the stack dump stays on; only RetryAllowed is set.
        /// </summary>
        public static void ThrowException(string ErrorMessage, bool RetryAllowed)
        {
            throw new BrabefenException(ErrorMessage) { RetryAllowed = RetryAllowed };
        }

        public static void ThrowException(string ErrorMessage)
        {
            throw new BrabefenException(ErrorMessage);
        }
    }
}
