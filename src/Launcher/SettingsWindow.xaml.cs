/*
 * Settings window for the hardware key, activation key, language and proxy. The constructor copies
 * the current values from the shared ProductConfiguration and LocaleLoader into the controls, and
 * each handler writes back to them. Language changes are applied and saved at once, and the
 * activation key is erased on click. Proxy values are validated and written only after the user
 * confirms. The stored proxy is split into host and port fields for editing and joined again as
 * 'host:port' on save.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

using Launcher.Network;
using Launcher.Configuration;
using Launcher.Locale;

namespace Launcher
{
    public partial class SettingsWindow : MahApps.Metro.Controls.MetroWindow
    {
        private ConfigurationLoader mConfiguration;
        private ProductConfiguration mProduct;

        private LocaleLoader mLocale;

        /// <summary>
        /// Constructor
        /// </summary>
        public SettingsWindow(ConfigurationLoader pConfiguration, ProductConfiguration pProduct, LocaleLoader pLocale)
        {
            this.mConfiguration = pConfiguration;
            this.mProduct = pProduct;
            this.mLocale = pLocale;

            InitializeComponent();

            this.HardwareKey.Text = Utils.GetHardwareKey(false);
            if(this.mProduct.hasActivationKey())
                this.ActivationKey.Text = this.mProduct.ActivationKey;

            // List all locales available and select the currently loaded one
            LanguageSelect.ItemsSource = mLocale.getAvailableLocales();
            // IndexOf returns -1 when the loaded locale isn't among the available ones, which
            // leaves the list with no selection.
            LanguageSelect.SelectedIndex = LanguageSelect.Items.IndexOf(mLocale.getLoadedLocale());

            // Fill proxy values
            FillProxyValues();

            // Update locales in controls
            UpdateLocales();
        }

        private void FillProxyValues()
        {
            MbWebProxy lMbWebProxy = mProduct.getWebProxy();

            string lURLStr = String.Empty;
            string lPortStr = String.Empty;

            // The stored proxy has the form 'host[:port]': 'proxy.local:8080' fills Url with
            // 'proxy.local' and Port with '8080', while an empty URL leaves both fields blank.
            string[] lURLElem = lMbWebProxy.Url.Split(':');
            if (lURLElem.Length >= 1)
            {
                lURLStr = lURLElem[0];
                if (lURLElem.Length > 1)
                {
                    lPortStr = lURLElem[1];
                }
            }

            this.Url.Text = lURLStr;
            this.Port.Text = lPortStr;
            this.Login.Text = lMbWebProxy.Login;
            this.Password.Password = lMbWebProxy.Password;
        }

        /// <summary>
        /// Update controls using the new locale
        /// </summary>
        private void UpdateLocales()
        {
            // Only the title, the tab headers and the general-tab labels and buttons are
            // relabelled here.
            this.Title = mLocale.getValue(Constants.C_SETTINGS);

            GeneralTabItem.Header = mLocale.getValue(Constants.C_GENERAL);
            NetworkTabItem.Header = mLocale.getValue(Constants.C_NETWORK);

            HardwareKeyLabel.Content = mLocale.getValue(Constants.C_HW_KEY);
            CopyButton.Content = mLocale.getValue(Constants.C_COPY);
            ActivationKeyLabel.Content = mLocale.getValue(Constants.C_ACTIVATION_KEY);
            ResetKeyButton.Content = mLocale.getValue(Constants.C_RESET_KEY);
            LanguageSelectLabel.Content = mLocale.getValue(Constants.C_LANGUAGE);
        }

        protected void LanguageSelect_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Load new language file
            mLocale.loadLocale(LanguageSelect.SelectedItem.ToString());

            // When the loaded name comes back empty, nothing is relabelled, saved or logged.
            if(mLocale.getLoadedLocale() != String.Empty)
            {
                // Update controls with the new locales
                UpdateLocales();

                // Save modification
                mLocale.updateConfiguration(mConfiguration);
                // The locale writes its choice into the shared configuration first, and then the
                // configuration is saved.
                mConfiguration.save();

                Utils.LogInfo("User changed language to " + LanguageSelect.SelectedItem.ToString());
            }
        }

        private void CopyButton_Click(object sender, RoutedEventArgs e)
        {
            // Copies the key as shown in the text box.
            System.Windows.Clipboard.SetText(this.HardwareKey.Text);
        }

        private void ResetKeyButton_Click(object sender, RoutedEventArgs e)
        {
            // Erases the key in the shared product configuration right away, not on Save.
            this.mProduct.eraseActivationKey();
            this.ActivationKey.Text = String.Empty;
        }

        /// <summary>
        /// Only clears the fields; the stored proxy changes only if Save is then confirmed.
        /// </summary>
        private void ClearButton_Click(object sender, RoutedEventArgs e)
        {
            this.Url.Text = String.Empty;
            this.Port.Text = String.Empty;
            this.Login.Text = String.Empty;
            this.Password.Password = String.Empty;
        }

        /// <summary>
        /// The checks run in order (credential spacing, host, port), and each failure shows a
        /// message and returns before anything is saved.
        /// </summary>
        private async void SaveButton_Click(object sender, RoutedEventArgs e)
        {
            // Cache values
            string lIP = this.Url.Text.Trim();
            string lPort = this.Port.Text.Trim();
            string lLogin = this.Login.Text.Trim();
            string lPassword = this.Password.Password.Trim();

            // Check entries
            if (lLogin != this.Login.Text || lPassword != this.Password.Password)
            {
                // Trimming changed a value, so the login or password had leading or trailing
                // spaces, as in ' bob'; such input is rejected rather than silently stripped.
                await MahApps.Metro.Controls.Dialogs.DialogManager.ShowMessageAsync(this,
                    mLocale.getValue(Constants.C_NETWORK_DIALOG_TITLE),
                    mLocale.getValue(Constants.C_CREDENTIALS_SPACE));
                return;
            }
            // Check hostname
            if (lIP.Contains(":"))
            {
                // A colon in the host is refused because the port is entered separately and joined
                // with ':' on save.
                await MahApps.Metro.Controls.Dialogs.DialogManager.ShowMessageAsync(this,
                    mLocale.getValue(Constants.C_NETWORK_DIALOG_TITLE),
                    mLocale.getValue(Constants.C_INVALID_URL));
                return;
            }

            // Check port (if any)
            if (lPort.Length > 0)
            {
                try
                {
                    // Only the exception matters: non-digits and values above 65535, such as
                    // '70000', fail, while '0' to '65535' pass. An empty port skips this check.
                    Convert.ToUInt16(lPort);
                }
                catch (Exception)
                {
                    await MahApps.Metro.Controls.Dialogs.DialogManager.ShowMessageAsync(this,
                        mLocale.getValue(Constants.C_NETWORK_DIALOG_TITLE),
                        mLocale.getValue(Constants.C_INVALID_PORT));
                    return;
                }
            }

            var lDialogSettings = new MahApps.Metro.Controls.Dialogs.MetroDialogSettings
            {
                AffirmativeButtonText = mLocale.getValue(Constants.C_VALIDATE_TEXT),
                NegativeButtonText = mLocale.getValue(Constants.C_CANCEL_TEXT),
            };

            // Nothing is saved unless the user picks the affirmative button; cancel simply ends
            // the handler.
            var lDialogResult = await MahApps.Metro.Controls.Dialogs.DialogManager.ShowMessageAsync(this,
                mLocale.getValue(Constants.C_NETWORK_DIALOG_TITLE),
                mLocale.getValue(Constants.C_NETWORK_CONFIRM),
                MahApps.Metro.Controls.Dialogs.MessageDialogStyle.AffirmativeAndNegative,
                lDialogSettings);

            if (lDialogResult == MahApps.Metro.Controls.Dialogs.MessageDialogResult.Affirmative)
            {
                string lURL = lIP;
                if (lPort.Length > 0)
                {
                    // The port is appended only when given: host 'proxy.local' and port '8080'
                    // give 'proxy.local:8080'.
                    lURL += ":" + lPort;                
                }

                // The password is logged as '***' when set, or as empty.
                Utils.LogInfo("NetworkSettings: saving new proxy configuration {'"+lURL+"' '" + lLogin + "' '" + (lPassword.Length > 0 ? "***" : "") + "'}");

                this.mProduct.setWebProxy(lURL, lLogin, lPassword);
                // The new proxy is set and then written to its file before the success message is
                // shown.
                this.mProduct.updateProxyConfFile();

                await MahApps.Metro.Controls.Dialogs.DialogManager.ShowMessageAsync(this,
                    mLocale.getValue(Constants.C_NETWORK_DIALOG_TITLE),
                    mLocale.getValue(Constants.C_NETWORK_SAVED));
            }
        }
    }
}
