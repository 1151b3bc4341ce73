using System.IO;
using Launcher.Configuration;
using Xunit;

namespace Launcher.Tests
{
    public class ConfigurationTests
    {
        [Fact]
        public void IniLoadSetSaveAndReload()
        {
            string lFileName = Helpers.NewFolder() + "launcher.ini";
            File.WriteAllText(lFileName, "# comment\n[General]\n  serverAddress = http://a?b=c\nflagOnly\n = orphan\n");
            ConfigurationLoader lConfig = new ConfigurationLoader(lFileName);
            Assert.Equal(" http://a?b=c", lConfig.getServerAddress());

            lConfig.setKeyValue("General", "serverAddress", "http://c");
            Assert.True(lConfig.setKeyValue("New", "key", "value"));
            Assert.False(lConfig.setKeyValue("New", string.Empty, "value"));
            lConfig.save();

            ConfigurationLoader lReloaded = new ConfigurationLoader(lFileName);
            Assert.Equal("http://c", lReloaded.getServerAddress());
            Assert.True(lReloaded.containsSectionKey("General", "flagOnly"));
            Assert.Equal(string.Empty, lReloaded.getKeyValue("General", "flagOnly"));
            Assert.Equal("value", lReloaded.getKeyValue("New", "key"));
            Assert.DoesNotContain("comment", File.ReadAllText(lFileName));

            Assert.True(new ConfigurationLoader(lFileName + ".missing").NotFound);
        }

        [Fact]
        public void GettersFallBackToDefaults()
        {
            ConfigurationLoader lConfig = Helpers.Config("[General]\nhmacSupport=1\nautoUpdate=yes\n[UI]\nwindowWidth=wide\nwindowHeight=300\n");

            Assert.True(lConfig.isHMacSupportEnabled());
            Assert.False(lConfig.getAutoUpdate());
            Assert.False(lConfig.getNoPopUp());
            Assert.Equal(Constants.C_DEF_WINDOW_WIDTH, lConfig.getWindowWidth());
            Assert.Equal(300, lConfig.getWindowHeight());
        }
    }
}
