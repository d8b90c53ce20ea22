namespace BootStrapper.ViewModels
{
    /// <summary>
    /// Offline activation screen view model.
    /// </summary>
    public class OfflineActivationViewModel : ViewModelBase
    {
    }
}
