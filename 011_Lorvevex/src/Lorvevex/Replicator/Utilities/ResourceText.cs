using System;
using System.Text;

using System.Reflection;
using System.Resources;

namespace Lorvevex.Replicator.Utilities
{
    public class ResourceText
    {

        private static System.Resources.ResourceManager _resourceManager = null;
        private ResourceText() { }

        /// <summary>
        /// Creates the resource manager for the string resources of the executing assembly.
        /// </summary>
        public static void InitalizeResources()
        {
            Assembly a = System.Reflection.Assembly.GetExecutingAssembly();
            _resourceManager = new ResourceManager("Brabefen.Replicator.Resources.ResourceText",a);

        }

        /// <summary>
        /// Gets a resource string based on a key, no arguments
        /// used when a format string isn't required.
        /// </summary>
        /// <param name="key">the key into the resource data</param>
        /// <returns>the string resource at the point in the table of the key</returns>
        public static string GetString(string key)
        {
            if (_resourceManager == null)
                InitalizeResources();
            try
            {
                string value = _resourceManager.GetString(key);
                if (value == null)
                    throw new Exception();
                else
                    return value;
            }
            catch
            {
                return string.Format("[?:{0}]", key);
            }
        }

        /// <summary>
        /// Gets a resource string based on a key 
        /// </summary>
        /// <param name="key">the key into the resource data</param>
        /// <param name="args">the data used to create a format string</param>
        /// <returns>the crafted string based on the format string found at the specified key</returns>
        public static string GetString(string key, params object[] args)
        {
            if (_resourceManager == null)
                InitalizeResources();
            try
            {
                string value = _resourceManager.GetString(key);
                if (value == null)
                    throw new Exception();
                else
                    return String.Format(value, args);
            }
            catch
            {
                return String.Format("[?:{0}]", key);
            }
        }

 
    }
}
