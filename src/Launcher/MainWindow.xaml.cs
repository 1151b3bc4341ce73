/*
 * Runs the launcher's startup as a state machine that a timer polls. The constructor builds the
 * managers and folders, starts a System.Timers.Timer whose Elapsed handler runs OnUpdate under a
 * static lock, and then asks AsyncManager to begin the init wait. On each tick the looping
 * progress bar advances, a token refresh starts when expiry is near, and at most one finished
 * async result is handled, which then starts the next step. Without an activation key the path is
 * login, organization list and license activation. With a key it is update check, download, unzip,
 * archive and apply, or resource-file checks and downloads followed by running the product. UI
 * work goes through the Dispatcher because ticks arrive on a thread-pool thread.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.ComponentModel;
using MahApps.Metro.Controls;
using MahApps.Metro.Controls.Dialogs;
using System.Timers;
using Vulcan;
using Launcher.Configuration;
using Launcher.Locale;
using Launcher.Network;

namespace Launcher
{
    public partial class MainWindow : MetroWindow
    {
        /// <summary>
        /// Static, so every MainWindow instance shares one lock; it stops overlapping timer ticks
        /// from running OnUpdate at the same time.
        /// </summary>
        private static readonly Object _syncObject = new Object();

        protected ConfigurationLoader mConfiguration;
        protected ProductConfiguration mProduct;
        protected LocaleLoader mLocale;
        protected LoginManager mLoginManager;
        /// <summary>
        /// begin* calls on this object start background work; OnUpdate later checks for and pops
        /// each result by its AsyncOperations key.
        /// </summary>
        protected AsyncManager mAsyncManager;
        protected ActivationManager mActivManager;

        /// <summary>
        /// Its ticks are the only caller of OnUpdate here, so async results are consumed only while
        /// it runs.
        /// </summary>
        protected Timer mTimer;
        /// <summary>
        /// Null until an organization list arrives; the license-list and activation handlers then
        /// use it.
        /// </summary>
        private LicenseSelection LicWnd;

        /// <summary>
        /// False lets each tick animate the bar in a loop; true means SetProgressBarValue has set
        /// an explicit value, and the tick leaves it alone.
        /// </summary>
        protected bool mProgressBarManual;

        /// <summary>
        /// License string from a successful update check, applied by StartApp; empty means there is
        /// nothing to apply.
        /// </summary>
        protected string mNewLicense;
        /// <summary>
        /// Extraction folder from the unzip step, kept across ticks because the apply step after
        /// archiving needs it.
        /// </summary>
        protected string mUnzipPath;

        public MainWindow(ConfigurationLoader pConfiguration, ProductConfiguration pProduct, LocaleLoader pLocale)
        {
            InitializeComponent();

            mNewLicense       = string.Empty;
            mUnzipPath        = string.Empty;

            mConfiguration    = pConfiguration;
            mProduct          = pProduct;
            mLocale           = pLocale;

            mAsyncManager     = new AsyncManager();
            mLoginManager     = new LoginManager();
            mActivManager     = new ActivationManager(pConfiguration, pProduct, mAsyncManager);

            // Created before any async step that downloads, archives or extracts into these
            // folders.
            Utils.CreateFolder(mProduct.getDownloadPath(), true);
            Utils.CreateFolder(mProduct.getArchivePath(), false);
            Utils.CreateFolder(mProduct.getUpdateExtractPath(), true);

            // UI
            InitializeUI();

            // Timer
            mTimer = new System.Timers.Timer(Constants.C_UPDATE_INTERVAL_MS);
            // The lock keeps overlapping Elapsed events, which can fire before the previous
            // handler returns, from running OnUpdate concurrently.
            mTimer.Elapsed += (object a, System.Timers.ElapsedEventArgs b) => { lock (_syncObject) { OnUpdate(); } };
            // The timer starts before beginInit, so a tick is in place to pop the init result
            // whenever it arrives.
            mTimer.Start();
            
            // Init
            mAsyncManager.beginInit(Constants.C_INIT_TIME_MS);
        }

        /// <summary>
        /// Applies the configured size and colors; the progress-text color also serves as the title
        /// color.
        /// </summary>
        private void InitializeUI()
        {
            // Window size
            Application.Current.MainWindow.Width = mConfiguration.getWindowWidth();
            Application.Current.MainWindow.Height = mConfiguration.getWindowHeight();

            // Title
            TitleForeground     = new SolidColorBrush(mConfiguration.getProgressTextColor());

            // Icon and background
            Icon                = new BitmapImage(new Uri(Utils.GetPathFromApplication(Constants.C_ICON)));
            // new Uri without a UriKind throws on a relative string, so BackgroundFileName must be
            // an absolute path or URI.
            Background          = new ImageBrush(new BitmapImage(new Uri(mProduct.BackgroundFileName)));

            // Progress text
            ProgressText.Foreground = new SolidColorBrush(mConfiguration.getProgressTextColor());
            ProgressText.Width      = mConfiguration.getWindowWidth();
            SetProgressText( mLocale.getValue(Constants.C_INIT_STEP) );

            // Progress bar
            mProgressBarManual      = false;
            // Kept 20 units narrower than the window width.
            ProgressBar.Width       = mConfiguration.getWindowWidth() - 20;
            ProgressBar.Foreground  = new SolidColorBrush(mConfiguration.getProgressBarColor());
            // Starts in looping mode at 0, so the bar animates during init.
            ProgressBar.Value       = 0;
        }

        private void SetProgressText( string text )
        {
            // Dispatcher.Invoke is synchronous, so a timer-thread caller waits until the UI thread
            // has set the text.
            this.Dispatcher.Invoke(() =>
            {
                ProgressText.Text = text;
            });
        }

        /// <summary>
        /// A negative value switches back to self-looping without touching Value; any other value
        /// is scaled by 8 (5 becomes 40) and freezes the loop. An exception is logged and not
        /// rethrown, and the manual flag then keeps its previous state.
        /// </summary>
        public void SetProgressBarValue( int pValue )
        {
            try
            {
                if (pValue < 0)
                {
                    // Infinite loop
                    mProgressBarManual = false;
                }
                else
                {
                    this.Dispatcher.Invoke(() =>
                    {
                        ProgressBar.Value = pValue * 8;
                    });

                    // Manual loop
                    mProgressBarManual = true;
                }
            }
            catch (Exception ex)
            {
                Utils.LogError("Exception when accessing progress bar : " + ex.ToString());
            }
        }

        private void IncrementAndLoopInfiniteProgressBar()
        {
            // Each tick adds 1 and resets to 0 once Value reaches Maximum, so the bar sweeps
            // repeatedly; StartApp resizes Maximum so that one sweep spans the pre-run wait.
            this.Dispatcher.Invoke(() =>
            {
                // Striped progress bar
                if (!mProgressBarManual)
                {
                    ProgressBar.Value += 1;
                    if (ProgressBar.Value == ProgressBar.Maximum)
                    {
                        ProgressBar.Value = 0;
                    }
                }
            });
        }

        private void ComputeStepsToReachEndInNSeconds( int pSeconds )
        {
            // Zero or negative seconds leave both Maximum and Value unchanged.
            if (pSeconds > 0)
            {
                this.Dispatcher.Invoke(() =>
                {
                    // Each tick of the timer is C_UPDATE_INTERVAL_MS (ms)
                    // Thus we need 1000*pSeconds/ UPDATE_INTERVAL ticks to reach the end
                    ProgressBar.Maximum = pSeconds * 1000 / Constants.C_UPDATE_INTERVAL_MS;
                    ProgressBar.Value = 0;
                });
            }
        }

        private void OnWindowClosing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            Utils.LogInfo("Application closed");

            // The timer stops first, so no tick runs OnUpdate while the window is closing.
            mTimer.Stop();

            // A logout request is sent only if an access token was stored.
            if (mLoginManager.HasInfos())
            {
                Logout();
            }

            // Ends the whole application, including any open login or license window.
            Application.Current.Shutdown();
        }

        protected void OnUpdate()
        {
            // Runs on the timer thread under the lock; the bar and the token check update on every
            // tick, even when no result is waiting.
            IncrementAndLoopInfiniteProgressBar();

            CheckAccessTokenValidity();

            // Results are checked in a fixed priority order and only one is popped per tick; any
            // other waiting result is handled on a later tick.
            if (mAsyncManager.hasMessages())
            {
                if (mAsyncManager.hasMessage(AsyncOperations.AO_WAIT_FOR_INIT))
                {
                    // The payload is ignored; popping it keeps the same init result from being
                    // handled again.
                    mAsyncManager.popMessage<string>(AsyncOperations.AO_WAIT_FOR_INIT);

                    // If no activation key, open login window
                    if (!mProduct.hasActivationKey())
                    {
                        Utils.LogInfo("Opening Login Window");
                        // The windows must be created on the UI thread. The async lambda becomes
                        // async void, so the tick does not wait for the dialog to close.
                        Application.Current.Dispatcher.Invoke(new Action(async () =>
                        {
                            // The main window stays hidden until OnLicensesWindow_Closing shows it
                            // again after a successful activation.
                            this.Visibility = System.Windows.Visibility.Hidden;

                            // OnLoginWindow_Closing is the continuation; the login window reports
                            // through it whether the user signed in.
                            var loginWindow = new LoginWindow(mConfiguration, mProduct, mLoginManager, mLocale, OnLoginWindow_Closing);
                            loginWindow.Show();

                            await DialogManager.ShowMessageAsync(loginWindow, mLocale.getValue(Constants.C_NO_ACTIVATION_KEY_TITLE), mLocale.getValue(Constants.C_NO_ACTIVATION_KEY_TEXT), MessageDialogStyle.Affirmative);
                        }));
                    }
                    else
                    {
                        // Check product version:
                        if (mProduct.HasVersion())
                        {
                            Utils.LogInfo("Current installed product:");
                            Utils.LogInfo("- version: " + mProduct.Version);
                        }
                        else
                        {
                            Utils.LogError("Could not find product version");
                        }
                        
                        // One HMAC setting feeds both the hardware key and the request, so both
                        // use the same mode.
                        var hmacEnabled = mConfiguration.isHMacSupportEnabled();
                        mAsyncManager.beginCheckUpdate(mProduct.ActivationKey, Utils.GetHardwareKey(hmacEnabled), Environment.MachineName, mConfiguration.getServerAddress(), mProduct.getWebProxy().Object, hmacEnabled );
                        SetProgressText( mLocale.getValue(Constants.C_CHECK_UPDATE_STEP) );
                    }
                }
                else if (mAsyncManager.hasMessage(AsyncOperations.AO_REFRESH_TOKEN))
                {
                    LoginReplyReader aReply = mAsyncManager.popMessage<LoginReplyReader>(AsyncOperations.AO_REFRESH_TOKEN);

                    // On success the new tokens replace the old ones and the expiry is recomputed;
                    // any other code shows an error and closes the launcher.
                    bool aLoginOk = aReply.Code == Constants.C_LOGIN_OK;
                    if (aLoginOk)
                    {
                        mLoginManager.storeInfos(aReply);
                    }
                    else
                    {
                        System.Windows.MessageBox.Show(mLocale.getValue(Constants.C_ERROR_SYSTEM), mLocale.getValue(Constants.C_ERROR_SYS_TITLE), System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
                        QuitApp();
                    }
                    // Cleared in both branches, so CheckAccessTokenValidity can request a new
                    // refresh once this one is handled.
                    mLoginManager.RefreshTokenInProgress = false;
                }
                else if (mAsyncManager.hasMessage(AsyncOperations.AO_FETCH_ORGA_LIST))
                {
                    ListReplyReader<Organization> lReply = mAsyncManager.popMessage<ListReplyReader<Organization>>(AsyncOperations.AO_FETCH_ORGA_LIST);
                    if (lReply.Code == Constants.C_USER_ORGA_LIST_OK)
                    {
                        if (lReply.List.Count > 0)
                        {
                            // The first organization becomes the current one, while the license
                            // window receives the full list.
                            mAsyncManager.setCurrentOrganization(lReply.List[0]);

                            Utils.LogInfo("Opening License Selection Window");
                            Application.Current.Dispatcher.Invoke(() =>
                            {
                                LicWnd = new LicenseSelection(mConfiguration, mProduct, mAsyncManager, mLocale, mActivManager, lReply.List, OnLicensesWindow_Closing);
                                LicWnd.Show();
                            });
                        }
                        else
                        {
                            // An account with no organization cannot pick a license, so the
                            // launcher closes.
                            System.Windows.MessageBox.Show(mLocale.getValue(Constants.C_NO_ORGA_POPUP_TEXT), mLocale.getValue(Constants.C_NO_ORGA_POPUP_TITLE), System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
                            QuitApp();
                        }
                    }
                    else
                    {
                        DisplayGenericError();
                    }
                }
                else if (mAsyncManager.hasMessage(AsyncOperations.AO_FETCH_LICENSES_LIST))
                {
                    ListReplyReader<Vulcan.License> lReply = mAsyncManager.popMessage<ListReplyReader<Vulcan.License>>(AsyncOperations.AO_FETCH_LICENSES_LIST);
                    if (lReply.Code == Constants.C_LICENSES_LIST_OK)
                    {
                        // If the license window was never created, the null-conditional drops the
                        // list without error.
                        LicWnd?.SetLicenses( lReply.List );
                    }
                    else
                    {
                        DisplayGenericError();
                    }
                }
                else if (mAsyncManager.hasMessage(AsyncOperations.AO_ACTIVATE))
                {
                    RequestReplyReader lReply = mAsyncManager.popMessage<RequestReplyReader>(AsyncOperations.AO_ACTIVATE);

                    // Close progress dialog
                    LicWnd.CloseProgressDialog();

                    if (lReply.Code == Constants.C_ACTIVATION_VALID)
                    {
                        Utils.LogInfo("License was activated");
                        // The new key comes from ActivationManager and is stored together with the
                        // license the reply returned.
                        mProduct.ActivationKey = mActivManager.GetActivationKey();
                        mProduct.updateLicense(lReply.License);
                        LicWnd.ActivationSuccesful = true;
                    }
                    else if (lReply.Code == Constants.C_ACTIVATION_REVOKED)
                    {
                        Utils.LogError("License activation key is no longer valid");
                        // Only the revoked case erases the stored key; the other failures keep it
                        // and just show a message.
                        mProduct.eraseActivationKey();
                        System.Windows.MessageBox.Show(mLocale.getValue(Constants.C_ACTIVATION_REVOKED_POPUP_TEXT), mLocale.getValue(Constants.C_ACTIVATION_REVOKED_POPUP_TITLE), System.Windows.MessageBoxButton.OK);
                    }
                    else if (lReply.Code == Constants.C_ACTIVATION_WRONG_H_KEY)
                    {
                        Utils.LogError("Hardware key can't be validated");
                        System.Windows.MessageBox.Show(mLocale.getValue(Constants.C_ACTIVATION_HKEY_ERR_POPUP_TEXT), mLocale.getValue(Constants.C_ACTIVATION_HKEY_ERR_POPUP_TITLE), System.Windows.MessageBoxButton.OK);
                    }
                    else if (lReply.Code == Constants.C_ACTIVATION_UNKNOWN_KEY)
                    {
                        Utils.LogError("Unknown license activation key");
                        System.Windows.MessageBox.Show(mLocale.getValue(Constants.C_ACTIVATION_UNKNOW_POPUP_TEXT), mLocale.getValue(Constants.C_ACTIVATION_UNKNOW_POPUP_TITLE), System.Windows.MessageBoxButton.OK);
                    }
                    else if (lReply.Code == Constants.C_ACTIVATION_WRONG_CALL)
                    {
                        Utils.LogError("License activation key not complete, check input");
                        System.Windows.MessageBox.Show(mLocale.getValue(Constants.C_ACTIVATION_KEY_ERR_POPUP_TEXT), mLocale.getValue(Constants.C_ACTIVATION_KEY_ERR_POPUP_TITLE), System.Windows.MessageBoxButton.OK);
                    }
                    else
                    {
                        Utils.LogError("License activation key can't be validated");
                        System.Windows.MessageBox.Show(mLocale.getValue(Constants.C_ACTIVATION_ERROR_POPUP_TEXT), mLocale.getValue(Constants.C_ACTIVATION_ERROR_POPUP_TITLE), System.Windows.MessageBoxButton.OK);
                    }
                }
                else if (mAsyncManager.hasMessage(AsyncOperations.AO_CHECK_UPDATE))
                {
                    RequestReplyReader lReply = mAsyncManager.popMessage<RequestReplyReader>(AsyncOperations.AO_CHECK_UPDATE);

                    // A non-OK reply goes to the error branches below, which may erase the key and
                    // restart init.
                    if (lReply.Code == Constants.C_CHECK_UPDATE_OK)
                    {
                        mNewLicense = lReply.License;

                        // Check if a new version is available
                        if (lReply.File != string.Empty && mProduct.Version != lReply.Version)
                        {
                            Utils.LogInfo("A new version is available (" + lReply.Version + "), current is " + mProduct.Version);

                            // When auto-update is off, the user is asked; answering No continues
                            // with the resource files on the current version.
                            bool aShallUpdate = mConfiguration.getAutoUpdate();
                            if (!aShallUpdate)
                            {
                                MessageBoxResult aResult = System.Windows.MessageBox.Show(mLocale.getValue(Constants.C_UPDATE_POPUP_TEXT), mLocale.getValue(Constants.C_UPDATE_POPUP_TITLE), System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Information);
                                if (aResult == MessageBoxResult.Yes)
                                {
                                    Utils.LogInfo("User wants to update now");
                                    aShallUpdate = true;
                                }
                            }
                            else
                            {
                                Utils.LogInfo("Auto update");
                            }
                            
                            if (aShallUpdate)
                            {
                                mAsyncManager.beginDownloadUpdate(this, mProduct.getDownloadPath(), mConfiguration.getServerAddress(), mProduct.getWebProxy().Object, lReply);
                                SetProgressText( mLocale.getValue(Constants.C_DOWNLOAD_UPDATE_STEP) );

                                // The return skips the resource-file steps. On this path they run
                                // only if the download or unzip fails, because a completed apply
                                // closes the launcher.
                                return;
                            }
                            else
                            {
                                Utils.LogInfo("User doesn't want to update now, checking resource files");
                            }
                        }

                        // No update
                        if (beginResFile())
                        {                      
                        }
                        else
                        {
                            // beginResFile starts the first resource check when there is one; only
                            // when there are none does the product start directly.
                            Utils.LogInfo("No resource file to process, starting application");
                            StartApp();
                        }
                    }
                    else
                    {
                        if (lReply.Code == Constants.C_CHECK_UPDATE_REVOKED_AK)
                        {
                            Utils.LogError("Update server revoked activation key");
                            System.Windows.MessageBox.Show(mLocale.getValue(Constants.C_REVOKED_KEY_TEXT), mLocale.getValue(Constants.C_REVOKED_KEY_TITLE), System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                            // Erasing the key and restarting init makes the next AO_WAIT_FOR_INIT
                            // take the no-key branch, which opens the login window.
                            mProduct.eraseActivationKey();
                            mAsyncManager.beginInit(Constants.C_INIT_TIME_MS);
                        }
                        else if (lReply.Code == Constants.C_CHECK_UPDATE_WRONG_H_KEY)
                        {
                            Utils.LogError("Update server didn't validate activation key against hardware key");
                            System.Windows.MessageBox.Show(mLocale.getValue(Constants.C_WRONG_AK_HK_TEXT), mLocale.getValue(Constants.C_WRONG_AK_HK_TITLE), System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                            mProduct.eraseActivationKey();
                            mAsyncManager.beginInit(Constants.C_INIT_TIME_MS);
                        }
                        else if (lReply.Code == Constants.C_CHECK_UPDATE_UNKNOWN_KEY)
                        {
                            Utils.LogError("Update server didn't validate activation key (unknown)");
                            System.Windows.MessageBox.Show(mLocale.getValue(Constants.C_WRONG_AK_HK_TEXT), mLocale.getValue(Constants.C_WRONG_AK_HK_TITLE), System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                            mProduct.eraseActivationKey();
                            mAsyncManager.beginInit(Constants.C_INIT_TIME_MS);
                        }
                        else if (lReply.Code == Constants.C_CHECK_UPDATE_PENDING_AK)
                        {
                            Utils.LogError("Update server indicates that the simu needs to reactivate its AK");
                            if(mProduct.ActivationKey != null)
                            {
                                // The key is validated again through ActivationManager, and
                                // OnPendingAKChecked continues the flow with the result.
                                mActivManager.OnValidate(mProduct.ActivationKey, OnPendingAKChecked);
                            }
                        }
                        else
                        {
                            Utils.LogError("Update call error (" + lReply.Code + ")" );
                            // Any unlisted error code is logged, and the current install is still
                            // started.
                            StartApp();
                        }
                    }
                }
                else if (mAsyncManager.hasMessage(AsyncOperations.AO_DOWNLOAD_UPDATE_FILE))
                {
                    string lDownloadFile = mAsyncManager.popMessage<string>(AsyncOperations.AO_DOWNLOAD_UPDATE_FILE);

                    // A null or empty path means the download failed, so the launcher falls back
                    // to the resource-file steps on the current version.
                    if (!string.IsNullOrEmpty(lDownloadFile))
                    {
                        mAsyncManager.beginUnzipUpdate(this, lDownloadFile, mProduct.getUpdateExtractPath());
                        SetProgressText( mLocale.getValue(Constants.C_UNZIP_UPDATE_STEP) );
                    }
                    else
                    {
                        System.Windows.MessageBox.Show(mLocale.getValue(Constants.C_DLED_FAILED_TEXT), mLocale.getValue(Constants.C_DLED_FAILED_TITLE), System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);

                        // Fallback: download resource file
                        if (beginResFile())
                        {
                        }
                        else
                        {
                            StartApp();
                        }
                    }
                }
                else if (mAsyncManager.hasMessage(AsyncOperations.AO_UNZIP_UPDATE_FILE))
                {
                    // Stored in a field because the apply step after archiving needs this folder.
                    mUnzipPath = mAsyncManager.popMessage<string>(AsyncOperations.AO_UNZIP_UPDATE_FILE);
                    if (!string.IsNullOrEmpty(mUnzipPath))
                    {
                        SetProgressText( mLocale.getValue(Constants.C_ARCHIVE_STEP) );
                        // The current install is archived before the update is applied over it.
                        mAsyncManager.beginArchive(this, mProduct.getArchivePath(), mProduct.RootPath);
                    }
                    else
                    {
                        System.Windows.MessageBox.Show(mLocale.getValue(Constants.C_UNZIP_FAILED_TEXT), mLocale.getValue(Constants.C_UNZIP_FAILED_TITLE), System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);

                        // Fallback: download resource file
                        if (beginResFile())
                        {
                        }
                        else
                        {
                            StartApp();
                        }
                    }
                }
                else if (mAsyncManager.hasMessage(AsyncOperations.AO_ARCHIVE))
                {
                    mAsyncManager.popMessage<string>(AsyncOperations.AO_ARCHIVE);
                    
                    SetProgressText( mLocale.getValue(Constants.C_APPLY_UPDATE_STEP) );
                    // Copies the extracted update into the product root; its completion is handled
                    // by the AO_APPLY_UPDATE branch.
                    mAsyncManager.beginApplyUpdate(mUnzipPath, mProduct.RootPath);
                }
                else if (mAsyncManager.hasMessage(AsyncOperations.AO_APPLY_UPDATE))
                {
                    mAsyncManager.popMessage<string>(AsyncOperations.AO_APPLY_UPDATE);

                    // After an update is applied, the launcher closes instead of running the
                    // product.
                    QuitApp();
                }
                else if (mAsyncManager.hasMessage(AsyncOperations.AO_CHECK_RES_FILE))
                {
                    RequestReplyReader lReply = mAsyncManager.popMessage<RequestReplyReader>(AsyncOperations.AO_CHECK_RES_FILE);

                    if (lReply.Code == Constants.C_CHECK_RES_FILE_OK)
                    {
                        // The current entry of the product's resource-file iteration, set by
                        // beginResFile or NextResFile.
                        MbResFile currentResFile = mProduct.getCurrentResFile();

                        // If a resource file is present on server : download it
                        if (lReply.ResFileName.Length > 0)
                        {
                            currentResFile.FileName = lReply.ResFileName;

                            // Deploy needed
                            if (currentResFile.needsUpdate(lReply.ResFileName, mProduct.RootPath))
                            {
                                // The old copy is removed before the new download is deployed.
                                currentResFile.clean(mProduct.RootPath);
                                mAsyncManager.beginDownloadResFile(currentResFile, this, mProduct.getDownloadPath(), mConfiguration.getServerAddress(), mProduct.getWebProxy().Object, lReply);
                                SetProgressText( mLocale.getValue(Constants.C_DOWNLOAD_RES_FILE_STEP) );

                                // The return hands the iteration over to the AO_DOWNLOAD_RES_FILE
                                // branch, which moves to the next file.
                                return;
                            }
                        }
                        else    // No resource file on server : clean all up
                        {
                            currentResFile.clean(mProduct.RootPath);
                        }

                        if (NextResFile())
                        {
                        }
                        else
                        {
                            StartApp();
                        }
                    }
                    else
                    {
                        // An error reply stops the iteration; the remaining resource files are
                        // skipped and the product starts.
                        Utils.LogError("Res file [" + mProduct.getCurrentResFile().Key + "] call error (" + lReply.Code + ")");
                        StartApp();
                    }
                }
                else if (mAsyncManager.hasMessage(AsyncOperations.AO_DOWNLOAD_RES_FILE))
                {
                    string lDownloadFile = mAsyncManager.popMessage<string>(AsyncOperations.AO_DOWNLOAD_RES_FILE);

                    if (!string.IsNullOrEmpty(lDownloadFile))
                    {
                        MbResFile currentResFile = mProduct.getCurrentResFile();

                        // Deploys under the name recorded during the check step.
                        currentResFile.deploy(lDownloadFile, currentResFile.FileName, mProduct.RootPath);
                    }
                    else
                    {
                        // A failed download is only logged; the iteration continues, so one
                        // missing resource never blocks launching.
                        Utils.LogError("Res file [" + mProduct.getCurrentResFile().Key + "] download error");
                    }

                    if (NextResFile())
                    {
                    }
                    else
                    {
                        StartApp();
                    }
                }
                else if (mAsyncManager.hasMessage(AsyncOperations.AO_RUN_PRODUCT))
                {
                    // The product has been started, so the launcher closes.
                    mAsyncManager.popMessage<string>(AsyncOperations.AO_RUN_PRODUCT);

                    QuitApp();
                }
            }
        }

        public void OnLoginWindow_Closing(bool loggedIn)
        {
            // On success the shared LoginManager goes to AsyncManager, so the later organization
            // and refresh requests can use its tokens.
            if (loggedIn)
            {
                mAsyncManager.setLoginManager(mLoginManager);
                mAsyncManager.beginFetchOrganizationsList(mConfiguration.getServerAddress(), mProduct.getWebProxy().Object);
            }            
            else
            {
                Utils.LogError("User did not signed in");
                QuitApp();
            }
        }

        public void OnLicensesWindow_Closing(bool activationSuccesful)
        {
            if (activationSuccesful)
            {
                // The activation key is now stored, so the next init result takes the update-check
                // branch; the main window, hidden at login, is shown again.
                mAsyncManager.beginInit(Constants.C_INIT_TIME_MS);
                this.Dispatcher.Invoke(() => { this.Show(); this.Activate(); });
            }
            else
            {
                Utils.LogError("User did not select a license to activate");
                QuitApp();
            }
        }

        private void OnPendingAKChecked( bool activationSuccesful)
        {
            if(activationSuccesful)
            {
                // Restarting init reruns the update check with the key that has just been
                // validated again.
                mAsyncManager.beginInit(Constants.C_INIT_TIME_MS);
            }
            else
            {
                Utils.LogError("Incorrect activation key after check update pending AK");
                // The key is erased, so the next launch goes straight to the login path.
                mProduct.eraseActivationKey();
                QuitApp();
            }
        }

        private void CheckAccessTokenValidity()
        {
            // Runs only after storeInfos and while no refresh is pending, so at most one refresh
            // request is outstanding at a time.
            if(mLoginManager.LoggedIn && ! mLoginManager.RefreshTokenInProgress)
            {
                int aExpirationDate = mLoginManager.getAccessTokenExpirationDate();
                // Refreshes once expiry falls within the threshold. For example, with expiry 1300,
                // now 1250 and a threshold of 60, 1300 <= 1310, so a refresh starts.
                if(aExpirationDate <= ( Utils.GetCurrentTimeStamp() + Constants.C_REFRESH_TOKEN_SECONDS_THRESH ))
                {
                    mAsyncManager.beginRefreshToken(mConfiguration.getServerAddress(), mProduct.getWebProxy().Object);
                    // Set right after the request starts; the AO_REFRESH_TOKEN branch clears it.
                    mLoginManager.RefreshTokenInProgress = true;
                }                
            }            
        }

        private void Logout()
        {
            // Only starts the request; OnWindowClosing calls Shutdown right after this returns.
            mAsyncManager.beginLogout(mConfiguration.getServerAddress(), mProduct.getWebProxy().Object);
        }

        private void DisplayGenericError()
        {
            System.Windows.MessageBoxResult lResult = System.Windows.MessageBox.Show(mLocale.getValue(Constants.C_ERROR_SYSTEM), mLocale.getValue(Constants.C_ERROR_SYS_TITLE), System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            // The launcher closes once the user acknowledges the OK-only box.
            if (lResult == System.Windows.MessageBoxResult.OK)
            {
                QuitApp();
            }
        }

        private bool beginResFile()
        {
            // Restarts the product's resource-file iteration at its first entry. It returns false
            // when there is none, and the caller then starts the product directly.
            MbResFile resFile = mProduct.beginResFile();
            if (resFile == null)
            {
                return false;
            }
            else
            {
                var hmacEnabled = mConfiguration.isHMacSupportEnabled();
                mAsyncManager.beginCheckResFile(resFile, mProduct.ActivationKey, Utils.GetHardwareKey(hmacEnabled), mProduct.Version, mConfiguration.getServerAddress(), mProduct.getWebProxy().Object );
                SetProgressText( mLocale.getValue(Constants.C_CHECK_RES_FILE_STEP) );

                // True means a check is in flight; its reply comes back as AO_CHECK_RES_FILE.
                return true;
            }
        }

        private bool NextResFile()
        {
            // Moves the iteration forward; null means every resource file has been handled, and
            // the caller starts the product.
            MbResFile lResFile = mProduct.getNextResFile();
            if (lResFile == null)
            {
                return false;
            }
            else
            {
                var hmacEnabled = mConfiguration.isHMacSupportEnabled();
                mAsyncManager.beginCheckResFile(lResFile, mProduct.ActivationKey, Utils.GetHardwareKey(hmacEnabled), mProduct.Version, mConfiguration.getServerAddress(), mProduct.getWebProxy().Object );
                SetProgressText( mLocale.getValue(Constants.C_CHECK_RES_FILE_STEP) );

                return true;
            }
        }

        private void StartApp()
        {
            SetProgressText(mLocale.getValue(Constants.C_RUN_STEP));

            // The license received from the update check is applied only just before launch,
            // whichever path led here.
            if (mNewLicense != string.Empty)
            {
                mProduct.updateLicense(mNewLicense);
            }

            if (!mProduct.RunScriptFileName.Equals(string.Empty))
            {
                // The script starts after the pre-run wait. Meanwhile the bar loops, and Maximum
                // is resized so one sweep lasts about that wait.
                mAsyncManager.beginRunProduct(mProduct.RunScriptFileName, Constants.C_PRE_RUN_SCRIPT_WAIT_TIME);
                SetProgressBarValue(-1);

                // The wait is divided by 1000 with truncation; for example, a wait of 2500 gives 2
                // seconds.
                ComputeStepsToReachEndInNSeconds(Constants.C_PRE_RUN_SCRIPT_WAIT_TIME / 1000);
            }
            else
            {
                // Without a run script there is nothing to launch, so the launcher warns the user
                // and closes.
                System.Windows.MessageBox.Show(mLocale.getValue(Constants.C_NO_CURRENT_VERSION_TEXT), mLocale.getValue(Constants.C_NO_CURRENT_VERSION_TITLE), System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                QuitApp();
            }
        }
        
        private void QuitApp()
        {
            // Close must run on the UI thread because the timer thread also calls QuitApp.
            Application.Current.Dispatcher.Invoke(() => { this.Close(); });
        }

    }
}
