/*
 * Drives a sign-in window that sends credentials through an asynchronous manager and polls for its
 * replies on a timer. A submit click starts a login request. Each timer tick runs on the UI thread
 * and checks the manager for replies. A successful login stores the reply and starts an
 * email-confirmation request, and a confirmed email sets the logged-in flag and closes the window.
 * The closing handler stops the timer and passes that flag to the delegate given to the
 * constructor.
 */
using Ionic.Zip;
using Launcher.Locale;
using Launcher.Network;
using System;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Navigation;
using static Launcher.Configuration.ProductConfiguration;

namespace Launcher
{
    public partial class LoginWindow
    {
        /// <summary>
        /// Delegate Launcher
        /// </summary>
        /// <param name="status">Login status</param>
        public delegate void OnWindowClosingDelegate(Boolean status);

        protected Configuration.ConfigurationLoader mConfiguration;
        protected Configuration.ProductConfiguration mProduct;
        protected LocaleLoader mLocale;

        /// <summary>
        /// Holds replies of background requests keyed by operation; OnUpdate drains them.
        /// </summary>
        protected AsyncManager mAsyncManager;
        protected LoginManager mLoginManager;
        /// <summary>
        /// Polling timer whose Elapsed handler runs on a thread-pool thread, so every tick is
        /// marshalled to the dispatcher.
        /// </summary>
        protected Timer mTimer;

        protected OnWindowClosingDelegate OnWindowClosing;
        /// <summary>
        /// Left false unless email confirmation succeeds, so closing the window any other way
        /// reports a failed login.
        /// </summary>
        protected Boolean LoggedIn;

        /// <summary>
        /// LoginWindow constructor
        /// </summary>
        /// <param name="pConfiguration">Configuration</param>
        /// <param name="pProduct">Product properties</param>
        /// <param name="pLocale">Locale</param>
        /// <param name="pDelegate">Delegate</param>
        public LoginWindow
        (
            Configuration.ConfigurationLoader pConfiguration,
            Configuration.ProductConfiguration pProduct,
            LoginManager pLoginManager,
            LocaleLoader pLocale,
            OnWindowClosingDelegate pDelegate
        )
        {
            mConfiguration = pConfiguration;
            mProduct = pProduct;
            mLocale = pLocale;
            mLoginManager = pLoginManager;
            // The delegate is called in the closing handler without a null check, so it must not
            // be null.
            OnWindowClosing = pDelegate;

            mAsyncManager = new AsyncManager();
            // Starting the timer before InitializeComponent does not let a tick reach unbuilt
            // controls: Dispatcher.Invoke waits for the UI thread, which is busy in this
            // constructor until it returns.
            mTimer = new System.Timers.Timer(Constants.C_UPDATE_INTERVAL_MS);
            mTimer.Elapsed += (a, b) =>
            {
                this.Dispatcher.Invoke(() =>
                {
                    this.OnUpdate();
                });
            };
            mTimer.Start();

            InitializeComponent();
            this.UpdateLocales();
        }

        /// <summary>
        /// Update elements that display texts
        /// </summary>
        private void UpdateLocales()
        {
            SignIn.Text = mLocale.getValue(Constants.C_SIGN_IN);
            MahApps.Metro.Controls.TextBoxHelper.SetWatermark(EmailInput, mLocale.getValue(Constants.C_LOGIN_LABEL));
            MahApps.Metro.Controls.TextBoxHelper.SetWatermark(PasswordInput, mLocale.getValue(Constants.C_PASSWORD_LABEL));

            ForgotPassword.Inlines.Clear();
            ForgotPassword.Inlines.Add(mLocale.getValue(Constants.C_FORGOT_PWD_LABEL));
            // The link is the server address joined with a relative path; if the result is not an
            // absolute URI, the Uri constructor throws.
            ForgotPassword.NavigateUri = new Uri(mConfiguration.getServerAddress() + Constants.C_FORGOT_PASSWORD_URL);
            // Navigation is handed to the system's default handler for the URL rather than
            // followed inside the window.
            ForgotPassword.RequestNavigate += (object sender, RequestNavigateEventArgs e) =>
            {
                System.Diagnostics.Process.Start(e.Uri.ToString());
            };

            CreateAccount.Inlines.Clear();
            CreateAccount.Inlines.Add(mLocale.getValue(Constants.C_NEW_ACCOUNT_LABEL));
            CreateAccount.NavigateUri = new Uri(mConfiguration.getServerAddress() + Constants.C_NEW_ACCOUNT_URL);
            CreateAccount.RequestNavigate += (object sender, RequestNavigateEventArgs e) =>
            {
                System.Diagnostics.Process.Start(e.Uri.ToString());
            };
        }

        /// <summary>
        /// Update method - called by timer
        /// </summary>
        private async void OnUpdate()
        {
            // At most one reply is handled per tick, and a login reply comes first; a pending
            // confirmation reply waits for a later tick.
            if (mAsyncManager.hasMessage(AsyncOperations.AO_LOGIN))
            {
                LoginReplyReader lReply = mAsyncManager.popMessage<LoginReplyReader>(AsyncOperations.AO_LOGIN);
                // Any login reply hides the indicator, which lets SubmitButton_Click accept
                // another attempt.
                Loading.Visibility = Visibility.Hidden;

                if (lReply.Code == Constants.C_LOGIN_OK)
                {
                    // Uses the email box's current text, not the text sent with the login, and the
                    // same server and proxy as the login.
                    mAsyncManager.beginCheckEmail(mConfiguration.getServerAddress(), EmailInput.Text, mProduct.getWebProxy().Object);
                    mLoginManager.storeInfos(lReply);
                }
                else if (lReply.Code == Constants.C_LOGIN_UNAUTHORIZED)
                {
                    // OnUpdate is async void, so the dispatcher call returns at this await and
                    // ticks keep firing while the dialog is open.
                    await Utils.DisplayModal(this, mLocale.getValue(Constants.C_LOGIN_UNAUTH_POPUP_TITLE), mLocale.getValue(Constants.C_LOGIN_UNAUTH_POPUP_TEXT), MahApps.Metro.Controls.Dialogs.MessageDialogStyle.Affirmative);
                }
                else
                {
                    await Utils.DisplayModal(this, mLocale.getValue(Constants.C_ERROR_SYS_TITLE), mLocale.getValue(Constants.C_ERROR_SYSTEM), MahApps.Metro.Controls.Dialogs.MessageDialogStyle.Affirmative);
                }
            }
            else if (mAsyncManager.hasMessage(AsyncOperations.AO_EMAIL_CONFIRMATION))
            {
                RequestReplyReader lReply = mAsyncManager.popMessage<RequestReplyReader>(AsyncOperations.AO_EMAIL_CONFIRMATION);

                if (lReply.Code == Constants.C_EMAIL_CONFIRM_OK)
                {
                    // Set before closing so LoginWindow_Closing reports true to the delegate.
                    LoggedIn = true;
                    CloseWindow();
                }
                else if (lReply.Code == Constants.C_EMAIL_NOT_CONFIRMED)
                {
                    await Utils.DisplayModal(this, mLocale.getValue(Constants.C_UNCONFIRMED_EMAIL_POPUP_TITLE), mLocale.getValue(Constants.C_UNCONFIRMED_EMAIL_POPUP_TEXT), MahApps.Metro.Controls.Dialogs.MessageDialogStyle.Affirmative);
                }
                else
                {
                    await Utils.DisplayModal(this, mLocale.getValue(Constants.C_ERROR_SYS_TITLE), mLocale.getValue(Constants.C_ERROR_SYSTEM), MahApps.Metro.Controls.Dialogs.MessageDialogStyle.Affirmative);
                }
            }
        }

        #region Window Events
        /// <summary>
        /// Window can be moved if mouse's left button is pressed
        /// </summary>
        /// <param name="sender">Object</param>
        /// <param name="e">Event info</param>
        private void Window_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove is only valid while the left button is down, so other buttons are ignored.
            if (e.ChangedButton == MouseButton.Left)
                DragMove();
        }

        /// <summary>
        /// Sign In button event
        /// </summary>
        /// <param name="sender">Object</param>
        /// <param name="e">Event info</param>
        private void SubmitButton_Click(object sender, RoutedEventArgs e)
        {
            // A request is sent only with both fields filled and no request pending, as shown by
            // the hidden loading indicator.
            if (EmailInput.Text != string.Empty &&
                PasswordInput.Password != string.Empty &&
                Loading.Visibility == Visibility.Hidden)
            {
                Loading.Visibility = Visibility.Visible;
                mAsyncManager.beginLogin(mConfiguration.getServerAddress(), EmailInput.Text, PasswordInput.Password, mProduct.getWebProxy().Object);
            }
        }

        /// <summary>
        /// Closes this window (LoginWindow)
        /// </summary>
        private void CloseWindow()
        {
            // Stopping first keeps further ticks from polling after the close.
            mTimer.Stop();
            // Close raises the Closing event, so LoginWindow_Closing runs and invokes the
            // delegate.
            this.Dispatcher.Invoke(() =>
            {
                this.Close();
            });
        }

        /// <summary>
        /// Handles window closing event and its propagation to the main thread
        /// </summary>
        /// <param name="sender">Action owner</param>
        /// <param name="e">Event</param>
        private void LoginWindow_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Stops the timer again for closes not made through CloseWindow, such as the user
            // closing the window.
            mTimer.Stop();
            OnWindowClosing(LoggedIn);
        }
        #endregion
    }
}
