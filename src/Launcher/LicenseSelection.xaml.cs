/*
 * Builds a window that lists organizations in a hamburger menu, loads the licenses and product
 * logo for the chosen one, and activates a license picked from the list or typed in by hand. The
 * constructor creates one menu item per organization and starts loading their logos in the
 * background. Choosing an item records that organization on AsyncManager and starts a product
 * fetch and a license fetch. Outside code then passes the licenses to SetLicenses, which fills the
 * item's license collection and clears Busy. An activation shows a progress dialog and hands the
 * key to ActivationManager. Setting ActivationSuccesful to true ends in a success dialog and
 * closes the window, and the closing delegate reports the result.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using Launcher.Configuration;
using System.ComponentModel;
using Vulcan;
using Launcher.Network;
using Launcher.Locale;
using MahApps.Metro.Controls;
using MahApps.Metro.Controls.Dialogs;
using MahApps.Metro.IconPacks;



namespace Launcher
{
    /// <summary>
    /// Logique d'interaction pour LicenseSelection.xaml
    /// </summary>
    public partial class LicenseSelection : MetroWindow
    {
        /// <summary>
        /// Called once the window is closing, with the value of ActivationSuccesful at that moment.
        /// </summary>
        public delegate void OnWindowClosingDelegate(bool status);

        public static readonly FontFamily C_ROBOTO_MEDIUM = new FontFamily("Roboto Medium");
        public static readonly FontFamily C_ROBOTO_LIGHT = new FontFamily("Roboto Light");

        /// <summary>
        /// Status colour for licenses whose raw Status is "ACTIVATED". It is used for the card's
        /// status brush and for the status run in the tooltip.
        /// </summary>
        public static readonly Color C_ACTIVATED_COLOR = new Color()
        {
            R = 145,
            G = 204,
            B = 154,
            A = 255
        };

        /// <summary>
        /// Status colour for every license whose Status is not "ACTIVATED".
        /// </summary>
        public static readonly Color C_AVAILABLE_COLOR = new Color()
        {
            R = 137,
            G = 137,
            B = 137,
            A = 255
        };

        public static readonly Color C_ACTIVATED_BG_BUTTON_COLOR = new Color()
        {
            R = 220,
            G = 220,
            B = 220,
            A = 255
        };

        protected ConfigurationLoader mConfiguration;
        protected ProductConfiguration mProduct;
        protected AsyncManager mAsyncManager;
        protected LocaleLoader mLocale;
        protected ActivationManager mActivManager;
        protected List<Organization> mOrganizations;
        /// <summary>
        /// Set to null when a menu item is chosen and filled again by SetLicenses. SetProducts
        /// tests for null to know whether there are license items to rebuild.
        /// </summary>
        protected List<Vulcan.License> mLicensesList;
        protected List<Vulcan.Product> mProducts;

        /// <summary>
        /// Set by TryActivate. CloseProgressDialog and the ActivationSuccesful setter assume a
        /// progress dialog has already been opened.
        /// </summary>
        protected ProgressDialogController mProgressController;

        /// <summary>
        /// Keyed by organization id so PopulateLicenses can find the menu item of the organization
        /// that AsyncManager holds as current. If two organizations share an id, the later one wins
        /// here, but both still appear in the menu.
        /// </summary>
        protected Dictionary<string, OrganizationItem> mOrgaItems;

        protected bool activationSuccesful = false;

        protected OnWindowClosingDelegate OnWindowClosing;

        /// <summary>
        /// Setting false only stores the value. Setting true also closes the progress dialog, shows
        /// the success message and closes the window on OK, which in turn runs
        /// LicenseWindow_Closing.
        /// </summary>
        public bool ActivationSuccesful {
            get {return activationSuccesful; }
            set
            {
                activationSuccesful = value;
                if (value)
                {
                    // The async lambda runs as an Action, so Invoke returns at its first await.
                    // The setter therefore does not wait for the user to dismiss the dialog.
                    Dispatcher.Invoke(new Action(async () => {
                        CloseProgressDialog();
                        MessageDialogResult result = await DialogManager.ShowMessageAsync(this, mLocale.getValue(Constants.C_ACTIVATION_SUCCESS_POPUP_TITLE), mLocale.getValue(Constants.C_ACTIVATION_SUCCESS_POPUP_TEXT), MessageDialogStyle.Affirmative);
                        if (result == MessageDialogResult.Affirmative)
                        {
                            Close();
                        }
                    }));
                    
                }
            }
        }

        /// <summary>
        /// True from a menu selection until SetLicenses runs. While true, further menu selections
        /// are ignored, so only one license fetch is in flight.
        /// </summary>
        public bool Busy { get; set; }

        /// <summary>
        /// Empty until the product logo arrives. SetProducts treats the empty string as "no logo
        /// received yet".
        /// </summary>
        protected string mProductLogo = string.Empty;
        public LicenseSelection(ConfigurationLoader pConfiguration, ProductConfiguration pProduct, AsyncManager pAsyncManager, LocaleLoader pLocale, ActivationManager pActivManager, List<Organization> pOrganizations, OnWindowClosingDelegate pDelegate)
        {
            mConfiguration = pConfiguration;
            mProduct = pProduct;
            mAsyncManager = pAsyncManager;
            mLocale = pLocale;
            mOrganizations = pOrganizations;
            OnWindowClosing = pDelegate;
            mActivManager = pActivManager;
            mOrgaItems = new Dictionary<string, OrganizationItem>();
            
            // InitializeComponent runs before the other two calls because they write into the
            // window's named elements and resources.
            InitializeComponent();
            PopulateOrganizations();
            UpdateLocales();
        }

        /// <summary>
        /// The two menu strings are stored as window resources under the keys "OrganizationsLocale"
        /// and "AddLicense" rather than assigned to a control.
        /// </summary>
        private void UpdateLocales()
        {
            HelpOption.Label = mLocale.getValue(Constants.C_HELP);
            HelpText.Text = mLocale.getValue(Constants.C_LICENSES_DIRECTIVE_TEXT);
            Resources["OrganizationsLocale"] = mLocale.getValue(Constants.C_ORGANIZATIONS);
            Resources["AddLicense"] = mLocale.getValue(Constants.C_ADD_LICENSE);
        }

        /// <summary>
        /// Items are added in the order of mOrganizations, and the menu is cleared first. Each
        /// item's colour comes from the organization's Color string, converted by BrushConverter.
        /// </summary>
        private void PopulateOrganizations()
        {
            HamburgerMenuItems.Clear();
            foreach (Organization orga in mOrganizations)
            {
                OrganizationItem orgaModel = new OrganizationItem
                {
                    Id = orga.OrganizationId,
                    Label = orga.OrganizationName,
                    BackgroundColor = (SolidColorBrush)new BrushConverter().ConvertFromString(orga.Color),
                    DefaultLogo = Visibility.Hidden,
                    Organization = orga
                };

                // DefaultLogo stays hidden while a logo is loading. It becomes visible only when
                // there is no LogoId or the fetch fails, so the default logo does not flash before
                // the real one appears.
                if(orga.LogoId != null)
                {
                    mAsyncManager.BeginGetBase64Image(mConfiguration.getServerAddress(), orga.LogoId, mProduct.getWebProxy().Object, (string base64image) => {
                        Dispatcher.Invoke(new Action(() =>
                        {
                            // The image callback can run off the UI thread, so Glyph is set
                            // through the Dispatcher.
                            orgaModel.Glyph = base64image;
                        }));
                    }, () => {
                        orgaModel.DefaultLogo = Visibility.Visible;
                    });
                } else
                {
                    orgaModel.DefaultLogo = Visibility.Visible;
                }

                HamburgerMenuItems.Add(orgaModel);
                mOrgaItems[orgaModel.Id] = orgaModel;
            }
        }

        /// <summary>
        /// Clearing Busy here, after the licenses are shown, is what lets the menu accept another
        /// selection.
        /// </summary>
        public void SetLicenses(List<Vulcan.License> pLicenses)
        {
            mLicensesList = pLicenses;

            PopulateLicenses();

            Busy = false;
        }

        /// <summary>
        /// Requires the current organization on AsyncManager to be one of those given to the
        /// constructor. The collection is built in full and then assigned, so the binding sees a
        /// single Licenses change.
        /// </summary>
        private void PopulateLicenses()
        {
            OrganizationItem org = mOrgaItems[GetCurrentOrganization().OrganizationId];
            if (mLicensesList.Count > 0)
            {
                Dispatcher.Invoke(new Action(() => {
                    ObservableCollection<LicenseItem> licenses = new ObservableCollection<LicenseItem>();
                    foreach (Vulcan.License license in mLicensesList) {
                        // Each item takes the current mProductLogo, which may still be empty.
                        // SetProducts rebuilds the items once the first logo arrives.
                        licenses.Add(new LicenseItem(license, mProductLogo, mLocale));
                    }
                    org.Licenses = licenses;
                }));
            } else
            {
                org.Licenses = null;
                // Only sets the Text of the TextBlock that DisplayNoLicenseText(false) created
                // when the menu item was chosen.
                DisplayNoLicenseText(org, true);
            }

            SetLoading(false);
        }

        private async void LicenseButton_Click(object sender, RoutedEventArgs e)
        {
            // The clicked element's DataContext is the LicenseItem of its license card.
            LicenseItem license = (sender as FrameworkElement).DataContext as LicenseItem;

            // The same confirmation dialog is used for a first activation and a reactivation; only
            // its text depends on whether the license is already ACTIVATED.
            MessageDialogResult result = await Utils.DisplayModal(this, mLocale.getValue(Constants.C_ACTIV_LIC_POPUP_TITLE), license.License.Status == "ACTIVATED" ? mLocale.getValue(Constants.C_REACTIV_LIC_POPUP_TEXT) : mLocale.getValue(Constants.C_ACTIV_LIC_POPUP_TEXT),
                MessageDialogStyle.AffirmativeAndNegative,
                new MetroDialogSettings()
                {
                    AffirmativeButtonText = mLocale.getValue(Constants.C_ACTIVATE_TEXT),
                    NegativeButtonText = mLocale.getValue(Constants.C_CANCEL_TEXT),
                });

            if (result == MessageDialogResult.Affirmative)
            {
                TryActivate(license.License.ActivationKey);
            }
        }

        /// <summary>
        /// The current organization is kept by AsyncManager, not by this window.
        /// </summary>
        private Organization GetCurrentOrganization()
        {
            return mAsyncManager.getCurrentOrganization();
        }

        private void HamburgerMenuControl_OnItemInvoked(object sender, HamburgerMenuItemInvokedEventArgs e)
        {
            if (!Busy)
            {
                HamburgerMenuControl.Content = e.InvokedItem;

                if (!e.IsItemOptions && HamburgerMenuControl.IsPaneOpen)
                {
                    HamburgerMenuControl.IsPaneOpen = false;
                }

                // Rebuilds the directive text for the newly chosen item before the loading
                // indicator is shown.
                DisplayNoLicenseText(((OrganizationItem)HamburgerMenuControl.SelectedItem), false);

                SetLoading(true);
                // Cleared so a product logo arriving during the fetch does not rebuild license
                // items from the previous organization.
                mLicensesList = null;
                // Set before both fetches start, since neither fetch call receives an organization
                // argument.
                mAsyncManager.setCurrentOrganization(((OrganizationItem)HamburgerMenuControl.SelectedItem).Organization);
                mAsyncManager.beginFetchActiveProducts(mConfiguration.getServerAddress(), mProduct.getWebProxy().Object, SetProducts);

                Busy = true;
                // No callback is passed here; the result comes back through SetLicenses.
                mAsyncManager.beginFetchLicensesList(mConfiguration.getServerAddress(), mProduct.ProductName, mProduct.getWebProxy().Object);
            }
        }

        /// <summary>
        /// Looks up the product whose Tag equals ProductName and requests its logo. productLogoId
        /// is null if there is no product list or no match. No failure callback is given.
        /// </summary>
        private void SetProducts(List<Vulcan.Product> products)
        {
            mProducts = products;

            string productLogoId = mProducts?.Find((product) => product.Tag == mProduct.ProductName)?.LogoId;
            mAsyncManager.BeginGetBase64Image(mConfiguration.getServerAddress(), productLogoId, mProduct.getWebProxy().Object, (string base64image) => {
                string lastLogo = mProductLogo;
                mProductLogo = base64image;
                // Example: licenses arrive first and are built with an empty logo, then the logo
                // arrives. lastLogo is empty and the list is set, so the items are rebuilt with
                // the logo. On a later selection mProductLogo is already set, so there is no
                // rebuild, and PopulateLicenses uses the stored logo directly.
                if (lastLogo == string.Empty && mLicensesList != null)
                    PopulateLicenses();
            }, null);
        }

        private void SetLoading(bool status)
        {
            // Marshalled to the UI thread because it is also called from fetch callbacks.
            Dispatcher.Invoke(new Action(() => { Loading.Visibility = status ? Visibility.Visible : Visibility.Hidden; }));
        }

        /// <summary>
        /// With status false, builds a fresh three-part directive whose middle part is in the
        /// primary colour. With status true, replaces that TextBlock's content with the "no
        /// license" message.
        /// </summary>
        private void DisplayNoLicenseText(OrganizationItem org, bool status)
        {
            Dispatcher.Invoke(new Action(() =>
            {
                if (status)
                {
                    org.Text.Text = mLocale.getValue(Constants.C_NO_LICENSE_TO_ACTIVATE);
                }
                else
                {
                    org.Text = new TextBlock();
                    org.Text.Inlines.Add(new Run(mLocale.getValue(Constants.C_LICENSES_DIRECTIVE_TEXT1)) { FontFamily = LicenseSelection.C_ROBOTO_LIGHT });
                    org.Text.Inlines.Add(new Run(mLocale.getValue(Constants.C_LICENSES_DIRECTIVE_TEXT2)) { FontFamily = LicenseSelection.C_ROBOTO_MEDIUM, Foreground = new SolidColorBrush(Constants.C_VULCAN_PRIMARY_COLOR) });
                    org.Text.Inlines.Add(new Run(mLocale.getValue(Constants.C_LICENSES_DIRECTIVE_TEXT3)) { FontFamily = LicenseSelection.C_ROBOTO_LIGHT });
                }
            }));
        }

        private void Window_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Lets the window be dragged by the left button from any point that raises this
            // handler.
            if (e.ChangedButton == MouseButton.Left)
                this.DragMove();
        }

        private async void ManualActivationButton_Click(object sender, RoutedEventArgs e)
        {
            var activationkey = await DialogManager.ShowInputAsync(this, mLocale.getValue(Constants.C_ACTIV_LIC_POPUP_TITLE), mLocale.getValue(Constants.C_ADD_LICENSE),
                new MetroDialogSettings()
                {
                    AffirmativeButtonText = mLocale.getValue(Constants.C_ACTIVATE_TEXT),
                    NegativeButtonText = mLocale.getValue(Constants.C_CANCEL_TEXT),
                });

            // ShowInputAsync returns null when the dialog is cancelled.
            if (activationkey == null)
                return;

            // ActivationManager checks the key's format first. Only a key that passes is sent for
            // activation; otherwise a format error is shown.
            if (mActivManager.OnManualActivationSubmit(activationkey)) {
                TryActivate(activationkey);
            } else
            {
                await DialogManager.ShowMessageAsync(this, mLocale.getValue(Constants.C_AK_INVALID_FORMAT_TITLE), mLocale.getValue(Constants.C_AK_INVALID_FORMAT_TEXT), MessageDialogStyle.Affirmative);
            }
        }

        private async void TryActivate(string activationKey)
        {
            // The false argument makes the dialog non-cancelable. It stays open until
            // CloseProgressDialog or a successful ActivationSuccesful closes it.
            mProgressController = await DialogManager.ShowProgressAsync(this, mLocale.getValue(Constants.C_WAIT_TEXT), mLocale.getValue(Constants.C_ACTIVATION_IN_PROGRESS_TEXT), false, null);
            mProgressController.SetIndeterminate();
            // The outcome is not returned here; it arrives later through ActivationSuccesful or
            // CloseProgressDialog.
            mActivManager.OnValidate(activationKey, null);
        }

        public void CloseProgressDialog()
        {
            // Starts closing the dialog without awaiting it.
            mProgressController.CloseAsync();
        }

        private void LicenseWindow_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Reports false if the window is closed before any activation succeeds.
            OnWindowClosing(ActivationSuccesful);
        }
    }

    /// <summary>
    /// Holds the display values of one license card. They are computed once in the constructor, and
    /// only Logo raises change notification.
    /// </summary>
    public class LicenseItem : INotifyPropertyChanged
    {
        private string logo;

        public event PropertyChangedEventHandler PropertyChanged;

        public Brush StatusColor { get; set; }
        public int ModulesCount { get; set; }
        /// <summary>
        /// Kept so the click handler can read Status and ActivationKey.
        /// </summary>
        public Vulcan.License License;
        public string SerialNumber { get; set; }
        public string Status { get; set; }
        public string ActivateButtonText { get; set; }
        public TextBlock Tooltip { get; set; }
        public ICommand ClickCommand { get; set; }

        private void NotifyPropertyChanged([CallerMemberName] string propertyName = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        public string Logo
        {
            get { return logo; }
            set
            {
                logo = value;
                NotifyPropertyChanged("Logo");
            }
        }

        public LicenseItem(Vulcan.License license, string base64Logo, LocaleLoader locale)
        {
            License = license;
            SerialNumber = license.SerialNumber;
            // The raw Status is used as the locale key, and the localized text is upper-cased. The
            // "ACTIVATED" tests below compare the raw value.
            Status = locale.getValue(license.Status).ToUpper();
            StatusColor = new SolidColorBrush(license.Status == "ACTIVATED" ? LicenseSelection.C_ACTIVATED_COLOR : LicenseSelection.C_AVAILABLE_COLOR);
            ActivateButtonText = locale.getValue(license.Status == "ACTIVATED" ? Constants.C_REACTIVATE_TEXT : Constants.C_ACTIVATE_TEXT).ToUpper();
            ModulesCount = license.ModulesCount;

            // Must follow the StatusColor assignment, because the tooltip's status run reuses that
            // brush.
            Tooltip = CreateTooltip(license, locale);
            Logo = base64Logo;
        }

        /// <summary>
        /// Shows the product name, the coloured status and, when ModulesCount is above zero, the
        /// module names sorted by Tag. Example: modules tagged B "Beta" and A "Alpha" give the
        /// lines "- Alpha" and "- Beta".
        /// </summary>
        private TextBlock CreateTooltip(Vulcan.License license, LocaleLoader locale)
        {
            TextBlock tooltip = new TextBlock();
            tooltip.Inlines.Add(new Run(license.ProductName + "\n\n") { FontFamily = LicenseSelection.C_ROBOTO_MEDIUM });
            tooltip.Inlines.Add(new Run(locale.getValue(Constants.C_STATUS_TEXT) + " : ") { FontFamily = LicenseSelection.C_ROBOTO_LIGHT });
            tooltip.Inlines.Add(new Run(locale.getValue(license.Status)) { FontFamily = LicenseSelection.C_ROBOTO_MEDIUM, Foreground = StatusColor });
            tooltip.Inlines.Add(new Run((license.ModulesCount > 0 ? "\n\n" + locale.getValue(Constants.C_MODULES_TEXT) + " :\n- " + string.Join("\n- ", license.Modules.OrderBy((module) => module.Tag).Select((module) => module.Name).ToArray()) : "")) { FontFamily = LicenseSelection.C_ROBOTO_LIGHT });
            return tooltip;
        }

        /// <summary>
        /// An empty string leaves the current logo in place.
        /// </summary>
        private void SetLogo(string logoBase64)
        {
            if (logoBase64 != string.Empty)
            {
                Logo = logoBase64;
            }
        }
    }


    /// <summary>
    /// One menu entry per organization. Licenses, Text and DefaultLogo raise change notification so
    /// the bound content view updates when they are replaced.
    /// </summary>
    public class OrganizationItem : HamburgerMenuGlyphItem, INotifyPropertyChanged
    {
        private ObservableCollection<LicenseItem> licenses;
        private TextBlock text;
        private Visibility defaultLogo;
        /// <summary>
        /// Passed back to AsyncManager as the current organization when this item is chosen.
        /// </summary>
        public Organization Organization;

        public event PropertyChangedEventHandler PropertyChanged;

        private void NotifyPropertyChanged([CallerMemberName] string propertyName = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        public string Id { get; set; }
        public Brush BackgroundColor { get; set; }

        public Visibility DefaultLogo
        {
            get { return defaultLogo; }
            set
            {
                defaultLogo = value;
                NotifyPropertyChanged("DefaultLogo");
            }
        }

        public TextBlock Text
        {
            get { return text; }
            set
            {
                text = value;
                NotifyPropertyChanged("Text");
            }
        }

        public ObservableCollection<LicenseItem> Licenses
        {
            get { return licenses; }
            set
            {
                licenses = value;
                NotifyPropertyChanged("Licenses");
            }
        }
    }
}
