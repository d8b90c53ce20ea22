/*
 * Looks up strings in the assembly's ResourceText resources, creating the resource manager on
 * first use. Instead of throwing, it returns "[?:key]" when a key is missing or formatting fails.
 */
using System;
using System.Resources;
using System.Reflection;

namespace Brabefen.Replicator.Utilities
{
    public class ResourceText
    {
        private static ResourceManager _resourceManager;

        private ResourceText() { }

        public static void InitalizeResources()
        {
            System.Reflection.Assembly assembly = System.Reflection.Assembly.GetExecutingAssembly();

            _resourceManager = new ResourceManager("Brabefen.Replicator.Resources.ResourceText", assembly);
        }

        public static string GetString(string key)
        {
            if (_resourceManager == null)
                InitalizeResources();

            try
            {
                string szSR = _resourceManager.GetString(key);
                // A missing key yields null, so it is turned into an exception to reach the same
                // placeholder as a failed lookup.
                if (szSR == null)
                    throw new Exception();
                return szSR;
            }
            catch
            {
                return String.Format("[?:{0}]", key);
            }
        }

        public static string GetString(string key, params object[] args)
        {
            if (_resourceManager == null)
                InitalizeResources();

            try
            {
                string szSR = _resourceManager.GetString(key);
                if (szSR == null)
                    throw new Exception();
                // A format string that needs more arguments than were given also ends in the
                // placeholder: key K holding "{0}{1}" with one argument returns "[?:K]".
                return String.Format(szSR, args);
            }
            catch
            {
                return String.Format("[?:{0}]", key);
            }
        }
    }
}
