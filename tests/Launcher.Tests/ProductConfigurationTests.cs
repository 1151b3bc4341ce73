/*
 * Checks that ProductConfiguration keeps settings in step between the INI config built by Helpers
 * and ProductRegEntry values stored under the product name. A registry activation key or version
 * is copied into the config on construction, a key in the config is written to the registry, and
 * the erase calls clear both places. Proxy settings reach the proxy conf file and the registry,
 * and licence text reaches every listed licence file. Files get Guid-based names so runs do not
 * collide, and are deleted at the end.
 */
using System;
using System.IO;
using Launcher.Configuration;
using Xunit;

namespace Launcher.Tests
{
    // Activation key, proxy and version kept in step with the registry; licence and proxy files
    public class ProductConfigurationTests
    {
        /// <summary>
        /// Registry entries are opened with this name so they match those the ProductConfiguration
        /// under test reads and writes.
        /// </summary>
        static string ProductName(ConfigurationLoader pConfig)
        {
            return pConfig.getKeyValue("Product", "productName");
        }

        [Fact]
        public void ActivationKeyFromRegistryAndErase()
        {
            ConfigurationLoader lConfig = Helpers.ProductConfig();
            // The registry value is set before construction so the constructor picks it up and
            // copies it into the config's Product key.
            new ProductRegEntry(ProductName(lConfig), "License", "ActivationKey").setValue("AAAA-1111-BBBB-2222");

            ProductConfiguration lProduct = new ProductConfiguration(lConfig);
            Assert.True(lProduct.hasActivationKey());
            Assert.Equal("AAAA-1111-BBBB-2222", lConfig.getKeyValue("Product", "key"));

            lProduct.eraseActivationKey();
            Assert.False(lProduct.hasActivationKey());
            // A fresh ProductConfiguration on the same config also finds no key, so erasing
            // cleared the registry as well as the object.
            Assert.False(new ProductConfiguration(lConfig).hasActivationKey());
        }

        [Fact]
        public void ConfigKeyGoesToRegistryAndShortKeyIsNoKey()
        {
            ConfigurationLoader lConfig = Helpers.ProductConfig("key=AAAA-1111-BBBB-2222\n");
            // Construction alone moves a config key into the registry.
            new ProductConfiguration(lConfig);
            Assert.Equal("AAAA-1111-BBBB-2222", new ProductRegEntry(ProductName(lConfig), "License", "ActivationKey").getValue(string.Empty));

            // A two-group key is treated as no key.
            Assert.False(new ProductConfiguration(Helpers.ProductConfig("key=AAAA-1111\n")).hasActivationKey());
        }

        [Fact]
        public void VersionFromRegistry()
        {
            ConfigurationLoader lConfig = Helpers.ProductConfig();
            new ProductRegEntry(ProductName(lConfig), "Version").setValue("2.4.1");

            ProductConfiguration lProduct = new ProductConfiguration(lConfig);

            Assert.True(lProduct.HasVersion());
            Assert.Equal("2.4.1", lProduct.Version);
            // The registry version is also copied into versionNumber of the Product section.
            Assert.Equal("2.4.1", lConfig.getKeyValue("Product", "versionNumber"));
        }

        [Fact]
        public void ProxySettingsReachConfigRegistryAndProductFiles()
        {
            string lConfName = "proxy-" + Guid.NewGuid().ToString("N") + ".ini";
            string lConfFileName = Utils.GetApplicationPath() + lConfName;
            File.WriteAllText(lConfFileName, "[Network]\nproxyUrl=\n");
            // The conf file name is relative to the application path, where the file was just
            // created.
            ConfigurationLoader lConfig = Helpers.ProductConfig("applicationProxyConfFiles=" + lConfName + "\n");
            ProductConfiguration lProduct = new ProductConfiguration(lConfig);
            Assert.False(lProduct.getWebProxy().IsEnabled);

            lProduct.setWebProxy("proxy.local:3128", "user", "secret");
            // Only after updateProxyConfFile are the new url and password read back from the conf
            // file.
            lProduct.updateProxyConfFile();
            INIConfigurationLoader lConf = new INIConfigurationLoader(lConfFileName);
            Assert.Equal("proxy.local:3128", lConf.getKeyValue("Network", "proxyUrl"));
            Assert.Equal("secret", lConf.getKeyValue("Network", "proxyPassword"));

            // Proxy kept in the registry comes back when the config has none
            ConfigurationLoader lOther = Helpers.Config("[Product]\nproductName=" + ProductName(lConfig) + "\n");
            // A config naming the same product but holding no proxy gets the credentials back from
            // the registry, and the login is copied into General/proxyLogin.
            Assert.True(new ProductConfiguration(lOther, false).getWebProxy().IsCredentialsEnabled);
            Assert.Equal("user", lOther.getKeyValue("General", "proxyLogin"));

            lProduct.eraseWebProxy();
            lProduct.updateProxyConfFile();
            Assert.Equal(string.Empty, new INIConfigurationLoader(lConfFileName).getKeyValue("Network", "proxyUrl"));
            // The empty result, rather than unset, is asserted after erasing.
            Assert.Equal(string.Empty, new ProductRegEntry(ProductName(lConfig), "Proxy", "Url").getValue("unset"));
            File.Delete(lConfFileName);
        }

        [Fact]
        public void UpdateLicenseWritesEachLicenceFile()
        {
            string lName = "lic-" + Guid.NewGuid().ToString("N");
            // The licence files are listed comma-separated and are written relative to RootPath.
            ProductConfiguration lProduct = new ProductConfiguration(Helpers.ProductConfig("applicationLicenseFiles=" + lName + ".a," + lName + ".b\n"));

            lProduct.updateLicense("licence content");

            foreach (string lExtension in new[] { ".a", ".b" })
            {
                Assert.Equal("licence content", File.ReadAllText(lProduct.RootPath + lName + lExtension));
                File.Delete(lProduct.RootPath + lName + lExtension);
            }
        }
    }
}
