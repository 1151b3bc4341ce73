/*
 * Wraps a login reply as either an error code or the token fields of a JSON object, all defaulting
 * to empty strings. FromString returns null unless parsing yields an object, so callers must check
 * for null. FromErrorCode puts the given text in Code and leaves every token empty.
 */
using Quarevo.Tools;

namespace Launcher.Network {
    public class LoginReplyReader {

        /// <summary>
        /// Used for failures: Code carries the given error and the token fields stay empty.
        /// </summary>
        public static LoginReplyReader FromErrorCode(string pError) {

            return new LoginReplyReader(pError);
        }

        public static LoginReplyReader FromString(string pContent) {

            JSONNode vNode = JSON.Parse(pContent);

            if (vNode != null && vNode.AsObject != null) {

                return new LoginReplyReader(vNode.AsObject);
            }

            return null;
        }

        public string Code {
            get;
            protected set;
        }

        public string AccessToken {
            get;
            protected set;
        }

        public string ExpiresIn {
            get;
            protected set;
        }

        public string IdToken {
            get;
            protected set;
        }

        public string RefreshToken {
            get;
            protected set;
        }

        public string RefreshExpiresIn {
            get;
            protected set;
        }

        protected LoginReplyReader() {

            Code = string.Empty;
            AccessToken = string.Empty;
            ExpiresIn = string.Empty;
            IdToken = string.Empty;
            RefreshToken = string.Empty;
            RefreshExpiresIn = string.Empty;
        }

        protected LoginReplyReader(string pError) : this() {

            Code = pError;
        }

        protected LoginReplyReader(JSONClass pClass) : this() {

            if (pClass != null) {

                // Any JSON object counts as success; Code is set to C_LOGIN_OK without reading any
                // status field from the reply.
                Code = Constants.C_LOGIN_OK;
                AccessToken = Utils.ValidateString(pClass[C_ACCESS_TOKEN_TAG]);
                ExpiresIn = Utils.ValidateString(pClass[C_EXPIRES_IN_TAG]);
                IdToken = Utils.ValidateString(pClass[C_ID_TOKEN_TAG]);
                RefreshToken = Utils.ValidateString(pClass[C_REFRESH_TOKEN_TAG]);
            }

            RefreshExpiresIn = Utils.ValidateString(pClass[C_REFRESH_EXPIRES_IN_TAG]);
        }

        /// <summary>
        /// JSON keys read by the object constructor. Expiry values are kept as text, not converted
        /// to numbers.
        /// </summary>
        protected static string C_ACCESS_TOKEN_TAG = "access_token";
        protected static string C_EXPIRES_IN_TAG = "expires_in";
        protected static string C_ID_TOKEN_TAG = "id_token";
        protected static string C_REFRESH_TOKEN_TAG = "refresh_token";
        protected static string C_REFRESH_EXPIRES_IN_TAG = "refresh_expires_in";
    }
}
