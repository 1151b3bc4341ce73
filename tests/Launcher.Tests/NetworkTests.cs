/*
 * Drives AsyncManager the way the windows do. Each test calls a begin method, then either waits
 * for that operation's message through Helpers.Wait or polls callback results with SpinWait, and
 * then asserts on the reply code. Tests that fetch organizations, licences or products, or that
 * activate, sign in first with Helpers.SignIn. Most requests go to TestServer.Address. A loopback
 * address on port 1 is used where a test expects the internal-error codes. One test repeats three
 * simultaneous operations thousands of times to check that no message is lost.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Launcher.Configuration;
using Launcher.Network;
using Vulcan;
using Xunit;

namespace Launcher.Tests
{
    // The network operations, driven the way the windows drive AsyncManager, against the stand-in server
    public class NetworkTests
    {
        [Fact]
        public void SignInKeepsTokensAndRefreshesThem()
        {
            AsyncManager lManager = new AsyncManager();
            // Taking the time before sign-in and again after it brackets the expiry. If lBefore is
            // 1000 and sign-in ends at 1002, the expiration must fall within 1300..1302, which
            // allows for the clock ticking during the request.
            int lBefore = Utils.GetCurrentTimeStamp();
            LoginManager lLogin = Helpers.SignIn(lManager);

            Assert.True(lLogin.LoggedIn);
            Assert.NotEqual(string.Empty, lLogin.getAccessToken());
            Assert.InRange(lLogin.getAccessTokenExpirationDate(), lBefore + 300, Utils.GetCurrentTimeStamp() + 300);

            // The refresh goes through the same manager that signed in, and the new access token
            // must differ from the one sign-in stored.
            lManager.beginRefreshToken(TestServer.Address, null);
            LoginReplyReader lRefresh = Helpers.Wait<LoginReplyReader>(lManager, AsyncOperations.AO_REFRESH_TOKEN);
            Assert.Equal(Constants.C_LOGIN_OK, lRefresh.Code);
            Assert.NotEqual(lLogin.getAccessToken(), lRefresh.AccessToken);

            lLogin.storeInfos(lRefresh);
            lManager.beginLogout(TestServer.Address, null);
            // Only the presence of a logout reply is checked, not its code.
            Assert.NotNull(Helpers.Wait<RequestReplyReader>(lManager, AsyncOperations.AO_LOGOUT));
        }

        [Fact]
        public void MessagesOfOperationsEndingTogetherAreAllKept()
        {
            // The main window polls while the start wait, a token refresh and a fetch end on pool threads
            for (int lRun = 0; lRun < 3000; lRun++)
            {
                // A new manager on each run means a message left over from an earlier run can
                // never satisfy this run's wait.
                AsyncManager lManager = new AsyncManager();
                lManager.setLoginManager(new LoginManager());
                // The three operations are started back to back with empty addresses, and only the
                // arrival of a message of each kind is awaited, whatever its code.
                lManager.beginInit(0);
                lManager.beginRefreshToken(string.Empty, null);
                lManager.beginFetchOrganizationsList(string.Empty, null);
                // If any of the three messages were dropped when they end together, this wait
                // would time out after 20 seconds and fail the run.
                SpinWait(() => lManager.hasMessage(AsyncOperations.AO_WAIT_FOR_INIT) && lManager.hasMessage(AsyncOperations.AO_REFRESH_TOKEN)
                    && lManager.hasMessage(AsyncOperations.AO_FETCH_ORGA_LIST));
            }
        }

        [Fact]
        public void SignInRefusalsAndEmailConfirmation()
        {
            AsyncManager lManager = new AsyncManager();

            // A wrong password yields the unauthorized code.
            lManager.beginLogin(TestServer.Address, "pilot@example.com", "wrong", null);
            Assert.Equal(Constants.C_LOGIN_UNAUTHORIZED, Helpers.Wait<LoginReplyReader>(lManager, AsyncOperations.AO_LOGIN).Code);

            // With nothing answering on loopback port 1, the login reports the internal-error code
            // instead.
            lManager.beginLogin("http://127.0.0.1:1", "pilot@example.com", "pilot-password", null);
            Assert.Equal(Constants.C_LOGIN_INTERNAL_ERROR, Helpers.Wait<LoginReplyReader>(lManager, AsyncOperations.AO_LOGIN).Code);

            // The known address reads as confirmed, and the unknown one that follows reads as not
            // confirmed.
            lManager.beginCheckEmail(TestServer.Address, "pilot@example.com", null);
            Assert.Equal(Constants.C_EMAIL_CONFIRM_OK, Helpers.Wait<RequestReplyReader>(lManager, AsyncOperations.AO_EMAIL_CONFIRMATION).Code);

            lManager.beginCheckEmail(TestServer.Address, "new@example.com", null);
            Assert.Equal(Constants.C_EMAIL_NOT_CONFIRMED, Helpers.Wait<RequestReplyReader>(lManager, AsyncOperations.AO_EMAIL_CONFIRMATION).Code);
        }

        [Fact]
        public void OrganizationsLicensesProductsAndLogos()
        {
            AsyncManager lManager = new AsyncManager();
            Helpers.SignIn(lManager);

            lManager.beginFetchOrganizationsList(TestServer.Address, null);
            ListReplyReader<Organization> lOrganizations = Helpers.Wait<ListReplyReader<Organization>>(lManager, AsyncOperations.AO_FETCH_ORGA_LIST);
            Assert.Equal(Constants.C_USER_ORGA_LIST_OK, lOrganizations.Code);
            // Assert.Single fails unless the list holds exactly one organization, and returns that
            // one.
            Organization lNorth = Assert.Single(lOrganizations.List);
            Assert.Equal("North", lNorth.OrganizationName);
            Assert.Equal("logo-1", lNorth.LogoId);

            // Licence fetches use the current organization set on the manager, not an argument.
            lManager.setCurrentOrganization(lNorth);
            lManager.beginFetchLicensesList(TestServer.Address, "Sim", null);
            ListReplyReader<License> lLicenses = Helpers.Wait<ListReplyReader<License>>(lManager, AsyncOperations.AO_FETCH_LICENSES_LIST);
            Assert.Equal(Constants.C_LICENSES_LIST_OK, lLicenses.Code);
            License lLicense = Assert.Single(lLicenses.List);
            Assert.Equal("AAAA-1111-BBBB-2222", lLicense.ActivationKey);
            Assert.Equal(1, lLicense.ModulesCount);
            Assert.Equal("Instrument flight", lLicense.Modules[0].Name);

            // An organization with id org-2 gets the licences error code. North is restored
            // afterwards so that the product and logo requests below run under it.
            lManager.setCurrentOrganization(new Organization { OrganizationId = "org-2" });
            lManager.beginFetchLicensesList(TestServer.Address, "Sim", null);
            Assert.Equal(Constants.C_LICENSES_LIST_ERROR, Helpers.Wait<ListReplyReader<License>>(lManager, AsyncOperations.AO_FETCH_LICENSES_LIST).Code);
            lManager.setCurrentOrganization(lNorth);

            List<Product> lProducts = null;
            // Products and images report through callbacks rather than messages, so the test polls
            // the captured values instead of calling Helpers.Wait.
            lManager.beginFetchActiveProducts(TestServer.Address, null, (pProducts) => lProducts = pProducts);
            string lImage = null;
            lManager.BeginGetBase64Image(TestServer.Address, "logo-1", null, (pImage) => lImage = pImage);
            bool lImageError = false;
            // The second lambda is the error callback. An unknown logo id must reach it, which
            // sets lImageError.
            lManager.BeginGetBase64Image(TestServer.Address, "unknown", null, (pImage) => { }, () => lImageError = true);
            SpinWait(() => lProducts != null && lImage != null && lImageError);

            // The products must come back in this order: Sim, then Other.
            Assert.Equal(new[] { "Sim", "Other" }, lProducts.Select((pProduct) => pProduct.Tag));
            Assert.StartsWith("data:image/png;base64,", lImage);
        }

        [Fact]
        public void ActivationIsRefusedByTheLicenceServer()
        {
            // hmacSupport=1 is placed in the General section of the product config before the
            // managers are built.
            ConfigurationLoader lConfig = Helpers.ProductConfig(pGeneral: "hmacSupport=1\n");
            AsyncManager lManager = new AsyncManager();
            ActivationManager lActivation = new ActivationManager(lConfig, new ProductConfiguration(lConfig), lManager);
            Helpers.SignIn(lManager);
            lManager.setCurrentOrganization(new Organization { OrganizationId = "org-1" });

            // Of these three inputs, only the full four-group key is accepted.
            Assert.True(lActivation.OnManualActivationSubmit("AAAA-1111-BBBB-2222"));
            Assert.False(lActivation.OnManualActivationSubmit("AAAA-1111"));
            Assert.False(lActivation.OnManualActivationSubmit(string.Empty));

            bool? lActivated = null;
            // OnValidate reports through its callback and also posts an AO_ACTIVATE message. The
            // test waits on the message, then checks the callback got false.
            lActivation.OnValidate("AAAA-1111-BBBB-2222", (pActivated) => lActivated = pActivated);
            RequestReplyReader lReply = Helpers.Wait<RequestReplyReader>(lManager, AsyncOperations.AO_ACTIVATE);

            Assert.Equal(Constants.C_ACTIVATION_WRONG_H_KEY, lReply.Code);
            Assert.False(lActivated);
            // The submitted key is still held after the refusal.
            Assert.Equal("AAAA-1111-BBBB-2222", lActivation.GetActivationKey());
        }

        [Fact]
        public void UpdateAndResourceFileChecksAreRefused()
        {
            AsyncManager lManager = new AsyncManager();

            // An unknown key with a reachable server yields the unknown-key code.
            lManager.beginCheckUpdate("ZZZZ-0000-ZZZZ-0000", Utils.GetHardwareKey(false), "machine", TestServer.Address, null);
            Assert.Equal(Constants.C_CHECK_UPDATE_UNKNOWN_KEY, Helpers.Wait<RequestReplyReader>(lManager, AsyncOperations.AO_CHECK_UPDATE).Code);

            // An unreachable address yields the internal-error code.
            lManager.beginCheckUpdate("ZZZZ-0000-ZZZZ-0000", Utils.GetHardwareKey(true), "machine", "http://127.0.0.1:1", null, true);
            Assert.Equal(Constants.C_CHECK_UPDATE_INTERNAL_ERROR, Helpers.Wait<RequestReplyReader>(lManager, AsyncOperations.AO_CHECK_UPDATE).Code);

            ProductConfiguration lProduct = new ProductConfiguration(Helpers.Config("[Product]\nproductName=Test\n[ResourceFile_0]\nkey=maps\npathes=maps\n"));
            // beginResFile hands the first parsed resource file, maps, to the check.
            lManager.beginCheckResFile(lProduct.beginResFile(), "ZZZZ-0000-ZZZZ-0000", Utils.GetHardwareKey(false), "1.0", TestServer.Address, null);
            RequestReplyReader lReply = Helpers.Wait<RequestReplyReader>(lManager, AsyncOperations.AO_CHECK_RES_FILE);
            Assert.NotEqual(Constants.C_CHECK_RES_FILE_OK, lReply.Code);
            // A refused check leaves ResFileName empty.
            Assert.Equal(string.Empty, lReply.ResFileName);
        }

        [Fact]
        public void RunProductRunsTheScriptThenPosts()
        {
            string lFolder = Helpers.NewFolder();
            string lScript = lFolder + "run.bat";
            // The script has a .bat name but a sh shebang, and is made executable so it can be run
            // directly.
            File.WriteAllText(lScript, "#!/bin/sh\ntouch ran\n");
            Helpers.MakeExecutable(lScript);

            AsyncManager lManager = new AsyncManager();
            lManager.beginRunProduct(lScript, 0);

            // The AO_RUN_PRODUCT message carries the script path.
            Assert.Equal(lScript, Helpers.Wait<string>(lManager, AsyncOperations.AO_RUN_PRODUCT));
            // The marker file is awaited separately, so the test does not depend on the script
            // having finished when the message is posted. It must appear in the script's folder.
            SpinWait(() => File.Exists(lFolder + "ran"));
        }

        /// <summary>
        /// Polls the condition for up to 20000 ms and fails the test if it never becomes true.
        /// </summary>
        static void SpinWait(System.Func<bool> pCondition)
        {
            Assert.True(System.Threading.SpinWait.SpinUntil(pCondition, 20000));
        }
    }
}
