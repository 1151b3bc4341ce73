/*
 * Groups the manifests of the application, Vulcan and packages components, and exposes combined
 * existence, version and build strings.
 */
namespace Launcher
{
    public class ProductManifest
    {
        public ComponentManifest Application { get; protected set; }
        public ComponentManifest Vulcan { get; protected set; }
        public ComponentManifest Packages { get; protected set; }

        public ProductManifest(string pApplicationFileName, string pVulcanFileName, string pPackagesFileName)
        {
            this.Application = new ComponentManifest(pApplicationFileName);
            this.Vulcan = new ComponentManifest(pVulcanFileName);
            this.Packages = new ComponentManifest(pPackagesFileName);
        }

        public bool Exists
        {
            get
            {
                // True only when all three manifest files were found.
                return Application.Exists && Vulcan.Exists && Packages.Exists;
            }
        }

        public string FullVersion
        {
            get
            {
                // Joins the parts with '--', for example 'app1.2--vk3.0--pk7'.
                return Application.FullVersion + "--" + Vulcan.FullVersion + "--" + Packages.FullVersion;
            }
        }

        public string FullBuild
        {
            get
            {
                return Application.FullBuild + "--" + Vulcan.FullBuild + "--" + Packages.FullBuild;
            }
        }
    }
}
