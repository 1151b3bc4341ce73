/*
 * Writes three small JSON files and checks that ProductManifest joins their p and v fields into
 * one version string, and adds each b field in brackets for the build string, with empty brackets
 * where b is absent. A missing file makes the whole manifest report that it does not exist.
 */
using System.IO;
using Xunit;

namespace Launcher.Tests
{
    public class ManifestTests
    {
        [Fact]
        public void ProductManifestReadsItsThreeComponents()
        {
            string lFolder = Helpers.NewFolder();
            File.WriteAllText(lFolder + "app.json", "{\"p\": \"App\", \"v\": \"1.2\", \"b\": \"42\"}");
            File.WriteAllText(lFolder + "vulcan.json", "{\"p\": \"Vulcan\", \"v\": \"3.0\", \"b\": \"7\"}");
            File.WriteAllText(lFolder + "packages.json", "{\"p\": \"Pack\", \"v\": \"0.9\"}");

            ProductManifest lManifest = new ProductManifest(lFolder + "app.json", lFolder + "vulcan.json", lFolder + "packages.json");
            Assert.True(lManifest.Exists);
            Assert.Equal("App1.2--Vulcan3.0--Pack0.9", lManifest.FullVersion);
            Assert.Equal("App1.2[42]--Vulcan3.0[7]--Pack0.9[]", lManifest.FullBuild);

            Assert.False(new ProductManifest(lFolder + "app.json", lFolder + "missing.json", lFolder + "packages.json").Exists);
        }
    }
}
