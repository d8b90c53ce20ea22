/*
 * Defines the replicator's exception type together with the static logging that writes errors to
 * the Windows event log. Each instance carries a severity Level, a retry flag, an error number and
 * two flags that decide whether a stack trace is dumped and whether the error is logged. The
 * constructors that take a Level derive both flags from it. The LogException overloads funnel into
 * the seven-argument version, which builds one message from user context, problem area, details,
 * error text and stack trace. It writes that message to the custom Brabefen Replicator log when
 * asked, falls back to a text file if the write throws, and traces it when tracing of errors is
 * on.
 */
using System;
using System.Diagnostics;
using System.Security.Permissions;
using System.Runtime.Serialization;
using Lorvevex.Replicator.Utilities;
using System.Data.SqlClient;
using System.Security.Principal;
using System.IO;
using Brabefen.Replicator.Utilities;

namespace Brabefen.Replicator
{
	[Serializable()]
	public class ReplicatorException : ApplicationException
	{
		#region Member Variables
		/// <summary>
		/// Default event source for every logging overload that does not take one.
		/// </summary>
		private const string EVENT_SOURCE_NAME = "Brabefen Replicator";
		/// <summary>
		/// RemoveReplicatorEventLog tries to delete each of these sources; InstallEventLogSources
		/// registers only the last three.
		/// </summary>
		private static string[] EventLogSources = new string[] { "Replicator", "Brabefen Replicator", "Brabefen Replicator Manager", "Brabefen Presentation Publisher" };
		/// <summary>
		/// The custom log that sources are registered into and that entries are written to.
		/// </summary>
		private const string EVENT_LOG_NAME = "Brabefen Replicator";

		bool _retryAllowed;
        bool _logError;
        /// <summary>
        /// Global switch: while false, SqlException and ConstraintException are kept out of the
        /// event log, while every other exception passed to the Exception-based overloads is sent
        /// there.
        /// </summary>
        public static bool LogDBErrorsToEventLog = false;
		/// <summary>
		/// Left unset this is Error, the enum's first member, so an exception built without a level
		/// is logged as an error.
		/// </summary>
		Level _exceptionLevel;
		/// <summary>
		/// True by default, so constructors that do not set it still dump the stack when logged.
		/// </summary>
		bool _dumpStack = true;
		ErrorNumber _errorNumber;
		#endregion Member Variables

		#region Constructors
		public ReplicatorException() : base(){ }
		public ReplicatorException(string Message) : base(Message){}

		public ReplicatorException(string Message, ErrorNumber Error) : base(Message)
		{
			_errorNumber = Error;
		}
		public ReplicatorException(string Message, bool RetryAllowed) : base(Message)
		{
			_retryAllowed = RetryAllowed;
		}
		public ReplicatorException(string Message, Level ExceptionLevel) : base(Message)
		{
			_exceptionLevel = ExceptionLevel;
			// Error turns on both stack dumping and logging; every other level turns both off.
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

		public ReplicatorException(string Message, Level ExceptionLevel, bool logError) : base(Message)
		{
			_exceptionLevel = ExceptionLevel;
			// Taken from the argument, but an Error level overrides it to true below; other levels
			// keep the caller's choice.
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
		public ReplicatorException(string Message, bool DumpStack, bool LogError) : base(Message)
		{
			_dumpStack = DumpStack;
			_logError = LogError;
		}
		/// <summary>
		/// Same level rule as the two-argument Level constructor, with the inner exception kept so
		/// its message and stack reach the log.
		/// </summary>
		public ReplicatorException(string Message, Exception InnerException, Level ExceptionLevel) : base(Message, InnerException)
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
		public ReplicatorException(string Message, Exception InnerException) : base(Message, InnerException) { }
		public ReplicatorException(string Message, bool DumpStack, Exception InnerException) : base(Message, InnerException)
		{
			_dumpStack = DumpStack;
		}
		protected ReplicatorException(SerializationInfo info, StreamingContext context) : base(info, context) { }
		#endregion Constructors

		#region Properties
		public bool RetryAllowed
		{
			set { _retryAllowed = value; }
			get { return _retryAllowed; }
		}
		public bool DumpStack
		{
			set { _dumpStack = value; }
			get { if (_dumpStack == true) { return true; } else { return false; } }
		}
		public bool LogError
		{
			get { return _logError; }
		}
		/// <summary>
		/// Changes only the level, unlike the Level constructors, so the dump and log flags stay as
		/// they were.
		/// </summary>
		public void setExceptionLevel(Level ExceptionLevel)
		{
			_exceptionLevel = ExceptionLevel;
		}
		public Level ExceptionLevel
		{
			// As with setExceptionLevel, assigning here leaves DumpStack and LogError untouched.
			internal set { _exceptionLevel = value; }
			get { return _exceptionLevel; }
		}
		public ErrorNumber Number
		{
			set { _errorNumber = value; }
			get { return _errorNumber; }
		}
		#endregion Properties

		#region Utilities
		/// <summary>
		/// Only Error, Warning and Information have their own mapping; every other level, such as
		/// Critical or Debug, is written as an Error entry.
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
		/// Logs this instance at its own level with no forced dump, so its stack is written only
		/// while DumpStack is true.
		/// </summary>
		public void LogException(string ProblemArea, string AdditionalDetails)
		{
			ReplicatorException.LogException(this, ProblemArea, AdditionalDetails, this.ExceptionLevel);
		}

        public void LogException(string ProblemArea, string AdditionalDetails, bool ForceStackDump)
        {
            ReplicatorException.LogException(this, ProblemArea, AdditionalDetails, this.ExceptionLevel, ForceStackDump);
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
		/// Builds the error text and stack trace for an exception and passes them to the core
		/// logger. The cast reads DumpStack from a ReplicatorException. For any other type, or for
		/// null, the cast or the property read throws, and the catch then turns stack dumping on.
		/// For example, an IOException logged with ForceDumpStack false still gets its stack
		/// written.
		/// </summary>
		public static void LogException(Exception Ex, string ProblemArea, string AdditionalDetails, Level RepExceptionLevel, bool ForceDumpStack)
		{
			string errMessage = string.Empty;
			string StackTrace = string.Empty;
            bool dumpStack = false;
			
            try
            {
                dumpStack = ((ReplicatorException)Ex).DumpStack;
            }
            catch { dumpStack = true; }

            if (ForceDumpStack)
                dumpStack = true;

            if (Ex != null)
            {
                // Only the first inner exception's message is added; deeper nesting is not walked.
                errMessage = Ex.Message + Environment.NewLine;
                if (Ex.InnerException != null)
                    errMessage += Ex.InnerException.Message + Environment.NewLine;
                if (dumpStack == true)
                {
                    // An exception that was never thrown has no stack trace, so the current call
                    // stack is recorded instead.
                    if (Ex.StackTrace == null || Ex.StackTrace == string.Empty)
                        StackTrace = Environment.StackTrace;
                    else
                        StackTrace = Ex.StackTrace + Environment.NewLine;
                    if (Ex.InnerException != null)
                        StackTrace += ResourceText.GetString("STACK_TRACE", new object[] { Ex.InnerException.StackTrace, Environment.NewLine });
                }
            }

            bool logToEventLog = true;
            // Database errors reach the event log only while LogDBErrorsToEventLog is set.
            if (Ex is SqlException || Ex is System.Data.ConstraintException)
                logToEventLog = LogDBErrorsToEventLog;

            LogException(ProblemArea, errMessage, AdditionalDetails, StackTrace, RepExceptionLevel, logToEventLog);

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
		/// Each source is tried on its own, so a failure on one does not stop the others from being
		/// registered.
		/// </summary>
		public static void InstallEventLogSources()
		{
			try { checkEventSource(EVENT_SOURCE_NAME); }
			catch { } //the account may not have permission to create event sources
			
			try { checkEventSource("Brabefen Replicator Manager"); }
			catch { } //the account may not have permission to create event sources

			try { checkEventSource("Brabefen Presentation Publisher"); }
			catch { } //the account may not have permission to create event sources
		}

		/// <summary>
		/// Deletes every listed source and then the custom log itself, swallowing each failure so
		/// that the removal carries on.
		/// </summary>
		public static void RemoveReplicatorEventLog()
		{
			try
			{
				foreach (string s in EventLogSources)
				{
					try
					{
						if (EventLog.SourceExists(s))
							EventLog.DeleteEventSource(s);
					}
					catch { }
				}
			}
			catch { }
			
			try
			{
				EventLog.Delete(EVENT_LOG_NAME);
			}
			catch { }
		}

		/// <summary>
		/// Makes a source write into the custom log. A source already registered under a log whose
		/// name starts with "Application" is deleted and recreated under the custom log. A missing
		/// source is created, and a source in any other log is kept. The result is true unless one
		/// of these calls throws, in which case it is false.
		/// </summary>
		private static bool checkEventSource(string EventSourceName)
		{
			bool isValid = false;
			try
			{
				bool createIt = false;
				if (EventLog.SourceExists(EventSourceName))
				{
					if (EventLog.LogNameFromSourceName(EventSourceName, ".").IndexOf("Application") == 0)
					{
						createIt = true;
						EventLog.DeleteEventSource(EventSourceName);
					}
				}
				else
					createIt = true;

				if (createIt)
				{
					EventLog.CreateEventSource(EventSourceName, "Brabefen Replicator");
				}


				if (EventLog.SourceExists(EventSourceName) && EventLog.LogNameFromSourceName(EventSourceName, ".").IndexOf("Application") != 0)
					isValid = true;

                isValid = true;
            }
            catch
			{
				isValid = false;
			}
			return isValid;
		}

		/// <summary>
		/// Core logger that every overload reaches. The message is laid out as user context,
		/// problem area, additional details and error message, with a blank line after each of the
		/// first three blocks. The stack trace follows last, formatted through the STACK_TRACE
		/// resource.
		/// </summary>
		public static void LogException(
			string EventSource,
			string ProblemArea,
			string ErrorMessage,
			string AdditionalDetails,
			string StackTrace,
			Level RepExceptionLevel,
			bool LogToEventLog)
		{
			string Message=string.Empty;
			EventLog customEventLog=null;

			try
			{
				// If the identity lookup fails, the failure is ignored and the message begins with
				// the problem area.
				using (WindowsIdentity currentIdentity = WindowsIdentity.GetCurrent())
				{
					Message = string.Concat("User Context: ", currentIdentity.Name, Environment.NewLine, Environment.NewLine);
				}
			}
			catch
			{
				//Just disregard this any will be able on see what user
				//account in use from the application log.
			}

			if (ProblemArea.Length > 0)
				Message = string.Concat(Message, ProblemArea, Environment.NewLine, Environment.NewLine);

			if (AdditionalDetails.Length > 0)
				Message = string.Concat(Message, AdditionalDetails, Environment.NewLine, Environment.NewLine);

			Message = Message + ErrorMessage + Environment.NewLine;

            if (StackTrace.Length > 0)
                Message += ResourceText.GetString("STACK_TRACE", new object[] { StackTrace, Environment.NewLine });

            if (LogToEventLog)
            {
                try
                {
                    // When the source is confirmed for the custom log, the entry goes there
                    // through an EventLog instance. Otherwise the static WriteEntry writes under
                    // the source into whichever log it is registered with.
                    if (ReplicatorException.checkEventSource(EventSource))
                    {
                        customEventLog = new EventLog();
                        customEventLog.Source = EventSource;
                        customEventLog.Log = ReplicatorException.EVENT_LOG_NAME;

                        // Switches a log that would refuse new entries, or overwrite only old
                        // ones, to overwrite as needed, so entries keep being written once the log
                        // is full.
                        if (customEventLog.OverflowAction == OverflowAction.DoNotOverwrite || customEventLog.OverflowAction == OverflowAction.OverwriteOlder)
                            customEventLog.ModifyOverflowPolicy(OverflowAction.OverwriteAsNeeded, 10);

                        customEventLog.WriteEntry(Message, ReplicatorException.getEventLogType(RepExceptionLevel));
                    }
                    else
                        EventLog.WriteEntry(EventSource, Message, ReplicatorException.getEventLogType(RepExceptionLevel));
                }
                catch (Exception logException)
                {
                    // A failed event log write goes to the fallback file instead of propagating
                    // out of the logger.
                    ReplicatorException.logErrorToFile(logException);
                }
                finally
                {
                    if (customEventLog != null)
                    {
                        customEventLog.Close();
                        customEventLog.Dispose();
                    }
                }
            }

			// Tracing runs whether or not the event log was written, so database errors kept out
			// of the log still reach the trace.
			if (GeneralSettings.TraceError)
			{
				GeneralSettings.TraceExecution("Event Log Entry", string.Concat("\"", Message, "\""));
			}
		}

		public static void LogException(
			string ProblemArea,
			string ErrorMessage,
			string AdditionalDetails,
			string StackTrace,
			Level RepExceptionLevel,
			bool LogToEventLog	)
		{
			LogException(EVENT_SOURCE_NAME, ProblemArea, ErrorMessage, AdditionalDetails, StackTrace, RepExceptionLevel, LogToEventLog);
		}

		/// <summary>
		/// Appends one line with the time, account name and message to critical_error.txt. That
		/// relative path resolves against the process's current directory, and any failure here is
		/// dropped.
		/// </summary>
		private static void logErrorToFile(Exception Ex)
		{
			try
			{
				string criticalErrorsFile = "critical_error.txt";
				string detailedErrorMessage = string.Empty;
				using (WindowsIdentity currentIdentity = WindowsIdentity.GetCurrent())
				{
					detailedErrorMessage = string.Concat(currentIdentity.Name, " - ", Ex.Message);
				}
				using (StreamWriter w = File.AppendText(criticalErrorsFile))
				{
					w.WriteLine(string.Concat(DateTime.Now, " - ", detailedErrorMessage));
				}
			}
			catch
			{
				//Just disregard this error - Nothing more we can do here.
			}
		}

		#endregion Utilities

		#region Information / Error Messages
		public static void ThrowException(string ErrorMessage, Exception Ex)
		{
			throw new ReplicatorException(ErrorMessage, Ex, Level.Error);
		}
		public static void ThrowException(Exception Ex)
		{
			// Wraps the exception with its own message at Error level, which turns on both stack
			// dumping and logging.
			throw new ReplicatorException(Ex.Message, Ex, Level.Error);
		}
		public static void ThrowException(string ErrorMessage, Level ExceptionLevel)
		{
			// Sets the level through the property, so DumpStack stays true and LogError false
			// whatever level is given, unlike the Level constructor.
			throw new ReplicatorException(ErrorMessage) { ExceptionLevel = ExceptionLevel };
		}
		public static void ThrowException(string ErrorMessage, bool RetryAllowed)
		{
			throw new ReplicatorException(ErrorMessage) { RetryAllowed = RetryAllowed };
		}
		public static void ThrowException(string ErrorMessage)
		{
			throw new ReplicatorException(ErrorMessage);
		}
		#endregion Information / Error Messages
		/// <summary>
		/// Members before Debug take the values 0 to 9 in declaration order; Debug is fixed at 50.
		/// </summary>
		public enum Level
		{
			Error,
			Warning,
			Information,
			/// <summary>
			/// A problem that only earns the event a warning status, such as replication that is
			/// not needed.
			/// </summary>
			Minor,
			Critical,
			Exception,
			Standard,
			Normal,
			/// <summary>
			/// The operation goes on after the problem.
			/// </summary>
			Continue,
			/// <summary>
			/// The problem ends the current operation only.
			/// </summary>
			CurrentOperation,
			Debug = 50
		}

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
			ParentContextMissing = 12,
			AdaptiveHandlerSSLRequired = 13,
			CouldNotFindReplicationMap = 14,
			EntityNotFound = 15,
			InvalidKey = 16,
			ItemNotInProcession = 17,
			KeyReplacement = 18,
			PackageHasAlreadyBeenProcessed = 19,
			ProvisioningSharedModeError = 20,
			SPFileSaveConflict = 21,
			TargetNotReachable = 22,
			BadRequest = 50,
			Cancelled = 51,
			PackageAborted = 52
		}

		public enum SharePointErrorCodes
		{
			ENTITY_DOES_NOT_EXIST = -2130575322,
		}
	}
}
