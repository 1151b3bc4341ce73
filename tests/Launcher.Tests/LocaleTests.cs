using Launcher.Configuration;
using Launcher.Locale;
using Xunit;

namespace Launcher.Tests
{
    // Locale files are the ones shipped beside the program (locales/English.ini, locales/French.ini)
    public class LocaleTests
    {
        [Fact]
        public void ConfiguredLocaleIsLoaded()
        {
            LocaleLoader lLocale = new LocaleLoader(Helpers.Config("[General]\nlocale=French\n"));

            Assert.Equal("French", lLocale.getLoadedLocale());
            Assert.Equal("Connexion", lLocale.getValue(Constants.C_SIGN_IN));
            // An unknown key comes back as the key itself.
            Assert.Equal("NO_SUCH_KEY", lLocale.getValue("NO_SUCH_KEY"));
        }

        [Fact]
        public void MissingLocaleFallsBackAndSwitchIsSaved()
        {
            ConfigurationLoader lConfig = Helpers.Config("[General]\nlocale=Klingon\n");
            LocaleLoader lLocale = new LocaleLoader(lConfig);
            Assert.Equal(new[] { "English", "French" }, lLocale.getAvailableLocales());
            Assert.Equal("English", lLocale.getLoadedLocale());
            // The fallback is written back to the configuration, replacing the missing name.
            Assert.Equal("English", lConfig.getKeyValue("General", "locale"));

            lLocale.loadLocale("Klingon");
            // Asking for a missing locale leaves no locale loaded, with no fallback this time.
            Assert.Equal(string.Empty, lLocale.getLoadedLocale());

            lLocale.loadLocale("French");
            lLocale.updateConfiguration(lConfig);
            lConfig.save();
            // A new loader built from the saved configuration picks up French.
            Assert.Equal("Activée", new LocaleLoader(lConfig).getValue("ACTIVATED"));
        }
    }
}
