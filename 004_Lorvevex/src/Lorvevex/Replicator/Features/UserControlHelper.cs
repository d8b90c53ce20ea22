using System.Web.UI;

namespace Lorvevex.Replicator.Features
{
    /// <summary>
    /// Used to load user controls.
    /// </summary>
    public class UserControlHelper : Control
    {
        /// <summary>
        /// This method loads a user control from the control path.
        /// </summary>
        public UserControl LoadUserControl(TemplateControl TemplateControl, string controlPath)
        {
            // The path is resolved by the given template control. The cast throws
            // InvalidCastException if the loaded control is not a UserControl.
            return (UserControl)TemplateControl.LoadControl(controlPath);
        }
    }
}
