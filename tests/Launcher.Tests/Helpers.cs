using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Launcher.Configuration;
using Launcher.Network;
using Xunit;

namespace Launcher.Tests
{
    static class Helpers
    {
        public static string NewFolder()
        {
            string lPath = Path.Combine(Path.GetTempPath(), "launcher-tests", Guid.NewGuid().ToString("N")) + "/";
            Directory.CreateDirectory(lPath);
            return lPath;
        }

        // Scripts are run as the launcher runs them: here through their shebang line
        public static void MakeExecutable(string pFileName)
        {
            Process.Start("chmod", "+x \"" + pFileName + "\"").WaitForExit();
        }

        public static ConfigurationLoader Config(string pIni)
        {
            string lFileName = NewFolder() + "launcher.ini";
            File.WriteAllText(lFileName, pIni);
            return new ConfigurationLoader(lFileName);
        }

        // A launcher.ini for a product of its own (registry entries are per product name)
        public static ConfigurationLoader ProductConfig(string pProduct = "", string pGeneral = "")
        {
            return Config("[General]\nserverAddress=" + TestServer.Address + "\n" + pGeneral
                + "[Product]\nproductName=Test" + Guid.NewGuid().ToString("N") + "\n" + pProduct);
        }

        public static T Wait<T>(AsyncManager pManager, AsyncOperations pOperation)
        {
            Stopwatch lWatch = Stopwatch.StartNew();
            while (!pManager.hasMessage(pOperation))
            {
                Assert.True(lWatch.Elapsed < TimeSpan.FromSeconds(20), "No " + pOperation + " message");
                Thread.Sleep(20);
            }
            return pManager.popMessage<T>(pOperation);
        }

        // Signs in as the launcher's LoginWindow does and hands the login to the manager
        public static LoginManager SignIn(AsyncManager pManager)
        {
            pManager.beginLogin(TestServer.Address, "pilot@example.com", "pilot-password", null);
            LoginManager lLogin = new LoginManager();
            lLogin.storeInfos(Wait<LoginReplyReader>(pManager, AsyncOperations.AO_LOGIN));
            pManager.setLoginManager(lLogin);
            return lLogin;
        }
    }

    // The stand-in server, started once on a free loopback port with the data below
    static class TestServer
    {
        const string C_DATA = @"{
 'users': [ { 'email': 'pilot@example.com', 'password': 'pilot-password', 'confirmed': true },
            { 'email': 'new@example.com', 'password': 'new-password', 'confirmed': false } ],
 'organizations': [ { 'organizationId': 'org-1', 'organizationName': 'North', 'color': '#112233', 'logoId': 'logo-1', 'members': [ 'pilot@example.com' ] },
                    { 'organizationId': 'org-2', 'organizationName': 'South', 'color': '#445566', 'members': [ 'new@example.com' ] } ],
 'products': [ { 'tag': 'Sim', 'logoId': 'logo-1' }, { 'tag': 'Other' } ],
 'licenses': [ { 'organizationId': 'org-1', 'serialNumber': 'SN-1', 'status': 'AVAILABLE', 'activationKey': 'AAAA-1111-BBBB-2222', 'productName': 'Sim',
                 'modules': [ { 'tag': 'ifr', 'name': 'Instrument flight' } ] },
               { 'organizationId': 'org-1', 'serialNumber': 'SN-2', 'status': 'ACTIVATED', 'activationKey': 'CCCC-3333-DDDD-4444', 'productName': 'Other', 'modules': [] },
               { 'organizationId': 'org-2', 'serialNumber': 'SN-3', 'status': 'AVAILABLE', 'activationKey': 'EEEE-5555-FFFF-6666', 'productName': 'Sim', 'modules': [] } ],
 'images': [ { 'id': 'logo-1', 'name': 'North logo', 'url': 'data:image/png;base64,iVBORw0KGgo=' } ]
}";

        static readonly Lazy<string> _address = new Lazy<string>(() =>
        {
            TcpListener lProbe = new TcpListener(IPAddress.Loopback, 0);
            lProbe.Start();
            int lPort = ((IPEndPoint)lProbe.LocalEndpoint).Port;
            lProbe.Stop();

            string lDataFileName = Helpers.NewFolder() + "data.json";
            File.WriteAllText(lDataFileName, C_DATA.Replace('\'', '"'));
            string lAddress = "http://127.0.0.1:" + lPort;
            new VulcanServer.Server(lAddress + "/", lDataFileName).Start();
            return lAddress;
        });

        public static string Address
        {
            get { return _address.Value; }
        }
    }
}
