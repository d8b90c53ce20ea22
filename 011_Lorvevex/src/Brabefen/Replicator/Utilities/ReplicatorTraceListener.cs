using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;

namespace Brabefen.Replicator.Utilities
{
    /// <summary>
    /// This is used to make traceswitch work properly after a configuration change.
    /// Traceswitch uses a reference to its trace listener and without restarting the app
    /// you can never update this reference to point at a new trace listener.
    /// </summary>
    public class ReplicatorTraceListener : TraceListener
    {
        private const string LOGTIMELENGTH = "LogTimeLength";

        DateTime _CurrentDate;
        StreamWriter _TraceWriter;
        /// <summary>
        /// Time window for one log file, 15 minutes by default. The LogTimeLength attribute can
        /// override it in whole minutes.
        /// </summary>
        TimeSpan _logTimeLength = new TimeSpan(0, 15, 0);
        string _LogFileLocation = "";
        string _engineName;
        bool _attributesProcessed = false;

        /// <summary>
        /// A relative file name is resolved against the directory of this assembly. If that fails,
        /// the name is kept as given.
        /// </summary>
        public ReplicatorTraceListener(string FileName)
        {
            // save the log file location there are some situations (e.g. Excel)
            // where the executing assembly will not point to the correct location
            // so we have to stored it here
            if (!Path.IsPathRooted(FileName))
            {
                try
                {
                    FileName = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), FileName);
                }
                catch { }
            }

            _LogFileLocation = FileName;
        }

        public string EngineName
        {
            get
            {
                return _engineName;
            }
            set
            {
                if (_engineName != value)
                {
                    //Set the current date to min value to force it to use the new name of the 
                    //file. (if you restart the engine an jobs isn't queued until the next hour
                    //then you could still be trying to use the old log if we didn't set this)
                    _CurrentDate = DateTime.MinValue;
                    _engineName = value;
                }
            }
        }

        public string ReplicatorVersion
        {
            get;
            set;
        }

        public Version SharePointVersion
        {
            get;
            set;
        }

        public override void Write(string message)
        {
        }

        public override void Write(string message, string category)
        {
        }

        /// <summary>
        /// Only WriteLine produces output; both Write overloads discard the message. The category
        /// is ignored.
        /// </summary>
        public override void WriteLine(string message)
        {
            CheckRollover();
            _TraceWriter.WriteLine(message);
        }

        public override void WriteLine(string message, string category)
        {
            CheckRollover();
            _TraceWriter.WriteLine(message);
        }

        private string GenerateFileName()
        {
            // The file's start time is taken here, so the rollover window counts from the moment
            // each file is created.
            _CurrentDate = DateTime.Now;

            // if the directory has been deleted then it's best to recreate it
            if (!Directory.Exists(Path.GetDirectoryName(_LogFileLocation)))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(_LogFileLocation));
            }

            // The name is built as engine-base_stamp.ext. For example, engine "E1" and "trace.log"
            // at 3:05:09 PM give "E1-trace_20xxMMdd030509.log". The format uses a 12-hour "hh"
            // with no AM/PM marker.
            return Path.Combine(Path.GetDirectoryName(this._LogFileLocation),
                                    String.Format("{0}-{1}_{2}{3}",
                                        EngineName,
                                        Path.GetFileNameWithoutExtension(_LogFileLocation),
                                        _CurrentDate.ToString("yyyyMMddhhmmss"),
                                        Path.GetExtension(_LogFileLocation)));
        }

        private void CheckRollover()
        {
            processAttributes();
            // _CurrentDate starts at DateTime.MinValue, so the first write always creates a file.
            // Changing EngineName resets it to force a new file.
            if (_CurrentDate + _logTimeLength < DateTime.Now)
            {
                createNewTraceFile();   
            }
        }

        private void createNewTraceFile()
        {
            if (_TraceWriter != null)
            {
                _TraceWriter.Close();
            }

            // Append mode lets a reused name continue the existing file instead of overwriting it.
            _TraceWriter = new StreamWriter(GenerateFileName(), true);
            // This re-enters WriteLine. The rollover check does not fire again because
            // _CurrentDate was just set to now.
            WriteLine(string.Format(", Replicator: {0}, SharePoint: {1}, .Net Version: {2}",
                ReplicatorVersion, SharePointVersion, Environment.Version));
        }

        private void processAttributes()
        {
            // Attributes are only populated after construction from configuration, so they are
            // read lazily on the first write and only once.
            if (!_attributesProcessed &&
                Attributes != null &&
                Attributes.Count > 0)
            {
                if (Attributes.ContainsKey(LOGTIMELENGTH))
                {
                    try
                    {
                        // For example, "60" gives a one-hour window. A value that is not a number
                        // leaves the 15-minute default.
                        _logTimeLength = new TimeSpan(0, int.Parse(Attributes[LOGTIMELENGTH]), 0);
                    }
                    catch
                    {
                        //Don't really care if it fails it just uses the default logging length
                    }
                }

                _attributesProcessed = true;
            }
        }

        public override void Flush()
        {
            lock (this)
            {
                if (_TraceWriter != null)
                {
                    _TraceWriter.Flush();
                }
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && _TraceWriter != null)
            {
                _TraceWriter.Close();
            }
        }

        protected override string[] GetSupportedAttributes()
        {
            return new string[] { LOGTIMELENGTH };
        }
    }
}
