/*
 * Normalizes a proxy URL, login and password and builds the matching System.Net WebProxy. Null or
 * empty inputs become empty strings. A login is kept only with a URL, and a password only with a
 * login. IsEnabled is true only when the WebProxy constructor succeeds.
 */
using System.Net;

namespace Launcher.Network {
    public class MbWebProxy {
        public bool IsEnabled { get; protected set; }
        public string Url { get; protected set; }
        public bool IsCredentialsEnabled { get; protected set; }
        public string Login { get; protected set; }
        public string Password { get; protected set; }
        public WebProxy Object { get; protected set; }

        public MbWebProxy() {

            initialize();
        }

        public MbWebProxy(string pUrl) {

            initialize(pUrl);
        }

        public MbWebProxy(string pUrl, string pLogin, string pPassword) {

            initialize(pUrl, pLogin, pPassword);
        }

        /// <summary>
        /// Compares the normalized strings only, not IsEnabled, so a proxy made from ("", "bob",
        /// "x") equals an empty one.
        /// </summary>
        public bool isEqual(MbWebProxy pProxy) {

            return pProxy.Url == Url && pProxy.Login == Login && pProxy.Password == Password;
        }

        protected void initialize(string pUrl = null, string pLogin = null, string pPassword = null) {

            IsEnabled = false;
            Url = string.Empty;
            IsCredentialsEnabled = false;
            Login = string.Empty;
            Password = string.Empty;
            Object = null;

            bool vLocalAddress = false;
            string[] vBypassList = null;
            NetworkCredential vCredentials = null;

            if (!string.IsNullOrEmpty(pUrl)) {

                Url = pUrl;

                if (!string.IsNullOrEmpty(pLogin)) {

                    Login = pLogin;

                    if (!string.IsNullOrEmpty(pPassword)) {

                        Password = pPassword;
                    }

                    // Credentials are built whenever a login exists, with an empty password if
                    // none was given.
                    IsCredentialsEnabled = true;
                    vCredentials = new NetworkCredential(Login, Password);
                }

                try {
                    // A URL that WebProxy rejects is caught below; Url keeps the text, but
                    // IsEnabled stays false and Object stays null.
                    Object = new WebProxy(pUrl, vLocalAddress, vBypassList, vCredentials);
                    IsEnabled = true;
                }
                catch (System.Exception vException) {

                    Utils.LogError("Failed to create PROXY object " + vException.ToString());
                    IsEnabled = false;
                }
            }
        }
    }
}
