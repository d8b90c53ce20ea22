/*
 * Declares the constants shared by the partial STPHelper class and a factory that picks the helper
 * implementation by SharePoint version.
 */
using Brabefen;
using Brabefen.Utilities;
using Brabefen.Replicator;
using Brabefen.Replicator.Entities;
using Brabefen.Replicator.Utilities.InfoPath;
using Brabefen.Replicator.Utilities;
using Microsoft.SharePoint;


namespace Lorvevex.Replicator.Utilities.STPHelpers
{
    #region STP Helper
    public partial class STPHelper
    {
        #region Constants
        private const string SITE_TEMPLATE_GALLERY = "Site Template Gallery";
        private const string LORVEVEX_SITE_TEMPLATE_MAPPING = "LorvevexSiteTemplateMapping";
        /// <summary>
        /// Names of optional gallery item fields read during template matching: a numeric
        /// preference and newline-separated hint lines.
        /// </summary>
        private const string REP_MAP_PREFERENCE = "Rep_match_preference";
        private const string REP_MAP_HINT = "Rep_match_hint";
        private const string MANIFEST_FILE_NAME = "manifest.xml";
        #endregion Constants

        public STPHelper()
        {

        }

        public static STPHelper CreateHelper()
        {
            // On WSS 3.0 the base helper is returned; otherwise an instance is created by type
            // name from the assembly WSSVersionHelper returns, which gives null if that type is
            // not found and throws on the cast if the object is not an STPHelper.
            if (WSSVersionHelper.GetMajorVersion == WSSVersionHelper.SharePointVersion.WSS30)
               return new STPHelper();

            return (STPHelper)WSSVersionHelper.GetAssembly().CreateInstance("Brabefen.Replicator.WSS40.Utilities.STPHelpers.STPHelpers");
        }
    }
    #endregion
}
