/*
 * Finds the language files, INI files in a locales folder under the application path, and serves
 * texts from the Locale section of the one that is loaded. The constructor loads the language
 * named in the configuration's General section. When that fails and any file exists, it logs an
 * error, loads the alphabetically first one and writes that name back through updateConfiguration.
 * getAvailableLocales rescans the folder on each call.
 */
using System.Collections.Generic;
using System.IO;
using Launcher.Configuration;

namespace Launcher.Locale
{
    //
    // Loads the texts of one language from locales/<name>.ini beside the program
    //

    public class LocaleLoader
    {
        protected static readonly string C_LOCALES_FOLDER = "locales/";
        protected static readonly string C_LOCALE_FILE_EXTENSION = ".ini";
        protected static readonly string C_GENERAL_CONFIG_SECTION = "General";
        protected static readonly string C_LOCALE_CONFIG_KEY = "locale";
        protected static readonly string C_LOCALE_SECTION = "Locale";

        /// <summary>
        /// Replaced only by a successful loadLocale; until then it is a loader built without a
        /// file.
        /// </summary>
        protected INIConfigurationLoader mLocale;
        protected string mLoadedLocale;

        public LocaleLoader(ConfigurationLoader pConfig)
        {
            mLocale = new INIConfigurationLoader();
            mLoadedLocale = string.Empty;

            string lConfiguredLocale = pConfig.getKeyValue(C_GENERAL_CONFIG_SECTION, C_LOCALE_CONFIG_KEY);
            // Names are compared with file names without their extension, case-sensitively, so a
            // configured "EN" misses en.ini and falls back.
            if (getAvailableLocales().Contains(lConfiguredLocale))
            {
                loadLocale(lConfiguredLocale);
            }

            // Configured locale missing: take the first available one
            if (mLoadedLocale == string.Empty && getAvailableLocales().Count > 0)
            {
                // Also reached when the configured file is listed but fails to load; with no files
                // at all nothing is loaded and mLoadedLocale stays empty.
                Utils.LogError("Locale '" + lConfiguredLocale + "' not found");
                loadLocale(getAvailableLocales()[0]);
                updateConfiguration(pConfig);
            }
        }

        public string getLoadedLocale()
        {
            return mLoadedLocale;
        }

        // The text of the key, or the key itself when the locale lacks it
        public string getValue(string pKey)
        {
            if (mLocale.containsSectionKey(C_LOCALE_SECTION, pKey))
            {
                return mLocale.getKeyValue(C_LOCALE_SECTION, pKey);
            }
            return pKey;
        }

        public List<string> getAvailableLocales()
        {
            List<string> lLocales = new List<string>();
            string lFolder = Utils.GetPathFromApplication(C_LOCALES_FOLDER);

            if (Utils.ExistsFolder(lFolder))
            {
                foreach (string lFile in Directory.GetFiles(lFolder, "*" + C_LOCALE_FILE_EXTENSION))
                {
                    lLocales.Add(Path.GetFileNameWithoutExtension(lFile));
                }
                // Sets the fallback order: with de, en and fr present, de is taken.
                lLocales.Sort();
            }

            return lLocales;
        }

        public void loadLocale(string pName)
        {
            INIConfigurationLoader lLocale = new INIConfigurationLoader(Utils.GetPathFromApplication(C_LOCALES_FOLDER + pName + C_LOCALE_FILE_EXTENSION));

            // A failed load clears the loaded name but keeps the previous texts in mLocale.
            if (lLocale.NotFound)
            {
                mLoadedLocale = string.Empty;
                return;
            }

            mLocale = lLocale;
            mLoadedLocale = pName;
            Utils.LogInfo("Locale loaded: " + pName);
        }

        // Stores the loaded locale in the configuration; the caller saves it
        public void updateConfiguration(ConfigurationLoader pConfig)
        {
            pConfig.setKeyValue(C_GENERAL_CONFIG_SECTION, C_LOCALE_CONFIG_KEY, mLoadedLocale);
        }
    }
}
