using System;
using Microsoft.SharePoint.Administration;

namespace Lorvevex.Replicator.Features
{
    /// <summary>
    /// Contains methods and enumerations that are used for Sharepoint.
    /// </summary>
    class SharePoint
    {
        /// <summary>
        /// Gets the major version number of the SharePoint.
        /// </summary>
        public static SharePointVersion GetMajorVersion
        {
            // The major build number is cast without a check. A major number with no member gives
            // an unnamed enum value, and the fallback version gives 0.
            get { return (SharePointVersion)SharePointVersionNumber.Major; }
        }

        /// <summary>
        /// Determines the full version number of the Sharepoint. 
        /// </summary>
        public static Version SharePointVersionNumber
        {
            get
            {
                // Version() is 0.0. It is returned when the farm build version cannot be read, so
                // callers see major 0 instead of an exception.
                Version ver = new Version();
                try
                {
                    ver = SPFarm.Local.BuildVersion;
                }
                catch { }
                return ver;
            }
        }

        /// <summary>
        /// Contains the Sharepoint Versions supported by the Replicator.
        /// </summary>
        public enum SharePointVersion
        {
            /// <summary>
            /// Windows Sharepoint Services version 3.0.
            /// </summary>
            WSS30 = 12,
            /// <summary>
            /// Microsoft Office Sharepoint Services version 4.0.
            /// </summary>
            MSF40 = 14,
            /// <summary>
            /// Microsoft Sharepoint version 15.
            /// </summary>
            MSF15 = 15
        }
    }
}
