/*
 * Creates one ResourceManager for the assembly's embedded resources on first use, then reads each
 * bitmap from it by name each time its property is read.
 */
namespace Lorvevex.InstallationWizard.Properties
{
    /// <summary>
    /// The wizard's images, from Properties/Resources.resx; an image the resources don't hold is
    /// null, and its picture stays empty.
    /// </summary>
    internal class Resources
    {
        private static global::System.Resources.ResourceManager resourceMan;

        internal static global::System.Resources.ResourceManager ResourceManager
        {
            get
            {
                if (resourceMan == null)
                {
                    // The base name must match the embedded resource's full name, namespace plus
                    // file name, or every lookup throws MissingManifestResourceException.
                    resourceMan = new global::System.Resources.ResourceManager("Lorvevex.InstallationWizard.Properties.Resources", typeof(Resources).Assembly);
                }
                return resourceMan;
            }
        }

        internal static global::System.Drawing.Bitmap brabefen_logo
        {
            // The cast throws InvalidCastException if the stored object is not a Bitmap.
            get { return (global::System.Drawing.Bitmap)ResourceManager.GetObject("brabefen_logo"); }
        }

        internal static global::System.Drawing.Bitmap working
        {
            get { return (global::System.Drawing.Bitmap)ResourceManager.GetObject("working"); }
        }
    }
}
