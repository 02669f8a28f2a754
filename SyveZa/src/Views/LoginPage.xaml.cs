/*
 * Shows a WinUI login control that switches between sign-in and sign-up, checks the fields, and
 * calls APIClient to log in or sign up. On success it stores the session in AuthStore and raises
 * SignedIn. _isSignup picks the mode, and UpdateMode redraws labels and visibility from it.
 * _isBusy, set through SetBusy around the awaited calls, blocks both resubmission and mode
 * toggling. Errors go through ShowError, which scrolls the message into view once when it first
 * appears. When AppPaths.OfflineSmoke is set, the page can show a chosen error on load and logs
 * its scroll layout whenever it changes.
 */
using System;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using SyveZa.Models;
using SyveZa.Services;
using Windows.System;

namespace SyveZa.Views
{
    public sealed partial class LoginPage : UserControl
    {
        /// <summary>
        /// Raised after a successful sign-in or sign-up, once AuthStore holds the session and both
        /// password boxes are cleared.
        /// </summary>
        public event Action? SignedIn;

        /// <summary>
        /// True while the page is in sign-up mode; UpdateMode reads it and Submit_Click copies it
        /// before awaiting.
        /// </summary>
        private bool _isSignup;
        /// <summary>
        /// Changed only through SetBusy; while it is true, Submit_Click and Mode_Click return at
        /// once.
        /// </summary>
        private bool _isBusy;

        public LoginPage()
        {
            InitializeComponent();
            ApplyStaticLocalization();
            // Runs here so the controls match the initial sign-in mode before the page is shown.
            UpdateMode();
            // Focus and the smoke error wait for Loaded, when the controls are in the visual tree.
            Loaded += (_, _) =>
            {
                EmailBox.Focus(FocusState.Programmatic);
                ShowSmokeErrorIfRequested();
            };
        }

        private void ShowSmokeErrorIfRequested()
        {
            // Does nothing outside offline smoke mode, so normal runs never read the variable.
            if (!AppPaths.OfflineSmoke) return;
            var key = Environment.GetEnvironmentVariable("NONOVPN_SMOKE_LOGIN_ERROR");
            // The key must start with "error." and exist in Strings.En, so any other value shows
            // nothing instead of a missing string.
            if (string.IsNullOrEmpty(key) || !key.StartsWith("error.", StringComparison.Ordinal) ||
                !Strings.En.ContainsKey(key))
                return;
            AppLog.Info("smoke: login page shows " + key);
            ShowError(Localization.T(key));
        }

        private void ApplyStaticLocalization()
        {
            EmailBox.PlaceholderText = Localization.T("login.email");
            PasswordBox.PlaceholderText = Localization.T("login.password");
            PasswordConfirmBox.PlaceholderText = Localization.T("login.password.confirm");
            OrLabel.Text = Localization.T("login.or");
            ForgotBtn.Content = Localization.T("login.forgot");
            TermsLabel.Text = Localization.T("login.terms");
        }

        private void Field_KeyDown(object sender, KeyRoutedEventArgs e)
        {
            // Enter in a field wired to this handler submits, reusing Submit_Click's busy guard
            // and validation.
            if (e.Key == VirtualKey.Enter) Submit_Click(sender, e);
        }

        private void Mode_Click(object sender, RoutedEventArgs e)
        {
            // Blocked while a request runs so the mode cannot change under an in-flight submit.
            if (_isBusy) return;
            _isSignup = !_isSignup;
            UpdateMode();
        }

        private void UpdateMode()
        {
            if (_isSignup)
            {
                TitleText.Text = Localization.T("login.signup.title");
                SubText.Text = Localization.T("login.signup.sub");
                SubmitBtn.Content = Localization.T("login.continue");
                ModeBtn.Content = Localization.T("login.toggle.signin");
                PasswordConfirmBox.Visibility = Visibility.Visible;
                ForgotBtn.Visibility = Visibility.Collapsed;
            }
            else
            {
                TitleText.Text = Localization.T("login.welcome");
                SubText.Text = Localization.T("login.welcome.sub");
                SubmitBtn.Content = Localization.T("login.signin");
                ModeBtn.Content = Localization.T("login.toggle.signup");
                PasswordConfirmBox.Visibility = Visibility.Collapsed;
                ForgotBtn.Visibility = Visibility.Visible;
            }
            // Any error from the previous mode is hidden on each switch.
            ErrorText.Visibility = Visibility.Collapsed;
        }

        // Resets to a clean sign-in surface after sign-out.
        internal void ResetForSignedOut()
        {
            EmailBox.Text = "";
            PasswordBox.Password = "";
            PasswordConfirmBox.Password = "";
            _isSignup = false;
            UpdateMode();

            // If focus fails now, one retry is queued at low dispatcher priority to run after
            // pending work.
            if (!EmailBox.Focus(FocusState.Programmatic))
            {
                DispatcherQueue.TryEnqueue(DispatcherQueuePriority.Low, () =>
                    EmailBox.Focus(FocusState.Programmatic));
            }
        }

        private void Forgot_Click(object sender, RoutedEventArgs e)
        {
            // The host comes from ExternalLinks.AllowedHost, and the #forgot fragment is added in
            // both branches.
            const string baseUrl = "https://" + ExternalLinks.AllowedHost + "/login.html";
            var email = EmailBox.Text.Trim();
            ExternalLinks.Open(string.IsNullOrEmpty(email) || !email.Contains('@')
                ? baseUrl + "#forgot"
                : baseUrl + "?email=" + Uri.EscapeDataString(email) + "#forgot");
        }

        private async void Submit_Click(object sender, RoutedEventArgs e)
        {
            if (_isBusy) return;

            // Captured before the await so logging and telemetry use the mode that was submitted.
            bool isSignup = _isSignup;
            // Trimmed and lower-cased before validation, and passed that way to both the API and
            // AuthStore.
            string email = EmailBox.Text.Trim().ToLowerInvariant();
            string password = PasswordBox.Password;
            // An email without '@' or a password under eight characters, such as one of seven,
            // shows the same required-fields message.
            if (!email.Contains('@') || password.Length < 8)
            {
                ShowError(Localization.T("login.validation.required"));
                return;
            }
            // The confirmation is compared only in sign-up mode, where its box is visible.
            if (isSignup && password != PasswordConfirmBox.Password)
            {
                ShowError(Localization.T("login.validation.mismatch"));
                return;
            }

            SetBusy(true);
            ErrorText.Visibility = Visibility.Collapsed;

            try
            {
                // Awaited before the auth call; if it throws, the same catch blocks below handle
                // it.
                await APIClient.Instance.WarmUpControlPlaneAsync();
                var r = isSignup
                    ? await APIClient.Instance.SignupAsync(email, password, DeviceLabel.Current)
                    : await APIClient.Instance.LoginAsync(email, password, DeviceLabel.Current);
                AuthStore.Instance.SignIn(r.SessionToken, r.AccountId, email);

                // Drop the password from memory.
                PasswordBox.Password = "";
                PasswordConfirmBox.Password = "";

                SignedIn?.Invoke();
            }
            catch (APIException ex)
            {
                ShowError(ex.UserMessage());
                // The log uses ServerCode when it is non-empty, otherwise the client ErrorKey,
                // plus the HTTP status.
                AppLog.Warn($"login: {(isSignup ? "signup" : "sign-in")} failed, {(ex.ServerCode.Length > 0 ? ex.ServerCode : ex.ErrorKey)} (HTTP {ex.StatusCode})");
                // Fold the Windows-specific variant into the shared key.
                var completionKey = ex.ErrorKey == "error.account_disabled.windows" ? "error.account_disabled" : ex.ErrorKey;
                Telemetry.Instance.Log(isSignup ? "auth.signup.fail" : "auth.login.fail", "error", errorCode: completionKey);
            }
            catch (Exception ex)
            {
                AppLog.Error($"login: {(isSignup ? "signup" : "sign-in")} failed with an unexpected error", ex);
                // JSON parse failures get their own message and telemetry code; every other
                // unexpected exception maps to error.unknown.
                var decode = ex is System.Text.Json.JsonException;
                ShowError(decode ? Localization.T("error.decode") : Localization.T("error.unexpected.signin"));
                Telemetry.Instance.Log(isSignup ? "auth.signup.fail" : "auth.login.fail", "error",
                    errorCode: decode ? "error.decode" : "error.unknown");
            }
            finally { SetBusy(false); }
        }

        private void SetBusy(bool busy)
        {
            // Besides the flag, disables both buttons and shows the progress ring while busy.
            _isBusy = busy;
            SubmitBtn.IsEnabled = !busy;
            ModeBtn.IsEnabled = !busy;
            SubmitRing.IsActive = busy;
            SubmitRing.Visibility = busy ? Visibility.Visible : Visibility.Collapsed;
        }

        private void ShowError(string msg)
        {
            // Read before the text changes so only a hidden-to-visible change queues a scroll.
            bool wasHidden = ErrorText.Visibility != Visibility.Visible;
            ErrorText.Text = msg;
            ErrorText.Visibility = Visibility.Visible;
            // Only the hidden→visible transition scrolls, and only into view, so editing fields
            // while the error is shown doesn't keep moving the page.
            if (wasHidden)
            {
                DispatcherQueue.TryEnqueue(DispatcherQueuePriority.Low, () =>
                {
                    if (ErrorText.Visibility != Visibility.Visible) return; // cleared meanwhile
                    // Layout is forced first so the scroll uses the message's new size.
                    LoginScroll.UpdateLayout();
                    ErrorText.StartBringIntoView(new BringIntoViewOptions { AnimationDesired = false });
                });
            }
        }

        // Offline smoke: logs the login scroll viewport and extent whenever they change.
        private long _smokeLoggedViewport = -1, _smokeLoggedExtent = -1;

        private void LoginScroll_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Stretch so the centered stack fills the viewport (keeps its centering).
            LoginContent.MinHeight = e.NewSize.Height;
            // Each viewport resize may change the layout, so the smoke log is queued here as well.
            QueueSmokeLayoutLog();
        }

        private void LoginContent_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            QueueSmokeLayoutLog();
        }

        private void QueueSmokeLayoutLog()
        {
            // Returns at once outside offline smoke mode, so normal runs queue no work.
            if (!AppPaths.OfflineSmoke) return;
            DispatcherQueue.TryEnqueue(DispatcherQueuePriority.Low, () =>
            {
                LoginScroll.UpdateLayout();
                // Heights are rounded away from zero to whole pixels, so 612.5 logs as 613 and
                // sub-pixel changes produce no new line.
                long viewport = (long)Math.Round(LoginScroll.ViewportHeight, MidpointRounding.AwayFromZero);
                long extent = (long)Math.Round(LoginScroll.ExtentHeight, MidpointRounding.AwayFromZero);
                // Logs only when either value differs from the last logged pair; the -1 start
                // values ensure the first run logs.
                if (viewport == _smokeLoggedViewport && extent == _smokeLoggedExtent) return;
                _smokeLoggedViewport = viewport; _smokeLoggedExtent = extent;
                AppLog.Info(string.Create(System.Globalization.CultureInfo.InvariantCulture, $"smoke: login layout viewport={viewport} extent={extent}"));
            });
        }
    }
}
