/*
 * Holds the tokens from a login or refresh reply and the time at which the access token lapses.
 * storeInfos copies the five reply strings, computes that expiry from the current timestamp plus
 * the parsed lifetime, and marks the session as logged in. The getters return the stored values
 * unchanged. RefreshTokenInProgress is only a flag: the caller sets it when a refresh starts and
 * clears it when the reply is handled.
 */
using Launcher.Network;

namespace Launcher
{
    public class LoginManager
    {
        /// <summary>
        /// Stays false until storeInfos runs at least once; nothing here sets it back to false.
        /// </summary>
        public bool LoggedIn
        {
            get;
            private set;
        }

        public bool RefreshTokenInProgress
        {
            get;
            set;
        }

        private string mAccessToken;
        private string mExpiresIn;
        private string mIdToken;
        private string mRefreshToken;
        private string mRefreshExpiresIn;

        /// <summary>
        /// Absolute expiry in the units of Utils.GetCurrentTimeStamp; stays 0 until storeInfos
        /// runs.
        /// </summary>
        private int mAccessTokenExpirationDate;

        public LoginManager()
        {
            mAccessToken        = string.Empty;
            mExpiresIn          = string.Empty;
            mIdToken            = string.Empty;
            mRefreshToken       = string.Empty;
            mRefreshExpiresIn   = string.Empty;

            LoggedIn            = false;
            RefreshTokenInProgress = false;
        }

        public void storeInfos(LoginReplyReader pReply)
        {
            mAccessToken        = pReply.AccessToken;
            mExpiresIn          = pReply.ExpiresIn;
            mIdToken            = pReply.IdToken;
            mRefreshToken       = pReply.RefreshToken;
            mRefreshExpiresIn   = pReply.RefreshExpiresIn;

            // int.Parse throws on a non-numeric ExpiresIn; the token fields are already
            // overwritten by then, but LoggedIn is not set. Example: a timestamp of 1000 and "300"
            // gives an expiry of 1300.
            mAccessTokenExpirationDate = Utils.GetCurrentTimeStamp() + int.Parse(mExpiresIn);

            LoggedIn            = true;
        }

        public bool HasInfos()
        {
            // A null access token from a reply also counts as having infos, because null differs
            // from string.Empty.
            return mAccessToken != string.Empty;
        }

        public string getAccessToken()
        {
            return mAccessToken;
        }

        public string getAccessTokenExpiration()
        {
            return mExpiresIn;
        }

        public string getIdToken()
        {
            return mIdToken;
        }

        public string getRefreshToken()
        {
            return mRefreshToken;
        }       

        public string getRefreshTokenExpiration()
        {
            return mRefreshExpiresIn;
        }

        public int getAccessTokenExpirationDate()
        {
            return mAccessTokenExpirationDate;
        }
    }
}
