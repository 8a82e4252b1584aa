/*
 * Holds the application state and switches CurrentView between the login and main view models. It
 * creates the authentication and session services, builds both child view models with itself as
 * owner, and starts logged out on the login view. Logging in starts a 120-minute session and puts
 * the hub service and user context into AppServices. Logout and session expiry both sign out, end
 * the session, clear those globals and return to the login view; expiry also shows a message.
 */
using System;
using TorleVex.Helpers;
using TorleVex.Models;
using TorleVex.Services;

namespace TorleVex.ViewModels
{
    public class ShellViewModel : ObservableObject
    {
        public ShellViewModel()
        {
            Auth = new HubAuthenticationService(new HubApiOptions());
            Session = new SessionService();
            // Subscribed before any session starts; Dispose removes this handler again.
            Session.Expired += Session_Expired;

            Login = new LoginViewModel(this);
            Main = new MainUtilityViewModel(this);

            CurrentView = Login;
            AppState = AppState.LoggedOut;
        }

        private void Session_Expired(object? sender, EventArgs e)
        {
            // Expiry is acted on only from LoggedIn, so an Expired event after a logout or an
            // earlier expiry does nothing.
            if (AppState == AppState.LoggedIn)
            {
                OnSessionExpired();
            }
        }

        private AppState _appState = AppState.LoggedOut;
        public AppState AppState
        {
            get => _appState;
            set => Set(ref _appState, value);
        }

        private bool _isBusy;
        public bool IsBusy
        {
            get => _isBusy;
            set => Set(ref _isBusy, value);
        }

        private string _busyMessage = "";
        public string BusyMessage
        {
            get => _busyMessage;
            set => Set(ref _busyMessage, value);
        }

        private bool _isExpiredVisible;
        public bool IsSessionExpiredMessageVisible
        {
            get => _isExpiredVisible;
            set => Set(ref _isExpiredVisible, value);
        }

        private string _expiredMessage = "";
        public string SessionExpiredMessage
        {
            get => _expiredMessage;
            set => Set(ref _expiredMessage, value);
        }

        private object? _currentView = null;
        public object? CurrentView
        {
            get => _currentView;
            set => Set(ref _currentView, value);
        }

        public LoginViewModel Login { get; }
        public MainUtilityViewModel Main { get; }
        public IAuthenticationService Auth { get; }
        public SessionService Session { get; }

        public void OnLoggedIn(string username)
        {
            IsSessionExpiredMessageVisible = false;
            AppState = AppState.LoggedIn;

            // A blank or whitespace-only username is shown as "User".
            Main.SignedInUserDisplay = string.IsNullOrWhiteSpace(username) ? "User" : username;

            // Start user session timer
            Session.StartSession(TimeSpan.FromMinutes(120));

            // The auth object also serves as the user context HubService is built with; the !
            // operator only suppresses the nullable warning.
            AppServices.UserContext = Auth as IHubUserContext;
            AppServices.Hub = new HubService(new HubApiOptions(), new HubStorageOptions(), AppServices.UserContext!);

            CurrentView = Main;
        }

        /// <summary>
        /// Waits for the service sign-out before ending the session, then clears state, resets the
        /// login form and shows it.
        /// </summary>
        public async void OnLogout()
        {
            await Auth.LogoutAsync();
            Session.EndSession();
            AppState = AppState.LoggedOut;

            IsSessionExpiredMessageVisible = false;
            SessionExpiredMessage = string.Empty;
            AppServices.Hub = null;
            AppServices.UserContext = null;
            Main.SignedInUserDisplay = "";
            Login.ResetFields();
            CurrentView = Login;
        }

        public async void OnSessionExpired()
        {
            await Auth.LogoutAsync();
            Session.EndSession();
            // Unlike logout, this leaves the message visible on the login view and sets AppState
            // to Expired rather than LoggedOut; OnLoggedIn hides it again.
            IsSessionExpiredMessageVisible = true;
            SessionExpiredMessage = "Your session has expired. Please sign in again.";
            AppState = AppState.Expired;
            AppServices.Hub = null;
            AppServices.UserContext = null;
            Login.ResetFields();
            CurrentView = Login;
        }

        /// <summary>
        /// Detaches the handler before disposing the session service, so no subscription is left on
        /// it.
        /// </summary>
        public void Dispose()
        {
            Session.Expired -= Session_Expired;
            Session.Dispose();
        }
    }
}
