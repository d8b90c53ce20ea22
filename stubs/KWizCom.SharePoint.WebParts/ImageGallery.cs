// Stand-in for the KWizCom Image Gallery web part (KWizCom.SharePoint.WebParts.ImageGallery): the part and the picture library view it shows.
using System.Web.UI.WebControls.WebParts;

namespace KWizCom.SharePoint.WebParts.ImageGallery
{
    /// <summary>
    /// The gallery part; its settings are kept in <see cref="IMProperties"/>.
    /// </summary>
    public class ImageGallery : WebPart
    {
        private readonly ImageGalleryProperties _properties = new ImageGalleryProperties();

        public ImageGalleryProperties IMProperties
        {
            get { return this._properties; }
        }
    }

    /// <summary>
    /// The web, library, view and folder shown, and the internal names of the fields shown in the
    /// gallery, in the picture's presentation and in its tooltip.
    /// </summary>
    public class ImageGalleryProperties
    {
        public ImageGalleryProperties()
        {
            this.PropertiesGallery = new string[0];
            this.PropertiesPresentation = new string[0];
            this.PropertiesTooltip = new string[0];
        }

        public string WebUrl { get; set; }

        public string ListName { get; set; }

        public string ViewName { get; set; }

        public string FolderPath { get; set; }

        public string[] PropertiesGallery { get; set; }

        public string[] PropertiesPresentation { get; set; }

        public string[] PropertiesTooltip { get; set; }
    }
}
