/*
 * Shared helpers for the KPI library: an attribute that tags classes and properties with export
 * metadata, two IOutput implementations, a resource-string lookup and a static sink for verbose
 * messages. DefaultOutput prints to the console, while CmdletOutput passes every message, plain
 * Write calls included, to one callback given at construction. Resources builds its
 * ResourceManager on first use and turns a failed lookup into a placeholder string. WriteVerbose
 * starts with a DefaultOutput and then uses whatever IOutput SetVerbose last supplied.
 */
using System;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Security;
using System.ServiceProcess;

namespace Brabefen.KPI.Utilities
{
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Property)]
	public class ExportSettingsAttribute : Attribute
	{
		private string _Name;
		private ExportableObjectType _ObjectType;

        /// <summary>
        /// Type of exportable object that is being attributed
        /// </summary>
		public ExportableObjectType ObjectType
		{
			get { return _ObjectType; }
			set { _ObjectType = value; }
		}
        /// <summary>
        /// Name used for the exported xml element
        /// </summary>
		public string XMLFriendlyName
		{
			get { return _Name; }
			set { _Name = value; }
		}

        /// <summary>
        /// Direction in which the settings are transferred
        /// </summary>
        public Direction SettingsDirection
        {
            get
            {
                return _direction;
            }
            set { _direction = value; }
        }

        /// <summary>
        /// Defaults to Both when the attribute does not set SettingsDirection.
        /// </summary>
        Direction _direction = Direction.Both;

		public enum ExportableObjectType { Object, Collection }
        public enum Direction { Export, Import, Both }
	}

    public class DefaultOutput : IOutput
    {
        #region IOutput Members

        public void WriteVerbose(string format, params object[] array)
        {
            Console.WriteLine(format, array);
        }

        public void WriteVerbose(string message)
        {
            Console.WriteLine(message);
        }

        public void WriteVerbose()
        {
            Console.WriteLine();
        }

        public void Write(string message)
        {
            Console.Write(message);
        }
        #endregion
    }

    public class CmdletOutput : IOutput
    {
        /// <summary>
        /// Holds the callback from the constructor; when it is null, every message is dropped
        /// without output.
        /// </summary>
        private event Action<string> _writeVerbose;

        public CmdletOutput(Action<string> writeVerbose)
        {
            _writeVerbose = writeVerbose;
        }

        #region IOutput Members

        public void WriteVerbose(string format, params object[] array)
        {
            // Formats first, then goes through the single-message overload so the null check lives
            // in one place.
            WriteVerbose(string.Format(format, array));
        }

        public void WriteVerbose(string message)
        {
            if (_writeVerbose != null) _writeVerbose(message);
        }

        public void WriteVerbose()
        {
            WriteVerbose(string.Empty);
        }

        /// <summary>
        /// Plain writes reach the same callback as verbose messages.
        /// </summary>
        public void Write(string message)
        {
            WriteVerbose(message);
        }
        #endregion
    }

    public class Resources
    {
        private Resources() { }

        #region private

        private static System.Resources.ResourceManager _resourceManager;

        #endregion

        public static void InitializeResources()
        {
            System.Reflection.Assembly assembly = System.Reflection.Assembly.GetExecutingAssembly();
            _resourceManager = new System.Resources.ResourceManager("Brabefen.KPI.Resources.KPIResources", assembly);
        }

        #region public methods

        public static string GetString(string key)
        {
            // Builds the manager on the first lookup if InitializeResources was never called.
            if (_resourceManager == null)
                InitializeResources();
            try
            {
                string result = _resourceManager.GetString(key);
                // ResourceManager.GetString returns null for a missing key; throwing here sends
                // that case to the placeholder below.
                if (result == null) throw new Exception();
                return result;
            }
            catch
            {
                // For a missing key Foo this yields [?:Foo], so the gap stays visible in the
                // output.
                return string.Format("[?:{0}]", key);
            }
        }

        public static string GetString(string key, params object[] args)
        {
            if (_resourceManager == null)
                InitializeResources();
            try
            {
                string result = _resourceManager.GetString(key);
                if (result == null) throw new Exception();
                // A format error is also caught and yields the placeholder, for example a resource
                // containing {1} that is given only one argument.
                return string.Format(result, args);
            }
            catch
            {
                return string.Format("[?:{0}]", key);
            }
        }

        #endregion

    }

    public class WriteVerbose
    {
        #region private fields
        /// <summary>
        /// Starts as console output until SetVerbose replaces it, and is shared by every caller of
        /// writeVerbose.
        /// </summary>
        private static IOutput _verbose = new DefaultOutput();
        #endregion

        public static void SetVerbose(IOutput verbose)
        {
            WriteVerbose._verbose = verbose;
        }

        public static void writeVerbose(string message)
        {
            WriteVerbose._verbose.WriteVerbose(message);
        }

        public static void writeVerbose(string message, IOutput verbose)
        {
            // Bypasses the shared sink and writes only to the given output.
            verbose.WriteVerbose(message);
        }
    }
}
