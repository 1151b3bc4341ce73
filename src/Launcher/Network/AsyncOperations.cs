/*
 * Names the launcher's asynchronous steps, from waiting for start-up through sign-in, licence
 * activation and updates to running the product; with no values assigned they number from zero in
 * order.
 */
namespace Launcher.Network
{
    public enum AsyncOperations
    {
        AO_WAIT_FOR_INIT,
        AO_LOGIN,
        AO_REFRESH_TOKEN,
        AO_LOGOUT,
        AO_EMAIL_CONFIRMATION,
        AO_FETCH_ORGA_LIST,
        AO_FETCH_LICENSES_LIST,
        AO_ACTIVATE,
        AO_CHECK_UPDATE,
        AO_DOWNLOAD_UPDATE_FILE,
        AO_UNZIP_UPDATE_FILE,
        AO_ARCHIVE,
        AO_APPLY_UPDATE,
        AO_CHECK_RES_FILE,
        AO_DOWNLOAD_RES_FILE,
        AO_RUN_PRODUCT
    }
}
