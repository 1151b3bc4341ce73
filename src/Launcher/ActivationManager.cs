/*
 * Starts a license activation through the async manager and remembers the key last sent. The
 * hardware key and beginActivate both get one HMAC flag read from the configuration. A separate
 * check tests only the typed key's length.
 */
using System;
using Launcher.Configuration;
using Launcher.Network;

namespace Launcher
{
    public class ActivationManager
    {
        public delegate void AKCallback(bool pActivated);

        protected ConfigurationLoader mConfiguration;
        protected ProductConfiguration mProduct;
        protected AsyncManager mAsyncManager;

        /// <summary>
        /// Empty until OnValidate runs; after that it holds the key last sent, whether or not
        /// activation succeeded.
        /// </summary>
        protected string mActivationKey;

        public ActivationManager(ConfigurationLoader pConfiguration, ProductConfiguration pProduct, AsyncManager pAsyncManager)
        {
            mConfiguration = pConfiguration;
            mProduct = pProduct;
            mAsyncManager = pAsyncManager;
            mActivationKey = string.Empty;
        }

        // Sends the key to the server; the reply comes back as AO_ACTIVATE
        public void OnValidate(string pActivationKey, AKCallback pCallback)
        {
            mActivationKey = pActivationKey;

            // Read once, so the hardware key hash and beginActivate get the same flag.
            bool lHMac = mConfiguration.isHMacSupportEnabled();
            mAsyncManager.beginActivate(pActivationKey, Utils.GetHardwareKey(lHMac), Environment.MachineName, mConfiguration.getServerAddress(), mProduct.getWebProxy().Object, pCallback, lHMac);
        }

        public string GetActivationKey()
        {
            return mActivationKey;
        }

        // True when the typed key has the activation key format
        public bool OnManualActivationSubmit(string pActivationKey)
        {
            // Null or empty gives false; any 19 characters pass, spaces included.
            return !string.IsNullOrEmpty(pActivationKey) && pActivationKey.Length == Constants.C_ACTIVATION_KEY_LENGTH;
        }
    }
}
