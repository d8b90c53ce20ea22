/*
 * Holds the fixed GUIDs and package file names for the replicator's SharePoint solutions and
 * features. The GUIDs are readonly, but the file names are plain static strings that the static
 * constructor rewrites from the detected SharePoint major version. Callers therefore see the
 * constructor's values rather than the initializers. Field initializers run first, then the
 * constructor body, before any member is first used.
 */
using System;
using Brabefen.Replicator.Utilities;

namespace Lorvevex.Replicator
{
    public sealed class SolutionIds
    {
        //MWA solution

        public static readonly Guid ContentWebAppAdminDEPRECATED = new Guid("805526AB-6FC4-4b46-BBB9-E90F2656535D"); //depracted, will be replaced by featureID, CentralAdminWebApp but used for uninstalls
        public static readonly Guid CentralAdminWebApp = new Guid("7B32D81A-7021-11DB-8971-5D5255D89593");
        public static string caSolution = "LorvevexReplicatorCASolution_WSS30.wsp";
        public static readonly Guid CentralAdminWebAppFeature = new Guid("357A715C-7C89-41A7-8D99-B12E76B42B1A");
        public static string caFeatureSolution = "LorvevexReplicatorCASolutionFeature_WSS30.wsp";
        // site collection solution
        public static readonly Guid MainWebApp = new Guid("986E549C-7385-11DB-873B-892B56D89593");
        public static string siteSolution = "LorvevexReplicatorSolution_WSS30.wsp";
        // user interface Solution
        public static readonly Guid MainWebAppUI = new Guid("C09FFF2B-5F11-4A39-8AF1-AAEBC0D586E9");
        /// <summary>
        /// On WSS30 the static constructor replaces this with an empty string, so callers must
        /// handle an empty UI package name.
        /// </summary>
        public static string siteUISolution = "LorvevexReplicatorSolutionUI_WSS30.wsp";

        // Tornenor Solution
        public static readonly Guid TornenorSolution = new Guid("F394B3D9-7D03-4763-94CD-9EFF8CE6F6AA");
        /// <summary>
        /// The static constructor never touches this name, so it stays the same on every version.
        /// </summary>
        public static string tornenorSolution = "BrabefenReplicatorTornenorCASolution.wsp";

        // Event Receiver feature
        public static readonly Guid EventReceiverFeature = new Guid("B72B7FD7-1084-4007-AD7C-F65EF12BDBEC");

        static SolutionIds()
        {
            // Every other version takes the else branch and gets the package names without the
            // _WSS30 suffix.
            if (WSSVersionHelper.GetMajorVersion == WSSVersionHelper.SharePointVersion.WSS30)
            {
                SolutionIds.caSolution = "LorvevexReplicatorCASolution_WSS30.wsp";
                SolutionIds.caFeatureSolution = "LorvevexReplicatorCAFeatureSolution_WSS30.wsp";
                SolutionIds.siteSolution = "LorvevexReplicatorSolution_WSS30.wsp";
                SolutionIds.siteUISolution = string.Empty;
            }
            else
            {
                SolutionIds.caSolution = "BrabefenReplicatorCASolution.wsp";
                SolutionIds.caFeatureSolution = "BrabefenReplicatorCAFeatureSolution.wsp";
                SolutionIds.siteSolution = "BrabefenReplicatorSolution.wsp";
                SolutionIds.siteUISolution = "BrabefenReplicatorSolutionUI.wsp";
            }

        }
    }
}
