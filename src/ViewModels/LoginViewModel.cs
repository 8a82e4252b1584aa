/*
 * Drives the sign-in screen. The login command takes the password from the PasswordBox passed as
 * its parameter and asks the shell's authentication service to check it with the bound Username.
 * On success it hands the username to the shell; on failure it shows an error message. While the
 * call runs, the shell's busy flag and message are set, and they are cleared when it returns.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Controls;
using TorleVex.Helpers;
using TorleVex.Services;

namespace TorleVex.ViewModels
{
    public class LoginViewModel : ObservableObject
    {
        private readonly ShellViewModel _shell;

        public LoginViewModel(ShellViewModel shell)
        {
            _shell = shell;
            // The lambda awaits LoginAsync so the command's parameter, the view's PasswordBox,
            // reaches it unchanged.
            LoginCommand = new RelayCommand(async (p) => await LoginAsync(p));
        }

        private string _username = string.Empty;
        public string Username
        {
            get => _username;
            set => Set(ref _username, value);
        }

        private bool _hasLoginError = false;
        public bool HasLoginError
        {
            get => _hasLoginError;
            set => Set(ref _hasLoginError, value);
        }

        private string _loginErrorMessage = string.Empty;
        public string LoginErrorMessage
        {
            get => _loginErrorMessage;
            set => Set(ref _loginErrorMessage, value);
        }

        public RelayCommand LoginCommand { get; }

        private async Task LoginAsync(object parameter)
        {
            // The password is read from the control at run time rather than bound. A null
            // parameter, or one that is not a PasswordBox, gives an empty string, which is still
            // sent to the service.
            string password = (parameter as PasswordBox)?.Password ?? string.Empty;

            // Clears the error from any earlier attempt so a stale message does not stay on screen
            // during the new one.
            HasLoginError = false;
            LoginErrorMessage = string.Empty;

            _shell.IsBusy = true;
            _shell.BusyMessage = "Signing in...";

            // Both branches make the same calls: the first calls LoginAsync through the concrete
            // HubAuthenticationService type, the second through the interface.
            if (_shell.Auth is HubAuthenticationService hubAuth)
            {
                var ok = await hubAuth.LoginAsync(Username, password);
                // Runs only after the awaited sign-in call has completed.
                _shell.IsBusy = false;
                _shell.BusyMessage = string.Empty;

                if (ok)
                {
                    _shell.OnLoggedIn(Username);
                }
                else
                {
                    HasLoginError = true;
                    LoginErrorMessage = "Unable to sign in. Check your credentials and try again.";
                }
            }
            else
            {
                var ok = await _shell.Auth.LoginAsync(Username, password);
                _shell.IsBusy = false;
                _shell.BusyMessage = string.Empty;

                if (ok)
                    _shell.OnLoggedIn(Username);
                else
                {
                    HasLoginError = true;
                    LoginErrorMessage = "Unable to sign in. Check your credentials and try again.";
                }
            }
        }

        /// <summary>
        /// Called by the shell on logout and on expiry; there is no password field to clear because
        /// the password is never stored here.
        /// </summary>
        public void ResetFields()
        {
            Username = string.Empty;
            HasLoginError = false;
            LoginErrorMessage = string.Empty;
        }
    }
}
