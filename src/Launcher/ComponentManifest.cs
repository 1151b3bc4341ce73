/*
 * Reads one component's JSON manifest file into version, name and build strings. They stay empty
 * when the file is missing or doesn't parse to an object, and Exists reflects only whether the
 * file is present.
 */
using Quarevo.Tools;
using System;

namespace Launcher
{
    public class ComponentManifest
    {
        public string Version { get; protected set; }
        public string Name { get; protected set; }
        public string Build { get; protected set; }
        public bool Exists { get; protected set; }

        public ComponentManifest(string pFileName)
        {
            this.Version = String.Empty;
            this.Name = String.Empty;
            this.Build = String.Empty;
            this.Exists = Utils.ExistsFile(pFileName);

            if (this.Exists)
            {
                // Read content file
                string lFileContent = Utils.ReadFileContent(pFileName);

                // JSON parse
                JSONNode lParsedFile = JSON.Parse(lFileContent);
                if(lParsedFile != null && lParsedFile.AsObject != null)
                {
                    // Fill data for component
                    JSONClass lParsedFileInfo = lParsedFile.AsObject;

                    // Values come from keys 'v', 'p' and 'b', each passed through
                    // Utils.ValidateString.
                    this.Version = Utils.ValidateString(lParsedFileInfo["v"]);
                    this.Name = Utils.ValidateString(lParsedFileInfo["p"]);
                    this.Build = Utils.ValidateString(lParsedFileInfo["b"]);
                }
            }
        }

        public string FullVersion
        {
            get
            {
                // Plain concatenation: Name 'app' and Version '1.2' give 'app1.2', and with Build
                // '345' FullBuild becomes 'app1.2[345]'.
                return Name + Version;
            }
        }

        public string FullBuild
        {
            get
            {
                return FullVersion + "[" + Build + "]";
            }
        }

    }
}
