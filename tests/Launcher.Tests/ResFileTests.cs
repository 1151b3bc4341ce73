/*
 * Checks MbResFile.Parse on ResourceFile_N config sections, then ProductConfiguration's walk over
 * the parsed list, then the deploy, needsUpdate and clean steps on a temporary folder.
 */
using System.Collections.Generic;
using System.IO;
using Launcher.Configuration;
using Xunit;

namespace Launcher.Tests
{
    public class ResFileTests
    {
        /// <summary>
        /// Section 1 has an empty key and is dropped. Section 2 has an unrecognised policy. Section
        /// 3 is absent, so section 4 after the gap is never read.
        /// </summary>
        const string C_SECTIONS = "[Product]\nproductName=Test\n"
            + "[ResourceFile_0]\nkey=maps\npathes=a,b\npolicy=cache\n"
            + "[ResourceFile_1]\nkey=\npathes=c\n"
            + "[ResourceFile_2]\nkey=sounds\npathes=d\npolicy=unknown\n"
            + "[ResourceFile_4]\nkey=after-gap\npathes=e\n";

        [Fact]
        public void ParseKeepsValidSectionsUntilTheFirstGap()
        {
            List<MbResFile> lFiles = MbResFile.Parse(Helpers.Config(C_SECTIONS));

            Assert.Equal(new[] { "maps", "sounds" }, lFiles.ConvertAll((pFile) => pFile.Key));
            Assert.Equal(MbResFile.WritePolicy.CACHE, lFiles[0].Policy);
            // The unrecognised policy of sounds falls back to OVERRIDE.
            Assert.Equal(MbResFile.WritePolicy.OVERRIDE, lFiles[1].Policy);
            // An empty or valueless pathes entry drops the section, leaving nothing.
            Assert.Empty(MbResFile.Parse(Helpers.Config("[ResourceFile_0]\nkey=maps\npathes=\n[ResourceFile_1]\nkey=sounds\npathes\n")));
        }

        [Fact]
        public void ProductWalksItsResourceFiles()
        {
            ProductConfiguration lProduct = new ProductConfiguration(Helpers.Config(C_SECTIONS));

            Assert.Equal("maps", lProduct.beginResFile().Key);
            Assert.Equal("sounds", lProduct.getNextResFile().Key);
            Assert.Equal("sounds", lProduct.getCurrentResFile().Key);
            // Past the last file, both next and current return null.
            Assert.Null(lProduct.getNextResFile());
            Assert.Null(lProduct.getCurrentResFile());
            Assert.Null(new ProductConfiguration(Helpers.Config("[Product]\nproductName=Test\n")).beginResFile());
        }

        [Fact]
        public void DeployNeedsUpdateAndClean()
        {
            string lRoot = Helpers.NewFolder();
            File.WriteAllText(lRoot + "download.dat", "resource");
            List<MbResFile> lFiles = MbResFile.Parse(Helpers.Config(C_SECTIONS));
            MbResFile lCache = lFiles[0];

            Assert.True(lCache.needsUpdate("maps.dat", lRoot));
            Directory.CreateDirectory(lRoot + "a");
            File.WriteAllText(lRoot + "a/old.dat", "old");

            // Deploy copies the download into every listed path, a and b, and removes the other
            // files already in a.
            lCache.deploy(lRoot + "download.dat", "maps.dat", lRoot);
            Assert.Equal("resource", File.ReadAllText(lRoot + "a/maps.dat"));
            Assert.Equal("resource", File.ReadAllText(lRoot + "b/maps.dat"));
            Assert.False(File.Exists(lRoot + "a/old.dat"));
            // needsUpdate is false only while every copy exists; deleting the copy in b makes it
            // true again.
            Assert.False(lCache.needsUpdate("maps.dat", lRoot));

            File.Delete(lRoot + "b/maps.dat");
            Assert.True(lCache.needsUpdate("maps.dat", lRoot));
            lFiles[1].deploy(lRoot + "download.dat", "sounds.dat", lRoot);
            // For the OVERRIDE file, needsUpdate is still true right after deploy.
            Assert.True(lFiles[1].needsUpdate("sounds.dat", lRoot));

            // clean removes each path folder.
            lCache.clean(lRoot);
            Assert.False(Directory.Exists(lRoot + "a"));
            Assert.False(Directory.Exists(lRoot + "b"));
        }
    }
}
