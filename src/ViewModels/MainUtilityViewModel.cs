/*
 * Backs the signed-in screen: it shows the name the shell sets, and its logout command hands
 * control back to the shell.
 */
using TorleVex.Helpers;

namespace TorleVex.ViewModels
{
    public class MainUtilityViewModel : ObservableObject
    {
        private readonly ShellViewModel _shell;

        public MainUtilityViewModel(ShellViewModel shell)
        {
            _shell = shell;
            LogoutCommand = new RelayCommand(_ => Logout());
        }

        /// <summary>
        /// Set by ShellViewModel.OnLoggedIn and cleared by OnLogout.
        /// </summary>
        private string _signedInUserDisplay = string.Empty;
        public string SignedInUserDisplay
        {
            get => _signedInUserDisplay;
            set => Set(ref _signedInUserDisplay, value);
        }

        public RelayCommand LogoutCommand { get; }

        private void Logout()
        {
            _shell.OnLogout();
        }
    }
}
