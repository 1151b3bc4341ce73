/*
 * Gathers product settings from the launcher INI file and reconciles the activation key, version
 * and proxy with per-user registry entries. The constructor reads the Product keys and builds the
 * registry entries from the product name. It then runs the key, version and proxy initializers in
 * that order. pUpdateConfigFile chooses whether their changes go through the public setters, which
 * save the INI file, or through private helpers, which only change memory and the registry.
 * Finally it derives the AppData path and the resource file list, which beginResFile and
 * getNextResFile walk with a cursor.
 */
using System.Collections.Generic;
using Launcher.Network;

namespace Launcher.Configuration {
    public class ProductConfiguration {

        //
        // Config members.
        //

        protected string mProductName;
        protected string mSplashscreenFileName;
        protected string mRootPath;

        /// <summary>
        /// Split(',') never returns an empty array, so a missing key gives one empty entry, which
        /// later resolves to mRootPath itself. Entries are not trimmed: "a.lic, b.lic" gives
        /// "a.lic" and " b.lic".
        /// </summary>
        protected List<string> mApplicationLicenseFiles;
        protected List<string> mApplicationProxyConfFiles;
        protected string mProductRunScript;
        protected List<MbResFile> mResFiles;
        /// <summary>
        /// Cursor into mResFiles; -1 means no walk is in progress.
        /// </summary>
        protected int mCurrentResFileIndex;
        protected string mVersion;

        protected string mKey;

        protected MbWebProxy mWebProxy;

        protected ConfigurationLoader mConfig;

        protected string mAppDataPath;

        protected ProductRegEntry mActivationKeyRegEntry;
        protected ProductRegEntry mVersionRegEntry;
        protected ProductRegEntry mProxyUrlRegEntry;
        protected ProductRegEntry mProxyLoginRegEntry;
        protected ProductRegEntry mProxyPasswordRegEntry;

        //
        // Constants
        //

        protected static readonly string C_GENERAL_CONFIG_SECTION = "General";
        protected static readonly string C_PRODUCT_CONFIG_SECTION = "Product";
        protected static readonly string C_PRODUCT_PROXY_INI_CONF_SECTION = "Network";

        public ProductConfiguration(ConfigurationLoader pConfig, bool pUpdateConfigFile = true) {

            mConfig = pConfig;

            //
            // Retrieve config values.
            //

            mProductName = mConfig.getKeyValue(C_PRODUCT_CONFIG_SECTION, "productName");
            mSplashscreenFileName = mConfig.getKeyValue(C_PRODUCT_CONFIG_SECTION, "splashscreen");
            mRootPath = Utils.GetApplicationPath();
            mApplicationLicenseFiles = new List<string>(mConfig.getKeyValue(C_PRODUCT_CONFIG_SECTION, "applicationLicenseFiles").Split(','));
            mApplicationProxyConfFiles = new List<string>(mConfig.getKeyValue(C_PRODUCT_CONFIG_SECTION, "applicationProxyConfFiles").Split(','));
            mProductRunScript = mConfig.getKeyValue(C_PRODUCT_CONFIG_SECTION, "productRunScript");

            mKey = mConfig.getKeyValue(C_PRODUCT_CONFIG_SECTION, "key");

            mVersion = mConfig.getKeyValue(C_PRODUCT_CONFIG_SECTION, "versionNumber");

            mActivationKeyRegEntry = new ProductRegEntry(mProductName, "License", "ActivationKey");
            mVersionRegEntry = new ProductRegEntry(mProductName, "Version");
            mProxyUrlRegEntry = new ProductRegEntry(mProductName, "Proxy", "Url");
            mProxyLoginRegEntry = new ProductRegEntry(mProductName, "Proxy", "Login");
            mProxyPasswordRegEntry = new ProductRegEntry(mProductName, "Proxy", "Password");

            // With pUpdateConfigFile false, none of these three calls saves the INI file, and
            // their changes stay in mConfig's in-memory map until something calls save.
            initializeActivationKey(pUpdateConfigFile);
            InitializeVersion(pUpdateConfigFile);
            initializeProxy(pUpdateConfigFile);

            // Uses ProductName, so mProductName must already be read. The trailing slash lets the
            // getters below append folder constants directly.
            mAppDataPath = System.IO.Path.Combine(
                            System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData),
                            "QUAREVO/" + ProductName + "/Launcher/");

            mResFiles = MbResFile.Parse(mConfig);
            mCurrentResFileIndex = -1;
        }

        /// <summary>
        /// A key counts only when it is non-empty and exactly C_ACTIVATION_KEY_LENGTH long.
        /// Otherwise the registry value is tried, with the current mKey as default so a missing
        /// entry leaves it unchanged. When the INI key is valid but differs from the registry, the
        /// INI value wins and is written to the registry.
        /// </summary>
        protected void initializeActivationKey(bool pUpdateConfigFile) {

            if (!hasActivationKey()) {

                // Get it from Registry

                mKey = mActivationKeyRegEntry.getValue(mKey);

                if (hasActivationKey()) {

                    // Store Key in configuration

                    if (pUpdateConfigFile) {

                        // The property setter also saves the INI file; setActivationKey only
                        // updates the field, the INI map and the registry.
                        ActivationKey = mKey;
                    }
                    else {

                        setActivationKey(mKey);
                    }
                }
            }
            else {

                // The empty default makes a missing registry value differ from the key, so the key
                // gets copied into the registry.
                string vRegistryStoredKey = mActivationKeyRegEntry.getValue(string.Empty);

                if (vRegistryStoredKey != mKey) {

                    // Store Key in configuration

                    if (pUpdateConfigFile) {
                        
                        ActivationKey = mKey;
                    }
                    else {

                        setActivationKey(mKey);
                    }
                }
            }
        }

        /// <summary>
        /// Follows the activation key flow, but any non-empty version counts, and SetVersion writes
        /// only the INI map, never mVersionRegEntry.
        /// </summary>
        protected void InitializeVersion(bool pUpdateConfigFile) {

            if (!HasVersion()) {

                // Get it from Registry

                mVersion = mVersionRegEntry.getValue(mVersion);

                if (HasVersion()) {

                    // Store version in configuration

                    if (pUpdateConfigFile) {

                        Version = mVersion;
                    }
                    else {

                        SetVersion(mVersion);
                    }
                }
            }
            else {

                string vRegistryStoredVersion = mVersionRegEntry.getValue(string.Empty);

                if (vRegistryStoredVersion != mVersion) {

                    // Store version in configuration

                    if (pUpdateConfigFile) {

                        Version = mVersion;
                    }
                    else {

                        SetVersion(mVersion);
                    }
                }
            }
        }

        protected void initializeProxy(bool pUpdateConfigFile) {

            MbWebProxy vWebConfigProxy = new MbWebProxy(
                mConfig.getKeyValue(C_GENERAL_CONFIG_SECTION, "proxyUrl"),
                mConfig.getKeyValue(C_GENERAL_CONFIG_SECTION, "proxyLogin"),
                mConfig.getKeyValue(C_GENERAL_CONFIG_SECTION, "proxyPassword")
            );

            MbWebProxy vWebRegistryProxy = new MbWebProxy(
                mProxyUrlRegEntry.getValue(string.Empty),
                mProxyLoginRegEntry.getValue(string.Empty),
                mProxyPasswordRegEntry.getValue(string.Empty)
            );

            // IsEnabled is also false for a URL that WebProxy rejects, so such an INI value falls
            // to the else branch and is replaced by the registry values when they differ.
            if (vWebConfigProxy.IsEnabled) {

                // Proxy defined in this computer config file

                if (!vWebConfigProxy.isEqual(vWebRegistryProxy)) {

                    setProxySettings(vWebConfigProxy.Url, vWebConfigProxy.Login, vWebConfigProxy.Password);
                }
                else {

                    mWebProxy = vWebConfigProxy;
                }
            }
            else {

                // No proxy defined in this computer config file

                if (!vWebConfigProxy.isEqual(vWebRegistryProxy)) {


                    setProxySettings(vWebRegistryProxy.Url, vWebRegistryProxy.Login, vWebRegistryProxy.Password);

                    if (pUpdateConfigFile) {

                        mConfig.save();
                    }
                }
                else {

                    mWebProxy = vWebConfigProxy;
                }
            }
        }

        /// <summary>
        /// Restarts the walk; with an empty list the cursor stays at -1 and null is returned.
        /// </summary>
        public MbResFile beginResFile() {

            if (mResFiles.Count > 0) {

                mCurrentResFileIndex = 0;

                return mResFiles[mCurrentResFileIndex];
            }

            mCurrentResFileIndex = -1;

            return null;
        }

        public MbResFile getCurrentResFile() {

            if (mCurrentResFileIndex >= 0) {

                return mResFiles[mCurrentResFileIndex];
            }

            return null;
        }

        /// <summary>
        /// Only advances a started walk. With two files, beginResFile gives index 0 and the next
        /// call gives index 1. The call after that reaches 2, resets the cursor to -1 and returns
        /// null, and later calls keep returning null until beginResFile.
        /// </summary>
        public MbResFile getNextResFile() {

            if (mCurrentResFileIndex >= 0) {

                mCurrentResFileIndex += 1;

                if (mCurrentResFileIndex < mResFiles.Count) {

                    return mResFiles[mCurrentResFileIndex];
                }

                mCurrentResFileIndex = -1;
            }

            return null;
        }

        //
        // Product configuration
        //

        public string ProductName {
            get {
                return mProductName;
            }
        }

        /// <summary>
        /// Joined by plain concatenation with no separator added.
        /// </summary>
        public string BackgroundFileName {
            get {
                return Utils.GetPathFromApplication(Constants.C_BACKGROUND_PATH) + mSplashscreenFileName;
            }
        }

        public string RootPath {
            get {
                return mRootPath;
            }
        }

        public string RunScriptFileName {
            get {
                return mRootPath + mProductRunScript;
            }
        }

        //
        // Activation Key info
        //

        public string ActivationKey {
            get {
                return mKey;
            }
            set {
                // Null or empty values are ignored, which is why eraseActivationKey clears through
                // setActivationKey to get past this guard.
                if (!string.IsNullOrEmpty(value)) {

                    setActivationKey(value);
                    mConfig.save();
                }
            }
        }

        private void setActivationKey(string pKey) {

            mKey = pKey;
            mConfig.setKeyValue(C_PRODUCT_CONFIG_SECTION, "key", pKey);
            mActivationKeyRegEntry.setValue(mKey);
        }

        public bool hasActivationKey() {

            return !string.IsNullOrEmpty(ActivationKey) && ActivationKey.Length == Constants.C_ACTIVATION_KEY_LENGTH;
        }

        /// <summary>
        /// Writes an empty key to both the INI map and the registry, then saves.
        /// </summary>
        public void eraseActivationKey() {

            setActivationKey(string.Empty);
            mConfig.save();
        }

        //
        // Version Number info
        //

        public string Version {
            get {
                return mVersion;
            }
            set {
                if (!string.IsNullOrEmpty(value)) {

                    SetVersion(value);
                    mConfig.save();
                }
            }
        }

        private void SetVersion(string pVersion) {

            mVersion = pVersion;
            mConfig.setKeyValue(C_PRODUCT_CONFIG_SECTION, "versionNumber", pVersion);
        }

        public bool HasVersion() {

            return !string.IsNullOrEmpty(Version);
        }

        public void EraseVersion() {

            SetVersion(string.Empty);
            mConfig.save();
        }

        //
        // Proxy
        //

        public MbWebProxy getWebProxy() {

            return mWebProxy;
        }

        /// <summary>
        /// This is the public path, and it saves. initializeProxy calls setProxySettings directly,
        /// so there the save depends on that method's own flag.
        /// </summary>
        public void setWebProxy(string pUrl, string pLogin, string pPassword) {

            setProxySettings(pUrl, pLogin, pPassword);
            mConfig.save();
        }

        private void setProxySettings(
            string pUrl,
            string pLogin,
            string pPassword
        ) {

            // The stored values are the normalized ones, so setWebProxy("", "bob", "x") clears all
            // three in both the INI map and the registry.
            mWebProxy = new MbWebProxy(pUrl, pLogin, pPassword);

            mConfig.setKeyValue(C_GENERAL_CONFIG_SECTION, "proxyUrl", mWebProxy.Url);
            mConfig.setKeyValue(C_GENERAL_CONFIG_SECTION, "proxyLogin", mWebProxy.Login);
            mConfig.setKeyValue(C_GENERAL_CONFIG_SECTION, "proxyPassword", mWebProxy.Password);

            mProxyUrlRegEntry.setValue(mWebProxy.Url);
            mProxyLoginRegEntry.setValue(mWebProxy.Login);
            mProxyPasswordRegEntry.setValue(mWebProxy.Password);
        }

        public void eraseWebProxy() {

            setWebProxy(string.Empty, string.Empty, string.Empty);
        }

        /// <summary>
        /// Relies on mWebProxy, which every branch of initializeProxy sets. Each listed file is
        /// loaded and rewritten only when one of its three Network values differs. A missing file
        /// leaves the loader without a file name, so its save just logs an error. A rewrite keeps
        /// only sections and keys, so comment lines and lines before the first section are dropped.
        /// </summary>
        public void updateProxyConfFile() {

            MbWebProxy vWebProxy = getWebProxy();

            string vProxyUrl = string.Empty;
            string vProxyLogin = string.Empty;
            string vProxyPassword = string.Empty;

            // Credentials are copied only when a login exists; a disabled proxy writes empty
            // strings for all three keys.
            if (vWebProxy.IsEnabled) {

                vProxyUrl = vWebProxy.Url;

                if (vWebProxy.IsCredentialsEnabled) {

                    vProxyLogin = vWebProxy.Login;
                    vProxyPassword = vWebProxy.Password;
                }
            }

            foreach (string vRelConfigFileName in mApplicationProxyConfFiles) {

                string vConfigFileName = mRootPath + vRelConfigFileName;

                INIConfigurationLoader vIniConf = new INIConfigurationLoader(vConfigFileName);

                string vIniUrl = vIniConf.getKeyValue(C_PRODUCT_PROXY_INI_CONF_SECTION, "proxyUrl");
                string vIniLogin = vIniConf.getKeyValue(C_PRODUCT_PROXY_INI_CONF_SECTION, "proxyLogin");
                string vIniPassword = vIniConf.getKeyValue(C_PRODUCT_PROXY_INI_CONF_SECTION, "proxyPassword");

                if (vIniUrl != vProxyUrl || vIniLogin != vProxyLogin || vIniPassword != vProxyPassword) {

                    Utils.LogInfo("Updating proxy conf " + vConfigFileName);

                    vIniConf.setKeyValue(C_PRODUCT_PROXY_INI_CONF_SECTION, "proxyUrl", vProxyUrl);
                    vIniConf.setKeyValue(C_PRODUCT_PROXY_INI_CONF_SECTION, "proxyLogin", vProxyLogin);
                    vIniConf.setKeyValue(C_PRODUCT_PROXY_INI_CONF_SECTION, "proxyPassword", vProxyPassword);

                    vIniConf.save();
                }
            }
        }

        /// <summary>
        /// Every listed file gets the same content; an empty list setting yields one entry equal to
        /// mRootPath.
        /// </summary>
        public void updateLicense(string pLicense) {

            foreach (string vRelLicenseFile in mApplicationLicenseFiles) {

                string vLicenseFileName = mRootPath + vRelLicenseFile;

                Utils.LogInfo("Writing license " + vLicenseFileName);

                Utils.WriteFileContent(vLicenseFileName, pLicense);
            }
        }

        //
        // AppData path
        //

        public string getDownloadPath() {

            return mAppDataPath + Constants.C_DEF_DOWNLOAD_FOLDER;
        }

        public string getUpdateExtractPath() {

            return mAppDataPath + Constants.C_DEF_EXTRACT_UPDATE_FOLDER;
        }

        public string getArchivePath() {

            return mAppDataPath + Constants.C_DEF_ARCHIVE_FOLDER;
        }
    }
}
