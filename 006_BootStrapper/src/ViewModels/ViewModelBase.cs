using System.ComponentModel;
using System.Windows;

namespace BootStrapper.ViewModels
{
    /// <summary>
    /// Base of the view models: notifies the bindings of property changes and shows errors.
    /// </summary>
    public class ViewModelBase : INotifyPropertyChanged
    {
        /// <summary>
        /// Occurs when a property value changes.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Raises PropertyChanged for the given property name.
        /// </summary>
        /// <param name="propertyName">Name of the changed property</param>
        protected void RaisePropertyChangedEvent(string propertyName)
        {
            var handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        /// <summary>
        /// Shows an error message box captioned with the product name.
        /// </summary>
        /// <param name="message">Error text</param>
        protected void ShowError(string message)
        {
            MessageBox.Show(message, Constants.PRODUCT_NAME, MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }
}
