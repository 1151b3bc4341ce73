/*
 * Describes resource files declared in numbered configuration sections. Parse builds the list from
 * the configuration. needsUpdate tells whether a file must be written, deploy copies it to each
 * destination, and clean removes each destination folder. Each entry takes its key,
 * comma-separated destination paths and write policy from its section, and relative paths are
 * resolved against a root path supplied on each call.
 */
using Launcher.Configuration;
using System;
using System.Collections.Generic;

namespace Launcher
{
    public class MbResFile
    {
        protected static readonly String C_RES_FILE_CONFIG_SECTION = "ResourceFile_";

        /// <summary>
        /// OVERRIDE always rewrites; CACHE writes only when some destination lacks the file.
        /// </summary>
        public enum WritePolicy
        {
            OVERRIDE,
            CACHE,
        }

        public String Key { get; protected set; }
        public WritePolicy Policy { get; protected set; }
        /// <summary>
        /// Destination folders, either absolute or relative to the root path passed to each method.
        /// </summary>
        protected List<String> Pathes;

        public String FileName;

        /// <summary>
        /// Reads ResourceFile_0, ResourceFile_1 and so on, and stops at the first missing section,
        /// so with sections 0, 1 and 3 only 0 and 1 are read. A section that exists but is invalid
        /// is dropped without ending the scan.
        /// </summary>
        public static List<MbResFile> Parse(ConfigurationLoader pConfig)
        {
            List<MbResFile> lResFiles = new List<MbResFile>();

            int lResFileNum = 0;
            Boolean lSearchFlag = true;

            while (lSearchFlag)
            {
                // Fetch next file config
                String lResFileSection = C_RES_FILE_CONFIG_SECTION + lResFileNum;
                lResFileNum += 1;

                if (pConfig.getSection(lResFileSection) != null)
                {
                    // Parse ResFile
                    MbResFile lResFile = new MbResFile(lResFileSection, pConfig);

                    // test if res file is valid
                    if (lResFile.IsValid())
                    {
                        lResFiles.Add(lResFile);
                    }
                }
                else
                {
                    lSearchFlag = false;
                }
            }

            return lResFiles;
        }

        protected MbResFile(String pSection, ConfigurationLoader pConfig)
        {
            this.Key = pConfig.getKeyValue(pSection, "key");
            // Empty entries are removed, so 'a,,b,' yields two paths.
            this.Pathes = new List<string>(pConfig.getKeyValue(pSection, "pathes").Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries));
            // Parsed with OVERRIDE given as the fallback value.
            this.Policy = MbEnumTools.FromString<WritePolicy>(pConfig.getKeyValue(pSection, "policy"), WritePolicy.OVERRIDE);
            this.FileName = String.Empty;
        }

        protected Boolean IsValid()
        {
            // Parse keeps a section only if it has a non-empty key and at least one path.
            return (Key.Length > 0) && (Pathes.Count > 0);
        }

        public Boolean needsUpdate(String pFileName, String pRootPath)
        {
            // Under CACHE the result is true as soon as one destination lacks the file, and false
            // only when every destination has it; OVERRIDE is always true.
            if (this.Policy == WritePolicy.CACHE)
            {
                // Check if the file exists in cache
                foreach (String lPath in Pathes)
                {
                    // Compute destination path (use RootPath if local path is relative)
                    String lDstPath = GetFullPath(lPath, pRootPath) + '/' + pFileName;

                    if (!Utils.ExistsFile(lDstPath))
                        return true;
                }

                return false;
            }
            else
            {
                return true;
            }
        }

        /// <summary>
        /// Copies pSrc as pFileName into each destination folder, creating the folder first.
        /// </summary>
        public void deploy(String pSrc, String pFileName, String pRootPath)
        {
            // Deploy file into pathes
            foreach (String lPath in this.Pathes)
            {
                // Compute destination path (use RootPath if local path is relative)
                String lDstPath = GetFullPath(lPath, pRootPath);

                // Ensure that path exists
                Utils.CreateFolder(lDstPath, true);

                // Deploy the product's resource files
                Utils.CopyFile(pSrc, lDstPath + "/" + pFileName);
                Utils.LogInfo("Deploying resource file [" + this.Key + "] " + lDstPath + "/" + pFileName);
            }
        }

        public void clean(String pRootPath)
        {
            // Clean every path
            foreach (String lPath in this.Pathes)
            {
                // Compute destination path (use RootPath if local path is relative)
                String lDstPath = GetFullPath(lPath, pRootPath);

                // Clean resources directory
                if (Utils.ExistsFolder(lDstPath))
                {
                    try
                    {
                        // Deletes the whole folder recursively, including files deploy didn't
                        // write; a failure is logged and the loop moves to the next path.
                        System.IO.Directory.Delete(lDstPath, true);
                        Utils.LogInfo("Cleaning resource file [" + this.Key + "] " + lDstPath);
                    }
                    catch (Exception e)
                    {
                        Utils.LogError("Failed to clean " + lDstPath + " directory : " + e.ToString());
                    }
                }
            }
        }

        protected static String GetFullPath(String pPath, String pRootPath)
        {
            bool lIsAbsolute = false;
            // A path counts as absolute only when its second character is ':', as in 'C:/res';
            // anything else, such as '/res', is joined to the root.
            if (pPath.Length > 1 && pPath[1] == ':')
            {
                lIsAbsolute = true;
            }

            if (lIsAbsolute)
            {
                return pPath;
            }
            else
            {
                // No separator is inserted, so the root must end with one: root 'D:/app/' and path
                // 'res' give 'D:/app/res'.
                return pRootPath + pPath;
            }
        }
    }
}
