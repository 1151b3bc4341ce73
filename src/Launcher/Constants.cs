/*
 * Holds the launcher's fixed values: file and folder names, command line switches, timings, window
 * defaults, server routes with their OAuth client settings, the reply codes the server sends and
 * the keys of the localised texts. Routes that vary are built by three methods, two of which
 * choose between a plain and an HMAC route by a flag.
 */
using System.Windows.Media;

namespace Launcher
{
    public static class Constants
    {
        //
        // Launcher
        //

        public static readonly string C_LAUNCHER_VERSION = "1.0.0";
        /// <summary>
        /// Settings file name, relative; Utils.GetPathFromApplication can turn a name like this
        /// into a full path under the program folder.
        /// </summary>
        public static readonly string C_CONFIG = "launcher.ini";
        public static readonly string C_ICON = "resources/icon.png";
        /// <summary>
        /// Ends with '/', so a file name can be appended directly, as in "resources/" + "a.png".
        /// </summary>
        public static readonly string C_BACKGROUND_PATH = "resources/";
        /// <summary>
        /// Script name that Utils.RunInstallScript would combine with the extracted update folder
        /// when it is passed as pScriptName.
        /// </summary>
        public static readonly string C_INSTALL_SCRIPT = "install.bat";
        /// <summary>
        /// Exact length a typed activation key must have for
        /// ActivationManager.OnManualActivationSubmit to accept it; every character counts, spaces
        /// included.
        /// </summary>
        public static readonly int C_ACTIVATION_KEY_LENGTH = 19;

        //
        // Command line arguments
        //

        public static readonly string C_HELP_ARG = "--help";
        public static readonly string C_SETTINGS_ARG = "--settings";
        public static readonly string C_RESET_KEY_CMD_ARG = "--reset-key";
        public static readonly string C_RESET_NETWORK_SETTINGS_CMD_ARG = "--reset-network";
        public static readonly string C_DISPLAY_HK_ARG = "--hardware-key";

        //
        // AppData sub folders
        //

        public static readonly string C_DEF_DOWNLOAD_FOLDER = "Download/";
        public static readonly string C_DEF_EXTRACT_UPDATE_FOLDER = "Update/";
        public static readonly string C_DEF_ARCHIVE_FOLDER = "Archive/";

        //
        // Times (ms unless stated)
        //

        public static readonly int C_UPDATE_INTERVAL_MS = 50;
        public static readonly int C_INIT_TIME_MS = 1000;
        /// <summary>
        /// 15 000 ms, that is 15 seconds.
        /// </summary>
        public static readonly int C_USUAL_TIMEOUT_MS = 15000;
        /// <summary>
        /// Half a second; like the next value it is in milliseconds, though its name lacks _MS.
        /// </summary>
        public static readonly int C_PRE_DL_WAIT_TIME = 500;
        public static readonly int C_PRE_RUN_SCRIPT_WAIT_TIME = 3000;
        /// <summary>
        /// 600 000 ms is 10 minutes, a bound that fits the pMaxMs of Utils.RunInstallScript, which
        /// stops waiting at that point but leaves the script running.
        /// </summary>
        public static readonly int C_MAX_SCRIPT_RUN_TIME_MS = 600000;
        /// <summary>
        /// In seconds, as its name says, unlike the milliseconds used by the rest of this group.
        /// </summary>
        public static readonly int C_REFRESH_TOKEN_SECONDS_THRESH = 30;

        //
        // Window defaults (colours are properties: no WPF type is loaded with the class)
        //

        public static readonly int C_DEF_WINDOW_WIDTH = 640;
        public static readonly int C_DEF_WINDOW_HEIGHT = 400;

        /// <summary>
        /// Each read builds a new Color; the primary and progress bar colours share the value 247,
        /// 148, 29 but are separate, so changing one does not change the other.
        /// </summary>
        public static Color C_VULCAN_PRIMARY_COLOR { get { return Color.FromRgb(247, 148, 29); } }
        public static Color C_DEF_PROGRESS_BAR_COLOR { get { return Color.FromRgb(247, 148, 29); } }
        /// <summary>
        /// Opaque white; Color.FromRgb sets alpha to 255 for all three colours.
        /// </summary>
        public static Color C_DEF_PROGRESS_TEXT_COLOR { get { return Color.FromRgb(255, 255, 255); } }

        //
        // Server routes and OAuth client
        //

        public static readonly string C_JSON_CONTENT_TYPE = "application/json";
        /// <summary>
        /// Routes begin with '/', so they are meant to follow a server address that does not end
        /// with one.
        /// </summary>
        public static readonly string C_LOGIN_ENDPOINT = "/auth/token";
        /// <summary>
        /// Ends with '=', so the id token is appended straight after it.
        /// </summary>
        public static readonly string C_LOGOUT_ENDPOINT = "/auth/logout?id_token_hint=";
        public static readonly string C_EMAIL_CONFIRMED_ENDPOINT = "/api/users/email-confirmed";
        public static readonly string C_USER_ORGA_LIST_ENDPOINT = "/api/users/me/organisations";
        public static readonly string C_ACTIVE_PRODUCT_ENDPOINT = "/api/products/active";
        /// <summary>
        /// Placeholder found inside C_LICENSES_LIST_ENDPOINT; replacing it with a product name such
        /// as "demo" gives "/api/products/demo/licenses".
        /// </summary>
        public static readonly string C_SIMU_NAME = "{productName}";
        public static readonly string C_LICENSES_LIST_ENDPOINT = "/api/products/{productName}/licenses";
        /// <summary>
        /// Placeholder inside C_SHOW_IMAGE_ENDPOINT; replacing it with an id such as "42" gives
        /// "/api/images/42".
        /// </summary>
        public static readonly string C_IMAGE_ID = "{imageId}";
        public static readonly string C_SHOW_IMAGE_ENDPOINT = "/api/images/{imageId}";
        /// <summary>
        /// Account pages; unlike the API routes they sit under /account rather than /api.
        /// </summary>
        public static readonly string C_FORGOT_PASSWORD_URL = "/account/forgot-password";
        public static readonly string C_NEW_ACCOUNT_URL = "/account/register";

        /// <summary>
        /// Standard OAuth 2.0 values: "password" for a login with user name and password,
        /// "refresh_token" to renew tokens; "openid" as the scope asks for OpenID Connect.
        /// </summary>
        public static readonly string C_GRANT_TYPE_LOGIN = "password";
        public static readonly string C_GRANT_TYPE_REFRESH_TOKEN = "refresh_token";
        public static readonly string C_SCOPE_LOGIN = "openid";
        public static readonly string C_CLIENT_ID_LOGIN = "vulcan-launcher";
        public static readonly string C_CLIENT_SECRET = "vulcan-launcher";

        /// <summary>
        /// pHMac picks the route ending in /hmac. ActivationManager reads its flag once from the
        /// configuration and hands the same value to the hardware key hash and to beginActivate.
        /// </summary>
        public static string GetActivationUrl(bool pHMac)
        {
            return pHMac ? "/api/licenses/activate/hmac" : "/api/licenses/activate";
        }

        /// <summary>
        /// Makes the same choice as GetActivationUrl, for the update check: true gives
        /// "/api/updates/check/hmac".
        /// </summary>
        public static string GetCheckUpdateUrl(bool pHMac)
        {
            return pHMac ? "/api/updates/check/hmac" : "/api/updates/check";
        }

        /// <summary>
        /// Inserts the key as given, with no escaping: "abc" gives "/api/resource-files/abc/check",
        /// and an empty key gives "/api/resource-files//check".
        /// </summary>
        public static string GetCheckResFileUrl(string pResFileKey)
        {
            return "/api/resource-files/" + pResFileKey + "/check";
        }

        //
        // Reply codes (the server sends its own in the reply's "c" field)
        //

        public static readonly string C_LOGIN_OK = "LOGIN_OK";
        public static readonly string C_LOGIN_UNAUTHORIZED = "LOGIN_UNAUTHORIZED";
        public static readonly string C_LOGIN_INTERNAL_ERROR = "LOGIN_INTERNAL_ERROR";

        public static readonly string C_EMAIL_CONFIRM_OK = "EMAIL_CONFIRMED";
        public static readonly string C_EMAIL_NOT_CONFIRMED = "EMAIL_NOT_CONFIRMED";
        public static readonly string C_EMAIL_CONFIRM_ERROR = "EMAIL_CONFIRM_ERROR";

        /// <summary>
        /// Field names and values differ: C_USER_ORGA_LIST_OK is "ORGA_LIST_OK", and the active
        /// products pair drops ACTIVE_, so compare against the constants and not against the names.
        /// </summary>
        public static readonly string C_USER_ORGA_LIST_OK = "ORGA_LIST_OK";
        public static readonly string C_USER_ORGA_LIST_ERROR = "ORGA_LIST_ERROR";
        public static readonly string C_LICENSES_LIST_OK = "LICENSES_LIST_OK";
        public static readonly string C_LICENSES_LIST_ERROR = "LICENSES_LIST_ERROR";
        public static readonly string C_ACTIVE_PRODUCTS_LIST_OK = "PRODUCTS_LIST_OK";
        public static readonly string C_ACTIVE_PRODUCTS_LIST_ERROR = "PRODUCTS_LIST_ERROR";

        public static readonly string C_ACTIVATION_VALID = "VALID";
        public static readonly string C_ACTIVATION_WRONG_CALL = "WRONG_CALL";
        public static readonly string C_ACTIVATION_UNKNOWN_KEY = "UNKNOWN_KEY";
        public static readonly string C_ACTIVATION_REVOKED = "REVOKED_KEY";
        public static readonly string C_ACTIVATION_WRONG_H_KEY = "WRONG_HARDWARE_KEY";
        public static readonly string C_ACTIVATION_INTERNAL_ERROR = "ACTIVATION_INTERNAL_ERROR";

        public static readonly string C_CHECK_UPDATE_OK = "VALID";
        public static readonly string C_CHECK_UPDATE_UNKNOWN_KEY = "UNKNOWN_KEY";
        public static readonly string C_CHECK_UPDATE_REVOKED_AK = "REVOKED_KEY";
        public static readonly string C_CHECK_UPDATE_WRONG_H_KEY = "WRONG_HARDWARE_KEY";
        /// <summary>
        /// Only the update check group has a pending key code.
        /// </summary>
        public static readonly string C_CHECK_UPDATE_PENDING_AK = "PENDING_KEY";
        public static readonly string C_CHECK_UPDATE_INTERNAL_ERROR = "CHECK_UPDATE_INTERNAL_ERROR";

        public static readonly string C_CHECK_RES_FILE_OK = "VALID";
        /// <summary>
        /// Each request has its own internal error code, unlike the shared key codes above.
        /// </summary>
        public static readonly string C_CHECK_RES_FILE_INTERNAL_ERROR = "CHECK_RES_FILE_INTERNAL_ERROR";

        //
        // Locale keys
        //

        public static readonly string C_ACTIVATE_TEXT = "ACTIVATE_TEXT";
        public static readonly string C_ACTIVATION_ERROR_POPUP_TEXT = "ACTIVATION_ERROR_POPUP_TEXT";
        public static readonly string C_ACTIVATION_ERROR_POPUP_TITLE = "ACTIVATION_ERROR_POPUP_TITLE";
        public static readonly string C_ACTIVATION_HKEY_ERR_POPUP_TEXT = "ACTIVATION_HKEY_ERR_POPUP_TEXT";
        public static readonly string C_ACTIVATION_HKEY_ERR_POPUP_TITLE = "ACTIVATION_HKEY_ERR_POPUP_TITLE";
        public static readonly string C_ACTIVATION_IN_PROGRESS_TEXT = "ACTIVATION_IN_PROGRESS_TEXT";
        public static readonly string C_ACTIVATION_KEY = "ACTIVATION_KEY";
        public static readonly string C_ACTIVATION_KEY_ERR_POPUP_TEXT = "ACTIVATION_KEY_ERR_POPUP_TEXT";
        public static readonly string C_ACTIVATION_KEY_ERR_POPUP_TITLE = "ACTIVATION_KEY_ERR_POPUP_TITLE";
        public static readonly string C_ACTIVATION_REVOKED_POPUP_TEXT = "ACTIVATION_REVOKED_POPUP_TEXT";
        public static readonly string C_ACTIVATION_REVOKED_POPUP_TITLE = "ACTIVATION_REVOKED_POPUP_TITLE";
        public static readonly string C_ACTIVATION_SUCCESS_POPUP_TEXT = "ACTIVATION_SUCCESS_POPUP_TEXT";
        public static readonly string C_ACTIVATION_SUCCESS_POPUP_TITLE = "ACTIVATION_SUCCESS_POPUP_TITLE";
        /// <summary>
        /// Spelled UNKNOW in both name and value; a lookup must use this exact text.
        /// </summary>
        public static readonly string C_ACTIVATION_UNKNOW_POPUP_TEXT = "ACTIVATION_UNKNOW_POPUP_TEXT";
        public static readonly string C_ACTIVATION_UNKNOW_POPUP_TITLE = "ACTIVATION_UNKNOW_POPUP_TITLE";
        /// <summary>
        /// ACTIV_ and REACTIV_ keys sort after ACTIVATION_ and REACTIVATE_ because '_' comes after
        /// capital letters in ordinal order.
        /// </summary>
        public static readonly string C_ACTIV_LIC_POPUP_TEXT = "ACTIV_LIC_POPUP_TEXT";
        public static readonly string C_ACTIV_LIC_POPUP_TITLE = "ACTIV_LIC_POPUP_TITLE";
        public static readonly string C_ADD_LICENSE = "ADD_LICENSE";
        public static readonly string C_AK_INVALID_FORMAT_TEXT = "AK_INVALID_FORMAT_TEXT";
        public static readonly string C_AK_INVALID_FORMAT_TITLE = "AK_INVALID_FORMAT_TITLE";
        /// <summary>
        /// Keys ending in _STEP are spread through the list by sort order: APPLY_UPDATE, ARCHIVE,
        /// CHECK_RES_FILE, CHECK_UPDATE, DOWNLOAD_RES_FILE, DOWNLOAD_UPDATE, INIT, RUN and
        /// UNZIP_UPDATE.
        /// </summary>
        public static readonly string C_APPLY_UPDATE_STEP = "APPLY_UPDATE_STEP";
        public static readonly string C_ARCHIVE_STEP = "ARCHIVE_STEP";
        public static readonly string C_CANCEL_TEXT = "CANCEL_TEXT";
        public static readonly string C_CHECK_RES_FILE_STEP = "CHECK_RES_FILE_STEP";
        public static readonly string C_CHECK_UPDATE_STEP = "CHECK_UPDATE_STEP";
        public static readonly string C_COPY = "COPY";
        public static readonly string C_CREDENTIALS_SPACE = "CREDENTIALS_SPACE";
        /// <summary>
        /// Most popup keys come in _TEXT and _TITLE pairs that share a stem, like these two.
        /// </summary>
        public static readonly string C_DLED_FAILED_TEXT = "DLED_FAILED_TEXT";
        public static readonly string C_DLED_FAILED_TITLE = "DLED_FAILED_TITLE";
        public static readonly string C_DOWNLOAD_RES_FILE_STEP = "DOWNLOAD_RES_FILE_STEP";
        public static readonly string C_DOWNLOAD_UPDATE_STEP = "DOWNLOAD_UPDATE_STEP";
        /// <summary>
        /// ERROR_SYSTEM and ERROR_SYS_TITLE do not share a stem, unlike the other pairs.
        /// </summary>
        public static readonly string C_ERROR_SYSTEM = "ERROR_SYSTEM";
        public static readonly string C_ERROR_SYS_TITLE = "ERROR_SYS_TITLE";
        public static readonly string C_FORGOT_PWD_LABEL = "FORGOT_PWD_LABEL";
        public static readonly string C_GENERAL = "GENERAL";
        public static readonly string C_HELP = "HELP";
        public static readonly string C_HW_KEY = "HW_KEY";
        public static readonly string C_INIT_STEP = "INIT_STEP";
        public static readonly string C_INVALID_PORT = "INVALID_PORT";
        public static readonly string C_INVALID_URL = "INVALID_URL";
        public static readonly string C_LANGUAGE = "LANGUAGE";
        /// <summary>
        /// The directive text has a base key and three numbered parts, TEXT1 to TEXT3.
        /// </summary>
        public static readonly string C_LICENSES_DIRECTIVE_TEXT = "LICENSES_DIRECTIVE_TEXT";
        public static readonly string C_LICENSES_DIRECTIVE_TEXT1 = "LICENSES_DIRECTIVE_TEXT1";
        public static readonly string C_LICENSES_DIRECTIVE_TEXT2 = "LICENSES_DIRECTIVE_TEXT2";
        public static readonly string C_LICENSES_DIRECTIVE_TEXT3 = "LICENSES_DIRECTIVE_TEXT3";
        public static readonly string C_LOGIN_LABEL = "LOGIN_LABEL";
        public static readonly string C_LOGIN_UNAUTH_POPUP_TEXT = "LOGIN_UNAUTH_POPUP_TEXT";
        public static readonly string C_LOGIN_UNAUTH_POPUP_TITLE = "LOGIN_UNAUTH_POPUP_TITLE";
        public static readonly string C_MODULES_TEXT = "MODULES_TEXT";
        public static readonly string C_NETWORK = "NETWORK";
        public static readonly string C_NETWORK_CONFIRM = "NETWORK_CONFIRM";
        public static readonly string C_NETWORK_DIALOG_TITLE = "NETWORK_DIALOG_TITLE";
        public static readonly string C_NETWORK_SAVED = "NETWORK_SAVED";
        public static readonly string C_NEW_ACCOUNT_LABEL = "NEW_ACCOUNT_LABEL";
        public static readonly string C_NO_ACTIVATION_KEY_TEXT = "NO_ACTIVATION_KEY_TEXT";
        public static readonly string C_NO_ACTIVATION_KEY_TITLE = "NO_ACTIVATION_KEY_TITLE";
        public static readonly string C_NO_CURRENT_VERSION_TEXT = "NO_CURRENT_VERSION_TEXT";
        public static readonly string C_NO_CURRENT_VERSION_TITLE = "NO_CURRENT_VERSION_TITLE";
        public static readonly string C_NO_LICENSE_TO_ACTIVATE = "NO_LICENSE_TO_ACTIVATE";
        public static readonly string C_NO_ORGA_POPUP_TEXT = "NO_ORGA_POPUP_TEXT";
        public static readonly string C_NO_ORGA_POPUP_TITLE = "NO_ORGA_POPUP_TITLE";
        public static readonly string C_ORGANIZATIONS = "ORGANIZATIONS";
        public static readonly string C_PASSWORD_LABEL = "PASSWORD_LABEL";
        public static readonly string C_REACTIVATE_TEXT = "REACTIVATE_TEXT";
        /// <summary>
        /// REACTIV_LIC_POPUP_TEXT has no _TITLE key of its own, unlike ACTIV_LIC_POPUP.
        /// </summary>
        public static readonly string C_REACTIV_LIC_POPUP_TEXT = "REACTIV_LIC_POPUP_TEXT";
        public static readonly string C_RESET_KEY = "RESET_KEY";
        public static readonly string C_REVOKED_KEY_TEXT = "REVOKED_KEY_TEXT";
        public static readonly string C_REVOKED_KEY_TITLE = "REVOKED_KEY_TITLE";
        public static readonly string C_RUN_STEP = "RUN_STEP";
        public static readonly string C_SETTINGS = "SETTINGS";
        public static readonly string C_SIGN_IN = "SIGN_IN";
        public static readonly string C_STATUS_TEXT = "STATUS_TEXT";
        public static readonly string C_UNCONFIRMED_EMAIL_POPUP_TEXT = "UNCONFIRMED_EMAIL_POPUP_TEXT";
        public static readonly string C_UNCONFIRMED_EMAIL_POPUP_TITLE = "UNCONFIRMED_EMAIL_POPUP_TITLE";
        public static readonly string C_UNZIP_FAILED_TEXT = "UNZIP_FAILED_TEXT";
        public static readonly string C_UNZIP_FAILED_TITLE = "UNZIP_FAILED_TITLE";
        public static readonly string C_UNZIP_UPDATE_STEP = "UNZIP_UPDATE_STEP";
        public static readonly string C_UPDATE_POPUP_TEXT = "UPDATE_POPUP_TEXT";
        public static readonly string C_UPDATE_POPUP_TITLE = "UPDATE_POPUP_TITLE";
        public static readonly string C_VALIDATE_TEXT = "VALIDATE_TEXT";
        public static readonly string C_WAIT_TEXT = "WAIT_TEXT";
        public static readonly string C_WRONG_AK_HK_TEXT = "WRONG_AK_HK_TEXT";
        public static readonly string C_WRONG_AK_HK_TITLE = "WRONG_AK_HK_TITLE";
    }
}
