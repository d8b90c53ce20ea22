using System.Windows.Controls;
using BootStrapper.ViewModels;
using Xunit;

namespace BootStrapper.Tests
{
    /// <summary>
    /// The licence screens, through their view models and the shared MainWindowViewModel. One class, so the
    /// tests of the shared instance do not run side by side.
    /// </summary>
    public class ActivationTests
    {
        [Fact]
        public void ChoosingOfflineActivationStoresTheKeyAndMode()
        {
            MainWindowViewModel.Instance.IsOnlineActivationSelected = true;
            var screen = new ActivateLicenseViewModel();

            screen.ActivateOffline.Execute(new TextBox { Text = "  ABCD-1234  " });

            Assert.Equal("ABCD-1234", MainWindowViewModel.Instance.LicenseKey);
            Assert.False(MainWindowViewModel.Instance.IsOnlineActivationSelected);
            Assert.True(screen.IsEnableNextButton);
        }

        [Fact]
        public void AfterActivationDoesNotGoOnWhileTheLicenceIsNotActivated()
        {
            MainWindowViewModel.Instance.IsLicenseActivated = false;
            MainWindowViewModel.Instance.ErrorMessage = "The licence server refused the key.";

            var screen = new AfterActivationViewModel();

            Assert.False(screen.IsEnableNextButton);
            Assert.Equal("Your License could not be activated.", screen.ActivationMessage);
            Assert.Equal("The licence server refused the key.", screen.ErrorMessage);
        }
    }
}
