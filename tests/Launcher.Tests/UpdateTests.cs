/*
 * Builds an update zip with Ionic.Zip and extracts it through Utils.ExtractZipFile. It then runs
 * the packed install script with Utils.RunInstallScript and checks that the script received the
 * product path as its first argument.
 */
using System.Collections.Generic;
using System.IO;
using System.Text;
using Ionic.Zip;
using Xunit;

namespace Launcher.Tests
{
    // The update steps behind the update check: extract the downloaded zip, run its install script
    public class UpdateTests
    {
        [Fact]
        public void ExtractsZipAndRunsInstallScriptWithProductPath()
        {
            string lFolder = Helpers.NewFolder();
            using (ZipFile lZip = new ZipFile())
            {
                lZip.AddEntry("update/" + Constants.C_INSTALL_SCRIPT, Encoding.ASCII.GetBytes("#!/bin/sh\necho \"$1\" > installed-to\n"));
                lZip.AddEntry("update/data.txt", "data");
                lZip.Save(lFolder + "update.zip");
            }

            List<int> lProgress = new List<int>();
            // Every progress value is collected, and the last one reported must be 100.
            Assert.True(Utils.ExtractZipFile(lFolder + "update.zip", lFolder + "extract", lProgress.Add));
            Assert.Equal(100, lProgress[lProgress.Count - 1]);

            string lUpdatePath = lFolder + "extract/update/";
            // The extracted script is marked executable before it is run.
            Helpers.MakeExecutable(lUpdatePath + Constants.C_INSTALL_SCRIPT);
            Utils.RunInstallScript("/product/path", lUpdatePath, Constants.C_INSTALL_SCRIPT, 20000);
            Assert.Equal("/product/path", File.ReadAllText(lUpdatePath + "installed-to").Trim());

            File.WriteAllText(lFolder + "broken.zip", "not a zip");
            // A file that is not a zip makes extraction return false rather than throw.
            Assert.False(Utils.ExtractZipFile(lFolder + "broken.zip", lFolder + "broken", lProgress.Add));
        }
    }
}
