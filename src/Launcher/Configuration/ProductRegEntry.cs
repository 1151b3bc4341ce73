/*
 * Names one string value under the current user's SOFTWARE key, built from the product name and an
 * optional folder. It reads and writes that value with the static Registry helpers. Both
 * operations catch and log every exception, then either drop the write or return the caller's
 * default.
 */
using Microsoft.Win32;

namespace Launcher.Configuration {
    public class ProductRegEntry {

        public string Path { get; protected set; }
        public string KeyName { get; protected set; }

        public ProductRegEntry(
            string pProductName,
            string pFolderName,
            string pKeyName
        ) {

            string vPath = "HKEY_CURRENT_USER\\SOFTWARE\\";

            vPath += "QUAREVO\\" + pProductName + "\\";

            if (pFolderName != string.Empty) {

                vPath += "\\" + pFolderName;
            }

            // Collapses the doubled separator left by appending "\" after a path that already ends
            // in one: product P and folder Proxy give ...\P\\Proxy, then ...\P\Proxy.
            vPath = vPath.Replace("\\\\", "\\");

            Path = vPath;
            KeyName = pKeyName;
        }

        public ProductRegEntry(
            string pProductName,
            string pKeyName
        ) : this(pProductName, string.Empty, pKeyName) {
        }

        public void setValue(string pValue) {

            try {

                Registry.SetValue(Path, KeyName, pValue, RegistryValueKind.String);
            }
            catch (System.Exception vException) {

                Utils.LogError("Fail to set " + KeyName + " registry: " + vException.ToString());
            }
        }

        public string getValue(string pDefault) {

            try {

                // GetValue returns null when the key path does not exist, which is handled below.
                // A non-string value fails the cast and lands in the catch, also giving pDefault.
                string vValue = (string)Registry.GetValue(Path, KeyName, pDefault);

                if (vValue == null) {

                    vValue = pDefault;
                }

                return vValue;
            }
            catch (System.Exception vException) {

                Utils.LogError("Fail to get " + KeyName + " registry: " + vException.ToString());

                return pDefault;
            }
        }
    }
}
