/*
 * Starts the launcher. It applies a custom ControlzEx theme, opens the log, and loads the
 * configuration, product settings and locale. Command-line arguments then decide whether to open
 * the main window, open only the settings window, or do a one-off action and exit. The three
 * loaded objects are kept in fields because ParseArgs reads them when it builds the settings
 * window, so they must be assigned before it runs. Once the configuration file is found, the usage
 * and info block is logged whatever the arguments are.
 */
using System;
using MahApps.Metro;
using System.Windows;
using System.Windows.Media;

using Launcher.Configuration;
using Launcher.Locale;
using Launcher.Network;

namespace Launcher
{
    public partial class App : Application
    {
        /// <summary>
        /// Shared with MainWindow and SettingsWindow, which are handed these same instances.
        /// </summary>
        ConfigurationLoader mConfiguration;
        ProductConfiguration mProduct;
        LocaleLoader mLocale;

        /// <summary>
        /// Process friendly name, used here only to print the usage line.
        /// </summary>
        String mApplicationName;

        void Application_Startup(object sender, StartupEventArgs e)
        {
            // Initialize app components
            InitializeComponent();

            // Add Vulcan theme
            ControlzEx.Theming.ThemeManager.Current.AddTheme(
                new ControlzEx.Theming.Theme(
                    "VulcanTheme",
                    "VulcanTheme",
                    "Light",
                    "Orange",
                    Constants.C_VULCAN_PRIMARY_COLOR,
                    new SolidColorBrush(Constants.C_VULCAN_PRIMARY_COLOR),
                    true,
                    false));
            // Switches this application to the theme registered just above, by its name.
            ControlzEx.Theming.ThemeManager.Current.ChangeTheme(this, "VulcanTheme", false);

            // Initialize logger
            Utils.InitializeLogger(Utils.GetPathFromApplication("./launcher.log"));
            Utils.LogInfo("=========================================================");
            Utils.LogInfo("Launcher v" + Constants.C_LAUNCHER_VERSION);
            Utils.LogInfo("Location: " + Utils.GetApplicationPath());

            // Should config file be updated with HWkey (no if using C_DISPLAY_HK_ARG)
            bool lShouldUpdateConfig = ShouldUpdateConfig(e);

            // Load configuration
            mConfiguration = new ConfigurationLoader(Utils.GetPathFromApplication(Constants.C_CONFIG));
            mProduct = new ProductConfiguration(mConfiguration, lShouldUpdateConfig);
            mLocale = new LocaleLoader(mConfiguration);

            // Load local settings
            mApplicationName = AppDomain.CurrentDomain.FriendlyName;

            // Test if configuration file exists
            if (mConfiguration.NotFound)
            {
                // The product and locale objects were already built from the missing file;
                // returning here skips argument parsing, the info log and the closing separator
                // line.
                MessageBox.Show("Configuration file not found", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                this.Shutdown();
                return;
            }

            // Parse command line
            bool lBootloaderCanRun = ParseArgs(e, mProduct);

            // Print info message
            DisplayInfo(mApplicationName, mProduct, mLocale);

            // Run main window
            if (lBootloaderCanRun)
            {
                Utils.LogInfo("");

                // Display PROXY information (DEBUG)
                MbWebProxy lCurrentWebProxy = mProduct.getWebProxy();
                if (lCurrentWebProxy.IsEnabled)
                {
                    // Only the login is written out; the password is replaced by '***'.
                    Utils.LogInfo("PROXY defined: '" + lCurrentWebProxy.Url + "'" + (lCurrentWebProxy.IsCredentialsEnabled ? " ['" + lCurrentWebProxy.Login + "'/'***']" : ""));
                }
                else
                {
                    Utils.LogInfo("No PROXY defined");
                }

                // Check for locales and fix locale configuration if needed
                if (!String.IsNullOrEmpty(mLocale.getLoadedLocale()))
                {
                    // The main window opens only when a locale was actually loaded; an empty
                    // loaded name means no language file was found.
                    this.MainWindow = new MainWindow(mConfiguration, mProduct, mLocale);
                    this.MainWindow.Show();
                }
                else
                {
                    Utils.LogError("No locales could be found. Exiting");

                    MessageBox.Show("The languages' files could not be found.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    this.Shutdown();
                }
            }
            else if (this.Windows.Count == 0)
            {
                // ParseArgs returned false. If it opened the settings window, that window keeps
                // the app running; otherwise (help, hardware key, network reset) no window exists
                // and the app is closed.
                this.Shutdown();
            }

            // End launcher
            Utils.LogInfo("=========================================================");
        }

        /// <summary>
        /// Writes the usage text for each supported argument and a snapshot of identifying values
        /// to the log, showing 'N/A' where the product or locale lacks a value. It depends only on
        /// its parameters, Utils and the environment.
        /// </summary>
        public static void DisplayInfo(string pApplicationName, ProductConfiguration pProduct, LocaleLoader pLocale)
        {
            Utils.LogInfo("Usage:");
            Utils.LogInfo("\t" + pApplicationName + " [" + Constants.C_HELP_ARG + "] [" + Constants.C_SETTINGS_ARG + "] [" + Constants.C_RESET_KEY_CMD_ARG + "] [" + Constants.C_RESET_NETWORK_SETTINGS_CMD_ARG + "] [" + Constants.C_DISPLAY_HK_ARG + "] : Run the bootloader");
            Utils.LogInfo("\t" + Constants.C_HELP_ARG + "\t\t\t: Display this message and exit");
            Utils.LogInfo("\t" + Constants.C_SETTINGS_ARG + "\t\t: Display settings window");
            Utils.LogInfo("\t" + Constants.C_RESET_KEY_CMD_ARG + "\t\t: Reset current activation key and run the bootloader");
            Utils.LogInfo("\t" + Constants.C_RESET_NETWORK_SETTINGS_CMD_ARG + "\t\t: Reset current network settings and quit");
            Utils.LogInfo("\t" + Constants.C_DISPLAY_HK_ARG + "\t\t: Output hardware key to the console");

            Utils.LogInfo("Info:");
            // The hardware key comes from GetHardwareKey(false); the HMAC line below uses
            // GetHardwareKey(true).
            Utils.LogInfo("\tHardware key\t: " + Utils.GetHardwareKey(false));
            Utils.LogInfo("\tActivation key\t: " + (pProduct.hasActivationKey() ? pProduct.ActivationKey : "N/A"));
            Utils.LogInfo("\tProduct version\t: " + (pProduct.HasVersion() ? pProduct.Version : "N/A"));
            Utils.LogInfo("\tCurrent lang\t: " + (!String.IsNullOrEmpty(pLocale.getLoadedLocale()) ? pLocale.getLoadedLocale() : "N/A"));
            Utils.LogInfo("\tHMAC\t\t\t: " + Utils.GetHardwareKey(true));
            Utils.LogInfo("\tMachine Name\t: " + Environment.MachineName);
        }

        /// <summary>
        /// Scans every argument, so the switch's position doesn't matter: args [settings,
        /// display-key] still return false and leave the config file unchanged.
        /// </summary>
        private bool ShouldUpdateConfig(StartupEventArgs e)
        {
            foreach (String lArg in e.Args)
            {
                if (lArg == Constants.C_DISPLAY_HK_ARG)
                {
                    // For process that only need to display hardware key let the config file unchanged
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Handles arguments in order and returns at the first switch that ends normal startup
        /// (hardware key, settings, help, network reset), so later arguments are ignored. Only
        /// reset-key lets the scan go on: [reset-key, settings] erases the key and then opens
        /// settings, while [settings, reset-key] opens the window and never erases the key. Unknown
        /// arguments are skipped.
        /// </summary>
        private bool ParseArgs(StartupEventArgs e, ProductConfiguration pProduct)
        {
            foreach (String lArg in e.Args)
            {
                if (lArg == Constants.C_DISPLAY_HK_ARG)
                {
                    // Print hardware key in log and display window
                    Utils.LogInfo("Argument: " + lArg);
                    Utils.LogInfo(FingerPrint.Get(false), true);

                    return false;
                }
                else if (lArg == Constants.C_SETTINGS_ARG)
                {
                    // Reads the fields rather than pProduct, so it relies on Application_Startup
                    // having assigned them; returning false leaves this as the only window, which
                    // keeps the application alive.
                    SettingsWindow lSettingsWindow = new SettingsWindow(this.mConfiguration, this.mProduct, this.mLocale);
                    lSettingsWindow.Show();

                    return false;
                }
                else if (lArg == Constants.C_HELP_ARG)
                {
                    Utils.LogInfo("Argument: " + lArg);
                    return false;
                }
                else if(lArg == Constants.C_RESET_KEY_CMD_ARG)
                {
                    Utils.LogInfo("Argument: " + lArg);
                    // No return: after the key is erased the scan continues and, if nothing else
                    // stops it, the bootloader runs.
                    pProduct.eraseActivationKey();
                }
                else if(lArg == Constants.C_RESET_NETWORK_SETTINGS_CMD_ARG)
                {
                    Utils.LogInfo("Argument: " + lArg);

                    // Clean proxy config
                    pProduct.eraseWebProxy();
                    // The cleared proxy is written back to its file before returning false, so the
                    // app exits with the network settings reset.
                    pProduct.updateProxyConfFile();

                    return false;
                }
            }

            // Continue normal flow of execution
            return true;
        }
    }
}
