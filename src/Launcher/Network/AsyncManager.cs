using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using Ionic.Zip;
using Vulcan;

namespace Launcher.Network
{
    /// <summary>
    /// Has no thread of its own: each begin method returns at once and its queued worker writes the
    /// outcome later, so results of different operations can arrive in any order.
    /// </summary>
    public class AsyncManager
    {
        /// <summary>
        /// Invoked with no arguments by BeginGetBase64Image when the request, the parsing or a key
        /// lookup throws.
        /// </summary>
        public delegate void OnImageFetchError();

        /// <summary>
        /// Receives the value stored under the url key of the image reply, on the worker thread
        /// rather than the caller's.
        /// </summary>
        public delegate void OnImageFetchSuccess(string base64image);

        /// <summary>
        /// Receives the decoded product list from beginFetchActiveProducts on the worker thread; it
        /// is not called on failure, and that operation stores nothing in mMessages.
        /// </summary>
        public delegate void OnProductsFetchSuccess(List<Product> products);

        /// <summary>
        /// One result slot per operation. Workers write with IDictionary.Add, which throws when the
        /// key already exists, so an operation's previous result has to be popped before the same
        /// operation finishes again.
        /// </summary>
        protected IDictionary<AsyncOperations, object> mMessages;
        /// <summary>
        /// Source of the access, refresh and id tokens; null until setLoginManager is called, and
        /// every token-using worker dereferences it.
        /// </summary>
        protected LoginManager mLoginManager;
        /// <summary>
        /// Organization whose id goes into the Vulcan-Session header and into log lines; null until
        /// setCurrentOrganization is called.
        /// </summary>
        protected Organization mCurrentOrganization;

        /// <summary>
        /// Constructor
        /// </summary>
        public AsyncManager()
        {
            // The concurrent implementation lets worker threads add results while the polling
            // thread reads and removes them.
            mMessages = new ConcurrentDictionary<AsyncOperations, object>();
        }

        /// <summary>
        /// Begin init
        /// </summary>
        /// <param name="pMsTime"></param>
        public void beginInit(int pMsTime)
        {
            // Signals only that a delay has passed, with no network work; the stored value is
            // null, so callers can detect it only through hasMessage.
            ThreadPool.QueueUserWorkItem((a) =>
            {
                // The clamp matters because Thread.Sleep(-1) blocks forever and other negative
                // values throw; for example -500 becomes 0 and the message is posted at once.
                Thread.Sleep((pMsTime > 0) ? pMsTime : 0);
                // With a null value, popMessage for this key returns null whether or not the key
                // was present.
                mMessages.Add(AsyncOperations.AO_WAIT_FOR_INIT, null);
            });
        }

        /// <summary>
        /// Begin to login
        /// </summary>
        /// <param name="pServerAddress"></param>
        /// <param name="pLogin"></param>
        /// <param name="pPassword"></param>
        /// <param name="pProxy"></param>
        public void beginLogin(string pServerAddress, string pLogin, string pPassword, WebProxy pProxy)
        {
            // Only the server address is logged here; the credentials go into the form body built
            // on the worker.
            Utils.LogInfo("Login [" + pServerAddress + "]");
            ThreadPool.QueueUserWorkItem((a) =>
            {
                LoginReplyReader lLoginReply = null;
                try
                {
                    // MbWebClient exposes the Timeout property set below, which plain WebClient
                    // lacks.
                    MbWebClient lWebClient = new MbWebClient();
                    // Form fields for a password grant, sent URL-encoded by UploadValues.
                    NameValueCollection lParameters = new NameValueCollection
                    {
                        { "grant_type", Constants.C_GRANT_TYPE_LOGIN },
                        { "username", pLogin },
                        { "password", pPassword },
                        { "scope", Constants.C_SCOPE_LOGIN },
                        { "client_id", Constants.C_CLIENT_ID_LOGIN },
                        { "client_secret", Constants.C_CLIENT_SECRET },
                    };
                    lWebClient.Proxy = pProxy;
                    lWebClient.Timeout = Constants.C_USUAL_TIMEOUT_MS;
                    // UploadValues posts the form and throws WebException on an error status,
                    // which is what sends rejected credentials into the catch below.
                    byte[] lResponseBytes = lWebClient.UploadValues(
                        pServerAddress + Constants.C_LOGIN_ENDPOINT,
                        lParameters);
                    // Decoded with the system default code page, unlike the list fetches, which
                    // set UTF-8.
                    string lResponseString = Encoding.Default.GetString(lResponseBytes);
                    // A parsing failure here falls into the generic catch and becomes an internal
                    // error.
                    lLoginReply = LoginReplyReader.FromString(lResponseString);
                    Utils.LogInfo("Response: " + lLoginReply.Code);
                    Utils.LogInfo("Access token received");
                }
                catch (WebException e)
                {
                    Utils.LogError("An error occured during login (" + e.Message + ")");
                    // ProtocolError means the server answered with an error status, which is read
                    // as bad credentials; timeouts, name resolution and connection failures get
                    // the internal error code instead.
                    switch (e.Status)
                    {
                        case WebExceptionStatus.ProtocolError:
                            lLoginReply = LoginReplyReader.FromErrorCode(Constants.C_LOGIN_UNAUTHORIZED);
                            break;
                        default:
                            lLoginReply = LoginReplyReader.FromErrorCode(Constants.C_LOGIN_INTERNAL_ERROR);
                            break;
                    }                            
                }
                catch (Exception e)
                {
                    Utils.LogError("An error occured during login (" + e.Message + ")");
                    lLoginReply = LoginReplyReader.FromErrorCode(Constants.C_LOGIN_INTERNAL_ERROR);
                }
            // Runs on success and failure alike, so every call posts one AO_LOGIN result.
            mMessages.Add(AsyncOperations.AO_LOGIN, lLoginReply);
            });
        }

        /// <summary>
        /// Refresh token
        /// </summary>
        /// <param name="pServerAddress"></param>
        public void beginRefreshToken(string pServerAddress, WebProxy pProxy)
        {
            // Uses the same endpoint and client fields as login, but trades the stored refresh
            // token for new tokens.
            Utils.LogInfo("Refresh token [" + pServerAddress + "]");
            ThreadPool.QueueUserWorkItem((a) =>
            {
                LoginReplyReader lLoginReply = null;
                try
                {
                    MbWebClient lWebClient = new MbWebClient();
                    // The refresh token is read on the worker, so it is whatever mLoginManager
                    // holds when the thread runs, not when this method was called.
                    NameValueCollection lParameters = new NameValueCollection
                    {
                        { "grant_type", Constants.C_GRANT_TYPE_REFRESH_TOKEN },
                        { "refresh_token", mLoginManager.getRefreshToken() },
                        { "scope", Constants.C_SCOPE_LOGIN },
                        { "client_id", Constants.C_CLIENT_ID_LOGIN },
                        { "client_secret", Constants.C_CLIENT_SECRET },
                    };
                    lWebClient.Proxy = pProxy;
                    lWebClient.Timeout = Constants.C_USUAL_TIMEOUT_MS;
                    byte[] lResponseBytes = lWebClient.UploadValues(
                        pServerAddress + Constants.C_LOGIN_ENDPOINT,
                        lParameters);
                    string lResponseString = Encoding.Default.GetString(lResponseBytes);
                    lLoginReply = LoginReplyReader.FromString(lResponseString);
                    Utils.LogInfo("Response: " + lLoginReply.Code);
                }
                catch (Exception e)
                {
                    // Unlike login, every failure, an error status included, maps to the internal
                    // error code, so the code alone does not show whether the refresh token was
                    // rejected.
                    Utils.LogError("An error occured during refresh token (" + e.Message + ")");
                    lLoginReply = LoginReplyReader.FromErrorCode(Constants.C_LOGIN_INTERNAL_ERROR);
                }
                // Posted on both paths, like the login result.
                mMessages.Add(AsyncOperations.AO_REFRESH_TOKEN, lLoginReply);
            });
        }

        /// <summary>
        /// Begin to logout
        /// </summary>
        /// <param name="pServerAddress"></param>
        public void beginLogout(string pServerAddress, WebProxy pProxy)
        {
            // Without a login manager there is no id token to send, so nothing is queued and no
            // AO_LOGOUT message will follow.
            if (mLoginManager != null)
            {
                Utils.LogInfo("Logout [" + pServerAddress + "]");
                ThreadPool.QueueUserWorkItem((a) =>
                {
                    RequestReplyReader lRequestReply = null;
                    try
                    {
                        MbWebClient lWebClient = new MbWebClient();
                        // The id token is appended directly to the logout endpoint as the tail of
                        // a GET URL.
                        string lToken = mLoginManager.getIdToken();
                        lWebClient.Proxy = pProxy;
                        lWebClient.Timeout = Constants.C_USUAL_TIMEOUT_MS;
                        string lResponseString = lWebClient.DownloadString(
                        pServerAddress + Constants.C_LOGOUT_ENDPOINT + lToken);
                        // The reply body is parsed into the same reader type used by activation
                        // and the check calls.
                        lRequestReply = RequestReplyReader.FromString(lResponseString);
                    }
                    catch (Exception e)
                    {
                        Utils.LogError("An error occured during logout (" + e.Message + ")");
                        // Logout failures reuse the login internal error code.
                        lRequestReply = RequestReplyReader.FromErrorCode(Constants.C_LOGIN_INTERNAL_ERROR);
                    }
                    mMessages.Add(AsyncOperations.AO_LOGOUT, lRequestReply);
                });
            }
        }

        /// <summary>
        /// Check if email is confirmed
        /// </summary>
        /// <param name="pServerAddress"></param>
        public void beginCheckEmail(string pServerAddress, string pEmail, WebProxy pProxy)
        {
            Utils.LogInfo("Checking email [" + pServerAddress + "]" + ": " + pEmail);
            ThreadPool.QueueUserWorkItem((a) =>
            {
                RequestReplyReader lRequestReply = null;
                try
                {
                    MbWebClient lWebClient = new MbWebClient();
                    JavaScriptSerializer js = new JavaScriptSerializer();
                    lWebClient.Proxy = pProxy;
                    lWebClient.Timeout = Constants.C_USUAL_TIMEOUT_MS;
                    // The body is a one-field JSON object of the form {"email": ...}.
                    string lSerializeData = js.Serialize(new
                    {
                        email = pEmail
                    });
                    lWebClient.Headers.Add(HttpRequestHeader.ContentType, Constants.C_JSON_CONTENT_TYPE);
                    string lResponseString = lWebClient.UploadString(pServerAddress + Constants.C_EMAIL_CONFIRMED_ENDPOINT, lSerializeData);
                    // The body is not parsed: the response text only seeds a reply object whose
                    // Code is overwritten on the next line, so any success status counts as
                    // confirmed.
                    lRequestReply = RequestReplyReader.FromErrorCode(lResponseString);
                    lRequestReply.Code = Constants.C_EMAIL_CONFIRM_OK;
                    Utils.LogInfo("Response: " + lRequestReply.Code);
                }
                catch (WebException e)
                {
                    Utils.LogError("An error occured during email check (" + e.Message + ")");
                    // An HTTP error status is read as "not confirmed"; any other transport failure
                    // is reported as a check error.
                    switch (e.Status)
                    {
                        case WebExceptionStatus.ProtocolError:
                            lRequestReply = RequestReplyReader.FromErrorCode(Constants.C_EMAIL_NOT_CONFIRMED);
                            break;
                        default:
                            lRequestReply = RequestReplyReader.FromErrorCode(Constants.C_EMAIL_CONFIRM_ERROR);
                            break;
                    }
                }
                catch (Exception e)
                {
                    Utils.LogError("An error occured during email check (" + e.Message + ")");
                    lRequestReply = RequestReplyReader.FromErrorCode(Constants.C_EMAIL_CONFIRM_ERROR);
                }
                // Exactly one of the three email codes reaches the caller through this slot.
                mMessages.Add(AsyncOperations.AO_EMAIL_CONFIRMATION, lRequestReply);
            });
        }

        /// <summary>
        /// Fetch organizations list
        /// </summary>
        /// <param name="pServerAddress"></param>
        /// <param name="pProxy"></param>
        public void beginFetchOrganizationsList(string pServerAddress, WebProxy pProxy)
        {
            Utils.LogInfo("Fetch organizations list for current user [" + pServerAddress + "]");
            ThreadPool.QueueUserWorkItem((a) =>
            {
                ListReplyReader<Organization> lRequestReply = null;
                try
                {
                    MbWebClient lWebClient = new MbWebClient();
                    lWebClient.Proxy = pProxy;
                    lWebClient.Timeout = Constants.C_USUAL_TIMEOUT_MS;
                    // UTF-8 so that names with non-ASCII characters decode correctly.
                    lWebClient.Encoding = Encoding.UTF8;
                    // The bearer token is read from the login manager at request time.
                    lWebClient.Headers.Add("Authorization", "Bearer " + mLoginManager.getAccessToken());
                    string lResponseString = lWebClient.DownloadString(pServerAddress + Constants.C_USER_ORGA_LIST_ENDPOINT);
                    // The body is expected to be a bare JSON array; a JSON null gives a null
                    // reader, the Code assignment below then throws, and the catch substitutes the
                    // error reply.
                    lRequestReply = ListReplyReader<Organization>.FromString(lResponseString);
                    // Code is set here because FromString leaves it empty on success.
                    lRequestReply.Code = Constants.C_USER_ORGA_LIST_OK;
                    Utils.LogInfo("Response: " + lRequestReply.Code);
                }
                catch (Exception e)
                {
                    Utils.LogError("An error occured during organizations fetch (" + e.Message + ")");
                    lRequestReply = ListReplyReader<Organization>.FromErrorCode(Constants.C_USER_ORGA_LIST_ERROR);
                }
                mMessages.Add(AsyncOperations.AO_FETCH_ORGA_LIST, lRequestReply);
            });
        }

        /// <summary>
        /// Fetch available licenses list for organization found in Organization
        /// </summary>
        /// <param name="pServerAddress"></param>
        /// <param name="pProxy"></param>
        public void beginFetchLicensesList(string pServerAddress, string pProductName, WebProxy pProxy)
        {
            // Reads mCurrentOrganization on the calling thread, so setCurrentOrganization must
            // come first or this call throws before any work is queued.
            Utils.LogInfo("Fetch available licenses list for current organization [" + pServerAddress + "]: " + mCurrentOrganization.OrganizationId);
            ThreadPool.QueueUserWorkItem((a) =>
            {
                ListReplyReader<Vulcan.License> lRequestReply = null;
                try
                {
                    MbWebClient lWebClient = new MbWebClient();
                    lWebClient.Proxy = pProxy;
                    lWebClient.Timeout = Constants.C_USUAL_TIMEOUT_MS;
                    lWebClient.Encoding = Encoding.UTF8;
                    lWebClient.Headers.Add("Authorization", "Bearer " + mLoginManager.getAccessToken());
                    // The session header is JSON text of the form {"organisationId": ...}, built
                    // by getVulcanSession.
                    lWebClient.Headers.Add("Vulcan-Session", getVulcanSession());
                    // The product name takes the place of the C_SIMU_NAME placeholder in the
                    // endpoint template.
                    string lResponseString = lWebClient.DownloadString(pServerAddress + Constants.C_LICENSES_LIST_ENDPOINT.Replace(Constants.C_SIMU_NAME, pProductName));
                    // The reply is a JSON object; only its licenses member is kept, re-serialized
                    // and deserialized again as the license list.
                    lRequestReply = ListReplyReader<Vulcan.License>.FromStringPaginatedObject(lResponseString,"licenses");
                    lRequestReply.Code = Constants.C_LICENSES_LIST_OK;
                    // Reading List.Count requires a parsed list; when the licenses member is null
                    // the list is null, this line throws, and the failure is reported as the list
                    // error.
                    Utils.LogInfo(string.Format("Response: {0} ({1})", lRequestReply.Code, lRequestReply.List.Count));
                }
                catch (Exception e)
                {
                    Utils.LogError("An error occured during licenses fetch (" + e.Message + ")");
                    lRequestReply = ListReplyReader<Vulcan.License>.FromErrorCode(Constants.C_LICENSES_LIST_ERROR);
                }
                // Posts either the parsed list with the OK code or an empty reader carrying the
                // error code.
                mMessages.Add(AsyncOperations.AO_FETCH_LICENSES_LIST, lRequestReply);
            });
        }

        /// <summary>
        /// Fetch active products list for organization found in Organization
        /// </summary>
        /// <param name="pServerAddress"></param>
        /// <param name="pProxy"></param>
        public void beginFetchActiveProducts(string pServerAddress, WebProxy pProxy, OnProductsFetchSuccess pCallback)
        {
            // Has the same precondition as the license fetch: the current organization must
            // already be set.
            Utils.LogInfo("Fetch active products list for current organization [" + pServerAddress + "]: " + mCurrentOrganization.OrganizationId);
            ThreadPool.QueueUserWorkItem((a) =>
            {
                ListReplyReader<Product> lRequestReply = null;
                try
                {
                    MbWebClient lWebClient = new MbWebClient();
                    lWebClient.Proxy = pProxy;
                    lWebClient.Timeout = Constants.C_USUAL_TIMEOUT_MS;
                    lWebClient.Encoding = Encoding.UTF8;
                    lWebClient.Headers.Add("Authorization", "Bearer " + mLoginManager.getAccessToken());
                    lWebClient.Headers.Add("Vulcan-Session", getVulcanSession());
                    string lResponseString = lWebClient.DownloadString(pServerAddress + Constants.C_ACTIVE_PRODUCT_ENDPOINT);
                    // Only the products member of the paginated reply is turned into the list.
                    lRequestReply = ListReplyReader<Product>.FromStringPaginatedObject(lResponseString, "products");
                    lRequestReply.Code = Constants.C_ACTIVE_PRODUCTS_LIST_OK;
                    Utils.LogInfo(string.Format("Response: {0} ({1})", lRequestReply.Code, lRequestReply.List.Count));
                    // The callback runs on the worker and is the only way the list is delivered;
                    // if it throws, the exception is logged as a fetch error.
                    pCallback(lRequestReply.List);
                }
                catch (Exception e)
                {
                    Utils.LogError("An error occured during active products fetch (" + e.Message + ")");
                    lRequestReply = ListReplyReader<Product>.FromErrorCode(Constants.C_ACTIVE_PRODUCTS_LIST_ERROR);
                }
            });
        }

        /// <summary>
        /// Fetch image encoded in base 64
        /// </summary>
        /// <param name="pServerAddress"></param>
        /// <param name="pProxy"></param>
        /// <param name="pCallback"></param>
        public void BeginGetBase64Image(string pServerAddress, string pImageId, WebProxy pProxy, OnImageFetchSuccess pCallbackSuccess, OnImageFetchError pCallbackError = null)
        {
            Utils.LogInfo("Fetch base 64 image [" + pServerAddress + "]: " + pImageId);
            ThreadPool.QueueUserWorkItem((a) =>
            {
                try
                {
                    MbWebClient webclient = new MbWebClient();
                    webclient.Proxy = pProxy;
                    webclient.Timeout = Constants.C_USUAL_TIMEOUT_MS;
                    webclient.Encoding = Encoding.UTF8;
                    webclient.Headers.Add("Authorization", "Bearer " + mLoginManager.getAccessToken());
                    webclient.Headers.Add("Vulcan-Session", getVulcanSession());
                    // The image id takes the place of the C_IMAGE_ID placeholder in the endpoint
                    // template.
                    string response= webclient.DownloadString(pServerAddress + Constants.C_SHOW_IMAGE_ENDPOINT.Replace(Constants.C_IMAGE_ID, pImageId));
                    // The reply is read as a flat JSON object with string values.
                    var dictionaryResult = new JavaScriptSerializer().Deserialize<Dictionary<string, string>>(response);
                    Utils.LogInfo("Response: " + dictionaryResult["name"]);
                    // Only the url member reaches the success callback; a missing name or url key
                    // throws KeyNotFoundException and takes the error path instead.
                    pCallbackSuccess(dictionaryResult["url"]);
                }
                catch (Exception e)
                {
                    Utils.LogError("An error occured during image fetch (" + e.Message + ")");
                    // The error callback is optional; without one, a failure leaves only the log
                    // line.
                    pCallbackError?.Invoke();
                }
            });
        }

        /// <summary>
        /// Begin to activate
        /// </summary>
        /// <param name="pActivationKey"></param>
        /// <param name="pServerAddress"></param>
        /// <param name="pProxy"></param>
        public void beginActivate(string pActivationKey, string pHardwareKey, string pMachineName, string pServerAddress, WebProxy pProxy, ActivationManager.AKCallback pCallbackError = null, bool pIsHMacSupported = false)
        {
            Utils.LogInfo("Activate [" + pServerAddress + "]: " + pActivationKey + " " + pHardwareKey + " " + pMachineName);
            ThreadPool.QueueUserWorkItem((a) =>
            {
                RequestReplyReader lRequestReply = null;
                try
                {
                    MbWebClient lWebClient = new MbWebClient();
                    JavaScriptSerializer js = new JavaScriptSerializer();
                    lWebClient.Proxy = pProxy;
                    lWebClient.Timeout = Constants.C_USUAL_TIMEOUT_MS;                    
                    // The body carries licenseKey, hardwareId and name, the same shape the update
                    // check sends.
                    string lSerializeData = js.Serialize(new
                    {
                        licenseKey = pActivationKey,
                        hardwareId = pHardwareKey,
                        name = pMachineName
                    });
                    lWebClient.Headers.Add(HttpRequestHeader.ContentType, Constants.C_JSON_CONTENT_TYPE);
                    lWebClient.Headers.Add("Authorization", "Bearer " + mLoginManager.getAccessToken());
                    lWebClient.Headers.Add("Vulcan-Session", getVulcanSession());
                    // GetActivationUrl chooses the endpoint from pIsHMacSupported.
                    string lResponseString = lWebClient.UploadString(pServerAddress + Constants.GetActivationUrl(pIsHMacSupported), lSerializeData);
                    lRequestReply = RequestReplyReader.FromString(lResponseString);
                    Utils.LogInfo("Response: " + lRequestReply.Code);
                    // Whatever its name, the callback receives true when the reply code equals
                    // C_ACTIVATION_VALID and false for any other parsed code; it is not called
                    // when the request or the parsing throws.
                    if(pCallbackError!=null)
                    {
                        pCallbackError(lRequestReply.Code==Constants.C_ACTIVATION_VALID);
                    }
                }
                catch (Exception e)
                {
                    Utils.LogError("An error occured during activation (" + e.Message + ")");
                    lRequestReply = RequestReplyReader.FromErrorCode(Constants.C_ACTIVATION_INTERNAL_ERROR);
                }
                // AO_ACTIVATE is posted on both paths, so a caller using the callback still gets a
                // message in this slot.
                mMessages.Add(AsyncOperations.AO_ACTIVATE, lRequestReply);
            });
        }

        /// <summary>
        /// Begin to checkUpdate
        /// </summary>
        /// <param name="pActivationKey"></param>
        /// <param name="pHardwareKey"></param>
        /// <param name="pMachineName"></param>
        /// <param name="pServerAddress"></param>
        /// <param name="pProxy"></param>
        public void beginCheckUpdate(string pActivationKey, string pHardwareKey, string pMachineName, string pServerAddress, WebProxy pProxy, bool pIsHMacSupported = false)
        {
            Utils.LogInfo("Update [" + pServerAddress + "]: " + pActivationKey + " " + pHardwareKey + " " + pMachineName);
            ThreadPool.QueueUserWorkItem((a) =>
            {
                RequestReplyReader lRequestReply = null;
                try
                {
                    MbWebClient lWebClient = new MbWebClient();
                    JavaScriptSerializer js = new JavaScriptSerializer();
                    lWebClient.Proxy = pProxy;
                    lWebClient.Timeout = Constants.C_USUAL_TIMEOUT_MS;
                    // UTF-8 for both the request body and the decoded reply.
                    lWebClient.Encoding = Encoding.UTF8;                                     
                    string lSerializeData = js.Serialize(new
                    {
                        licenseKey = pActivationKey,
                        hardwareId = pHardwareKey,
                        name = pMachineName
                    });
                    // No Authorization or session header is sent: this check relies only on the
                    // license key, hardware id and machine name in the body.
                    lWebClient.Headers.Add(HttpRequestHeader.ContentType, Constants.C_JSON_CONTENT_TYPE);                    
                    // GetCheckUpdateUrl chooses the endpoint from pIsHMacSupported.
                    string lResponseString = lWebClient.UploadString(pServerAddress + Constants.GetCheckUpdateUrl(pIsHMacSupported), lSerializeData);
                    lRequestReply = RequestReplyReader.FromString(lResponseString);
                    Utils.LogInfo("Response: " + lRequestReply.Code);
                }
                catch (Exception e)
                {
                    Utils.LogError("An error occured during check update (" + e.Message + ")");
                    lRequestReply = RequestReplyReader.FromErrorCode(Constants.C_CHECK_UPDATE_INTERNAL_ERROR);
                }
                // Delays posting by C_PRE_DL_WAIT_TIME on success and failure alike, so the result
                // appears only after that pause.
                Thread.Sleep(Constants.C_PRE_DL_WAIT_TIME);
                // This reply carries the Version and File fields that beginDownloadUpdate reads.
                mMessages.Add(AsyncOperations.AO_CHECK_UPDATE, lRequestReply);
            });
        }


        /// <summary>
        /// Begin to download update
        /// </summary>
        /// <param name="pForm"></param>        
        /// <param name="pBaseDownloadPath"></param>
        /// <param name="pServerAddress"></param>
        /// <param name="pProxy"></param>
        /// <param name="pReply"></param>        
        public void beginDownloadUpdate(MainWindow pForm, string pBaseDownloadPath, string pServerAddress, WebProxy pProxy, RequestReplyReader pReply)
        {
            ThreadPool.QueueUserWorkItem((a) =>
            {
                // pBaseDownloadPath is joined without a separator, so it needs its own trailing
                // one: base D:/dl/ with version 2.1 gives folder D:/dl/2.1 and file
                // D:/dl/2.1/2.1.zip.
                string lFolderPath = pBaseDownloadPath + pReply.Version;
                string lDownloadFile = lFolderPath + "/" + pReply.Version + ".zip";
                // pReply.File is used as a full URL here, whereas the res-file download prefixes
                // the server address.
                string lUrl = pReply.File;
                Utils.LogInfo("Beginning file downloading " + lDownloadFile);
                try
                {
                    Utils.CreateFolder(lFolderPath);                    
                    // Plain WebClient with no timeout; completion is awaited through its event
                    // instead.
                    WebClient lWebClient = new WebClient();
                    // Shared by this thread and the completion handler to hand over the end of the
                    // transfer.
                    object lSyncObject = new object();
                    lWebClient.Proxy = pProxy;
                    // Runs on completion, error or cancellation. It pulses while holding the lock,
                    // and the waiting thread cannot take the lock back until this block exits, so
                    // the emptied path is visible once Wait returns.
                    lWebClient.DownloadFileCompleted += new AsyncCompletedEventHandler((pSender, pArgs) =>
                    {
                        lock(lSyncObject)
                        {
                            Monitor.Pulse(lSyncObject);
                            if (pArgs.Error != null)
                            {
                                lDownloadFile = string.Empty;
                                Utils.LogError(pArgs.Error.Message);
                            }
                        }
                        // Sends -1 to the form once the transfer ends, whatever the outcome.
                        pForm.SetProgressBarValue(-1);
                    });
                    // ProgressPercentage goes from 0 to 100 as bytes arrive.
                    lWebClient.DownloadProgressChanged += new System.Net.DownloadProgressChangedEventHandler((pSender, pArgs) =>
                    {
                        pForm.SetProgressBarValue(pArgs.ProgressPercentage);
                    });
                    // Starting the download while holding the lock means the handler cannot pulse
                    // before Wait is entered; Wait then releases the lock so the handler can take
                    // it. In the other order a fast failure could pulse first and leave this
                    // worker waiting forever.
                    lock (lSyncObject)
                    {
                        lWebClient.DownloadFileAsync(new Uri(lUrl), lDownloadFile);
                        Monitor.Wait(lSyncObject);
                    }
                    Utils.LogInfo("File downloading done");
                }
                catch (Exception e)
                {
                    Utils.LogError("An error occured during download update (" + e.Message + ")");
                    lDownloadFile = string.Empty;
                }
                // Posts the local zip path, or an empty string when folder creation, the request
                // or the transfer failed.
                mMessages.Add(AsyncOperations.AO_DOWNLOAD_UPDATE_FILE, lDownloadFile);
            });
        }

        /// <summary>
        /// Begin to unzip update
        /// </summary>
        /// <param name="pForm"></param>
        /// <param name="pUpdateFilePath"></param>
        /// <param name="pTargetPath"></param>
        public void beginUnzipUpdate(MainWindow pForm, string pUpdateFilePath, string pTargetPath)
        {
            // Captured by the worker and posted as the result; it stays empty unless extraction
            // succeeds.
            string lUnzipPath = string.Empty;
            ThreadPool.QueueUserWorkItem((a) =>
            {
                Utils.LogInfo("Extracting archive content");
                // ExtractZipFile reports percentages through the lambda and returns false on
                // failure.
                if (!Utils.ExtractZipFile(pUpdateFilePath, pTargetPath, (int pPercents) =>
                {
                    pForm.SetProgressBarValue(pPercents);
                }))
                {
                    // On this path the posted path stays the empty string.
                    Utils.LogError("Archive content extraction failed");
                    pTargetPath = string.Empty;
                }
                else
                {
                    Utils.LogInfo("Archive content extraction ended");
                    lUnzipPath = pTargetPath;
                    string[] subfolders = Directory.GetDirectories(lUnzipPath);
                    string[] files = Directory.GetFiles(lUnzipPath);
                    // An archive that unpacks to a single top-level folder and no loose files is
                    // unwrapped: a target T holding only T/App yields T/App/ as the path, so the
                    // result points at the actual content.
                    if (subfolders.Length == 1 && files.Length == 0)
                    {
                        lUnzipPath = subfolders[0] + "/";
                    }
                }
                // Sends -1 once extraction ends, whether it succeeded or not.
                pForm.SetProgressBarValue(-1);
                mMessages.Add(AsyncOperations.AO_UNZIP_UPDATE_FILE, lUnzipPath);
            });
        }

        /// <summary>
        /// Begin to archive
        /// </summary>
        /// <param name="pArchivePath"></param>
        /// <param name="pProductPath"></param>
        public void beginArchive(MainWindow pForm, string pArchivePath, string pProductPath)
        {
            ThreadPool.QueueUserWorkItem((a) =>
            {
                // An empty result means nothing was archived, either because there was no product
                // folder or because saving failed.
                string lArchiveFile = string.Empty;
                // No backup is made when the product path is empty or missing; the message is then
                // the empty string.
                if (pProductPath != string.Empty && Utils.ExistsFolder(pProductPath))
                {
                    try
                    {
                        // The name is the archive path followed by a
                        // month-day-year_hour-minute-second stamp and .zip, so pArchivePath must
                        // end with a separator or be meant as a file-name prefix.
                        lArchiveFile = pArchivePath + DateTime.Now.ToString("MMddyyyy_HHmmss") + ".zip";
                        using (ZipFile lZip = new ZipFile())
                        {
                            lZip.CompressionLevel = Ionic.Zlib.CompressionLevel.Default;
                            lZip.SaveProgress += (sender, e) =>
                            {
                                // -1 marks events that should not move the progress bar.
                                int lPercents = -1;
                                if (e.EventType == ZipProgressEventType.Saving_Started)
                                {
                                    Utils.LogInfo("Begin zip archive: " + e.ArchiveName);
                                    lPercents = 0;
                                }
                                else if (e.EventType == ZipProgressEventType.Saving_BeforeWriteEntry)
                                {
                                    Utils.LogInfo("Saving current zip entry: " + e.CurrentEntry.FileName);
                                    // Counts the entry about to be written: with 4 entries the
                                    // first gives (0+1)*100/4 = 25 and the last (3+1)*100/4 = 100.
                                    lPercents = (e.EntriesSaved + 1) * 100 / e.EntriesTotal;
                                }
                                else if (e.EventType == ZipProgressEventType.Saving_EntryBytesRead)
                                {
                                       //Nothing to do
                                }
                                else if (e.EventType == ZipProgressEventType.Saving_Completed)
                                {
                                    Utils.LogInfo("Ended zip archive: " + e.ArchiveName);
                                    lPercents = 100;
                                }
                                if(lPercents>=0)
                                { 
                                    pForm.SetProgressBarValue(lPercents);
                                }
                            };
                            // AddDirectory queues the whole tree; lock files are then taken out of
                            // the pending entries before saving.
                            lZip.AddDirectory(pProductPath);
                            string[] fileListToExclude = Directory.GetFiles(pProductPath, "*.lock", SearchOption.AllDirectories);
                            foreach (var file in fileListToExclude)
                            {
                                // The entry name is derived by cutting the product path prefix off
                                // the full file path, leaving a path relative to the product
                                // folder.
                                var dirtyFileName = file.Substring(pProductPath.Length);
                                Utils.LogInfo("Exclude file from archive: " + dirtyFileName + " " + pProductPath);
                                lZip.RemoveEntry(dirtyFileName);
                            }
                            // Save does the compression and raises the SaveProgress events above
                            // on this worker.
                            lZip.Save(lArchiveFile);
                        }
                    }
                    catch (Exception e)
                    {
                        // Logs the full exception text, stack included, unlike the other handlers,
                        // which log only the message.
                        Utils.LogError("Backupping current version failed (" + e.ToString() + ")");
                        lArchiveFile = string.Empty;
                    }
                }
                else
                {
                    Utils.LogInfo("Nothing to backup");
                }
                // Posts the archive path, or the empty string if nothing was backed up.
                mMessages.Add(AsyncOperations.AO_ARCHIVE, lArchiveFile);
            });
        }

        /// <summary>
        /// Begin to apply update
        /// </summary>
        /// <param name="pUpdatePath"></param>
        /// <param name="pProductPath"></param>
        public void beginApplyUpdate(string pUpdatePath, string pProductPath)
        {
            ThreadPool.QueueUserWorkItem((a) =>
            {
                Utils.LogInfo("Begin apply update");
                Utils.LogInfo("Running install");
                // Runs the install script from the update folder against the product folder,
                // bounded by C_MAX_SCRIPT_RUN_TIME_MS.
                Utils.RunInstallScript(pProductPath, pUpdatePath, Constants.C_INSTALL_SCRIPT, Constants.C_MAX_SCRIPT_RUN_TIME_MS);
                Utils.LogInfo("Ended apply update");
                // Posts the product path once the script call returns.
                mMessages.Add(AsyncOperations.AO_APPLY_UPDATE, pProductPath);
            });
        }

        /// <summary>
        /// Begin to check res file
        /// </summary>        
        /// <param name="pActivationKey"></param>
        /// <param name="pHardwareKey"></param>
        /// <param name="pVersion"></param>
        /// <param name="pServerAddress"></param>
        /// <param name="pProxy"></param>
        public void beginCheckResFile(MbResFile pResFile, string pActivationKey, string pHardwareKey, string pVersion, string pServerAddress, WebProxy pProxy)
        {
            Utils.LogInfo("ResFile[" + pServerAddress + "]: [" + pResFile.Key + "] " + pActivationKey + " " + pHardwareKey + " " + pVersion);
            ThreadPool.QueueUserWorkItem((a) =>
            {
                RequestReplyReader lRequestReply = null;
                try
                {
                    MbWebClient lWebClient = new MbWebClient();
                    JavaScriptSerializer js = new JavaScriptSerializer();
                    lWebClient.Proxy = pProxy;
                    lWebClient.Timeout = Constants.C_USUAL_TIMEOUT_MS;
                    // Only licenseKey and hardwareId are sent; the version appears only in the log
                    // line.
                    string lSerializeData = js.Serialize(new
                    {
                        licenseKey = pActivationKey,
                        hardwareId = pHardwareKey
                    });
                    lWebClient.Headers.Add(HttpRequestHeader.ContentType, Constants.C_JSON_CONTENT_TYPE);
                    // The endpoint is chosen per resource file through its Key.
                    string lResponseString = lWebClient.UploadString(pServerAddress + Constants.GetCheckResFileUrl(pResFile.Key), lSerializeData);
                    lRequestReply = RequestReplyReader.FromString(lResponseString);
                    Utils.LogInfo("Response: " + lRequestReply.Code);
                }
                catch (Exception e)
                {
                    Utils.LogError("An error occured during check res file (" + e.Message + ")");
                    lRequestReply = RequestReplyReader.FromErrorCode(Constants.C_CHECK_RES_FILE_INTERNAL_ERROR);
                }
                // Same pause before posting as the update check.
                Thread.Sleep(Constants.C_PRE_DL_WAIT_TIME);
                mMessages.Add(AsyncOperations.AO_CHECK_RES_FILE, lRequestReply);
            });
        }

        /// <summary>
        /// Begin to download res file
        /// </summary>
        /// <param name="pResFile"></param>
        /// <param name="pForm"></param>
        /// <param name="pBaseDownloadPath"></param>
        /// <param name="pServerAddress"></param>
        /// <param name="pProxy"></param>
        /// <param name="pReply"></param>
        public void beginDownloadResFile(MbResFile pResFile, MainWindow pForm, string pBaseDownloadPath, string pServerAddress, WebProxy pProxy, RequestReplyReader pReply)
        {
            ThreadPool.QueueUserWorkItem((a) =>
            {
                // Here the base path gets an explicit separator: base B, key K and file name N
                // give B/K/N.
                string lFolderPath = pBaseDownloadPath + "/" + pResFile.Key;
                string lDownloadFile = lFolderPath + "/" + pReply.ResFileName;
                // pReply.File is relative here and is appended to the server address.
                string lUrl = pServerAddress + pReply.File;
                Utils.LogInfo("Beginning res file downloading " + lDownloadFile);
                try
                {
                    Utils.CreateFolder(lFolderPath);                    
                    WebClient lWebClient = new WebClient();
                    object lSyncObject = new object();
                    lWebClient.Proxy = pProxy;
                    lWebClient.DownloadFileCompleted += new AsyncCompletedEventHandler((pSender, pArgs) =>
                    {
                        lock (lSyncObject)
                        {
                            Monitor.Pulse(lSyncObject);
                            if (pArgs.Error != null)
                            {
                                lDownloadFile = string.Empty;
                                Utils.LogError(pArgs.Error.Message);
                            }
                        }
                        pForm.SetProgressBarValue(-1);
                    });
                    lWebClient.DownloadProgressChanged += new System.Net.DownloadProgressChangedEventHandler((pSender, pArgs) =>
                    {
                        pForm.SetProgressBarValue(pArgs.ProgressPercentage);
                    });
                    // Same lock-then-wait handshake as the update download, for the same reason.
                    lock (lSyncObject)
                    {
                        lWebClient.DownloadFileAsync(new Uri(lUrl), lDownloadFile);
                        Monitor.Wait(lSyncObject);
                    }
                    Utils.LogInfo("Res File downloading done");
                }
                catch (Exception e)
                {
                    Utils.LogError("An error occured during download res file (" + e.Message + ")");
                    lDownloadFile = string.Empty;
                }
                // Posts the downloaded file path, or an empty string on any failure.
                mMessages.Add(AsyncOperations.AO_DOWNLOAD_RES_FILE, lDownloadFile);
            });
        }

        /// <summary>
        /// Begin to run product
        /// </summary>
        /// <param name="pProductRunScript"></param>
        /// <param name="pWaitMilliseconds"></param>
        public void beginRunProduct(string pProductRunScript, int pWaitMilliseconds)
        {
            ThreadPool.QueueUserWorkItem((a) =>
            {
                // Thread.Sleep receives the raw value, so -1 blocks this worker indefinitely and
                // other negative values throw.
                Thread.Sleep(pWaitMilliseconds);
                Utils.LogInfo("Begin run product");
                // The result is posted after RunProductScript returns, and its value is the script
                // path.
                Utils.RunProductScript(pProductRunScript);
                mMessages.Add(AsyncOperations.AO_RUN_PRODUCT, pProductRunScript);
            });
        }

        /// <summary>
        /// Has message
        /// </summary>
        /// <returns></returns>
        public bool hasMessages()
        {
            // True while any operation has a result that has not been popped.
            if (mMessages.Count > 0)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Has message with specific id
        /// </summary>
        /// <param name="pId"></param>
        /// <returns></returns>
        public bool hasMessage(AsyncOperations pId)
        {
            return mMessages.ContainsKey(pId);
        }

        /// <summary>
        /// Get message on given id
        /// </summary>
        /// <param name="pId"></param>
        /// <param name="pPop"></param>
        /// <returns></returns>
        protected object getMessage(AsyncOperations pId, bool pPop)
        {
            // A missing key returns null instead of throwing.
            if (hasMessage(pId))
            {
                if (pPop)
                {
                    // Read, then remove, which frees the slot for the next Add of the same
                    // operation.
                    object lMessage = mMessages[pId];
                    mMessages.Remove(pId);
                    return lMessage;
                }
                else
                {
                    // A read without popping leaves the result in place, so a later Add for the
                    // same operation would still collide.
                    return mMessages[pId];
                }
            }
            return null;
        }

        /// <summary>
        /// Pop message on given id
        /// </summary>
        /// <param name="pId"></param>
        /// <returns></returns>
        public T popMessage<T>(AsyncOperations pId)
        {            
            // T must match what the worker stored: LoginReplyReader for login and refresh;
            // RequestReplyReader for logout, email, activation, update and res-file checks;
            // ListReplyReader of Organization or License for the list fetches; string for
            // download, unzip, archive, apply and run; null for init. A missing key gives null,
            // which fails the cast when T is a value type.
            return (T)getMessage(pId, true);
        }

        public void setLoginManager(LoginManager pLoginManager)
        {
            // Must be called before any begin method that reads tokens; logout is skipped until
            // then.
            mLoginManager = pLoginManager;
        }

        public void setCurrentOrganization(Organization pCurrentOrganization)
        {
            // Must be called before the license, product, image and activation calls, which read
            // the organization id.
            mCurrentOrganization = pCurrentOrganization;
        }

        public Organization getCurrentOrganization()
        {
            return mCurrentOrganization;
        }

        public string getVulcanSession()
        {
            // Builds the session header text as a one-field JSON object holding the organization
            // id; throws when no organization has been set.
            JavaScriptSerializer js = new JavaScriptSerializer();
            string lSerializeData = js.Serialize(new
            {
                organisationId = mCurrentOrganization.OrganizationId
            });
            return lSerializeData;
        }
    }
}
