namespace Brabefen.Utilities.Extensibility
{
    /// <summary>
    /// Where the class for one field value type is found: the assembly file and the class name.
    /// </summary>
    public class MEFLookupInfo
    {
        /// <summary>
        /// The field value type that the class handles.
        /// </summary>
        public string Key { get; set; }

        /// <summary>
        /// Full path of the assembly file that holds the class.
        /// </summary>
        public string AssemblyName { get; set; }

        /// <summary>
        /// Full name of the class.
        /// </summary>
        public string ClassName { get; set; }
    }
}
