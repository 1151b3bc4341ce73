// Stand-in for the Vulcan server, which cannot be had here. It is not the real server: a small
// HttpListener program over a JSON data file (users, organisations, products, licences, images)
// that answers the routes the launcher calls. As a stand-in for a licence server it ALWAYS refuses
// activations, update checks and resource-file checks, and never hands out a file.
//   mono VulcanServer.exe --url http://127.0.0.1:8080/ --data sample-data.json
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web;
using System.Web.Script.Serialization;

namespace VulcanServer
{
    public class User
    {
        public string Email { get; set; }
        public string Password { get; set; }
        public bool Confirmed { get; set; }
    }

    public class Organization
    {
        public string OrganizationId { get; set; }
        public string OrganizationName { get; set; }
        public string Color { get; set; }
        public string LogoId { get; set; }
        public List<string> Members { get; set; }
    }

    public class Module
    {
        public string Tag { get; set; }
        public string Name { get; set; }
    }

    public class License
    {
        public string OrganizationId { get; set; }
        public string SerialNumber { get; set; }
        public string Status { get; set; }
        public string ActivationKey { get; set; }
        public string ProductName { get; set; }
        public List<Module> Modules { get; set; }
        public int ModulesCount { get { return Modules == null ? 0 : Modules.Count; } }
    }

    public class Product
    {
        public string Tag { get; set; }
        public string LogoId { get; set; }
    }

    public class Image
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string Url { get; set; }
    }

    public class ServerData
    {
        public List<User> Users { get; set; }
        public List<Organization> Organizations { get; set; }
        public List<Product> Products { get; set; }
        public List<License> Licenses { get; set; }
        public List<Image> Images { get; set; }
    }

    public class Server
    {
        public const int C_ACCESS_TOKEN_SECONDS = 300;
        public const int C_REFRESH_TOKEN_SECONDS = 1800;

        private class Session
        {
            public User User;
            public string AccessToken;
            public string RefreshToken;
            public string IdToken;
            public DateTime Expiry;
        }

        private class HttpError : Exception
        {
            public readonly int Status;

            public HttpError(int pStatus, string pMessage) : base(pMessage)
            {
                Status = pStatus;
            }
        }

        private readonly HttpListener mListener = new HttpListener();
        private readonly JavaScriptSerializer mSerializer = new JavaScriptSerializer();
        private readonly ServerData mData;
        private readonly List<Session> mSessions = new List<Session>();

        public Server(string pUrl, string pDataFileName)
        {
            mData = mSerializer.Deserialize<ServerData>(File.ReadAllText(pDataFileName));
            mListener.Prefixes.Add(pUrl.EndsWith("/") ? pUrl : pUrl + "/");
        }

        public static int Main(string[] pArgs)
        {
            string lUrl = "http://127.0.0.1:8080/";
            string lDataFileName = "sample-data.json";
            for (int i = 0; i + 1 < pArgs.Length; i++)
            {
                if (pArgs[i] == "--url")
                    lUrl = pArgs[++i];
                else if (pArgs[i] == "--data")
                    lDataFileName = pArgs[++i];
            }

            new Server(lUrl, lDataFileName).Start();
            Console.WriteLine("Vulcan server stand-in listening on " + lUrl);
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }

        public void Start()
        {
            mListener.Start();
            new Thread(() =>
            {
                while (mListener.IsListening)
                {
                    try
                    {
                        HttpListenerContext lContext = mListener.GetContext();
                        ThreadPool.QueueUserWorkItem((a) => Handle(lContext));
                    }
                    catch (Exception)
                    {
                        // Listener stopped
                    }
                }
            }) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            mListener.Close();
        }

        private void Handle(HttpListenerContext pContext)
        {
            HttpListenerRequest lRequest = pContext.Request;
            string lPath = lRequest.Url.AbsolutePath;
            string lBody = new StreamReader(lRequest.InputStream, Encoding.UTF8).ReadToEnd();
            bool lPost = lRequest.HttpMethod == "POST";
            int lStatus = 200;
            object lReply;
            Match lMatch;

            try
            {
                if (lPost && lPath == "/auth/token")
                    lReply = Token(HttpUtility.ParseQueryString(lBody));
                else if (!lPost && lPath == "/auth/logout")
                    lReply = Logout(lRequest.QueryString["id_token_hint"]);
                else if (lPost && lPath == "/api/users/email-confirmed")
                    lReply = EmailConfirmed(lBody);
                else if (!lPost && lPath == "/api/users/me/organisations")
                    lReply = UserOrganizations(lRequest);
                else if (!lPost && lPath == "/api/products/active")
                    lReply = new { products = ActiveProducts(lRequest) };
                else if (!lPost && (lMatch = Regex.Match(lPath, "^/api/products/([^/]+)/licenses$")).Success)
                    lReply = new { licenses = OrganizationLicenses(lRequest).Where(l => l.ProductName == Uri.UnescapeDataString(lMatch.Groups[1].Value)) };
                else if (!lPost && (lMatch = Regex.Match(lPath, "^/api/images/([^/]+)$")).Success)
                    lReply = GetImage(lRequest, Uri.UnescapeDataString(lMatch.Groups[1].Value));
                else if (lPost && (lPath == "/api/licenses/activate" || lPath == "/api/licenses/activate/hmac"))
                {
                    GetSession(lRequest);
                    lReply = RefuseLicenseCheck(lBody);
                }
                else if (lPost && (lPath == "/api/updates/check" || lPath == "/api/updates/check/hmac"
                    || Regex.IsMatch(lPath, "^/api/resource-files/[^/]+/check$")))
                    lReply = RefuseLicenseCheck(lBody);
                else
                    throw new HttpError(404, "No route " + lRequest.HttpMethod + " " + lPath);
            }
            catch (HttpError e)
            {
                lStatus = e.Status;
                lReply = new { error = e.Message };
            }

            Console.WriteLine(lRequest.HttpMethod + " " + lPath + " -> " + lStatus);
            byte[] lBytes = Encoding.UTF8.GetBytes(mSerializer.Serialize(lReply));
            pContext.Response.StatusCode = lStatus;
            pContext.Response.ContentType = "application/json; charset=utf-8";
            pContext.Response.OutputStream.Write(lBytes, 0, lBytes.Length);
            pContext.Response.Close();
        }

        // Password and refresh_token grants
        private object Token(NameValueCollection pForm)
        {
            User lUser;
            if (pForm["grant_type"] == "password")
            {
                lUser = mData.Users.FirstOrDefault(u => u.Email == pForm["username"] && u.Password == pForm["password"]);
            }
            else if (pForm["grant_type"] == "refresh_token")
            {
                Session lOld = FindSession(s => s.RefreshToken == pForm["refresh_token"]);
                lUser = lOld == null ? null : lOld.User;
                EndSession(lOld);
            }
            else
            {
                throw new HttpError(400, "Unsupported grant type");
            }

            if (lUser == null)
                throw new HttpError(401, "Invalid credentials");

            Session lSession = new Session
            {
                User = lUser,
                AccessToken = Guid.NewGuid().ToString("N"),
                RefreshToken = Guid.NewGuid().ToString("N"),
                IdToken = Guid.NewGuid().ToString("N"),
                Expiry = DateTime.UtcNow.AddSeconds(C_ACCESS_TOKEN_SECONDS)
            };
            lock (mSessions)
            {
                mSessions.Add(lSession);
            }

            return new Dictionary<string, object>
            {
                { "access_token", lSession.AccessToken },
                { "expires_in", C_ACCESS_TOKEN_SECONDS },
                { "id_token", lSession.IdToken },
                { "refresh_token", lSession.RefreshToken },
                { "refresh_expires_in", C_REFRESH_TOKEN_SECONDS },
                { "token_type", "Bearer" }
            };
        }

        private object Logout(string pIdToken)
        {
            Session lSession = FindSession(s => s.IdToken == pIdToken);
            if (lSession == null)
                throw new HttpError(400, "Unknown session");

            EndSession(lSession);
            return new { c = "LOGGED_OUT" };
        }

        private object EmailConfirmed(string pBody)
        {
            string lEmail = ReadJson(pBody, "email");
            User lUser = mData.Users.FirstOrDefault(u => u.Email == lEmail);
            if (lUser == null)
                throw new HttpError(404, "Unknown e-mail");
            if (!lUser.Confirmed)
                throw new HttpError(403, "E-mail not confirmed");

            return new { email = lEmail };
        }

        private IEnumerable<Organization> UserOrganizations(HttpListenerRequest pRequest)
        {
            User lUser = GetSession(pRequest).User;
            return mData.Organizations.Where(o => o.Members.Contains(lUser.Email));
        }

        // Organisation named in the Vulcan-Session header, if the user belongs to it
        private Organization CurrentOrganization(HttpListenerRequest pRequest)
        {
            string lOrganizationId = ReadJson(pRequest.Headers["Vulcan-Session"], "organisationId");
            Organization lOrganization = UserOrganizations(pRequest).FirstOrDefault(o => o.OrganizationId == lOrganizationId);
            if (lOrganization == null)
                throw new HttpError(403, "Not a member of organisation '" + lOrganizationId + "'");
            return lOrganization;
        }

        private IEnumerable<License> OrganizationLicenses(HttpListenerRequest pRequest)
        {
            Organization lOrganization = CurrentOrganization(pRequest);
            return mData.Licenses.Where(l => l.OrganizationId == lOrganization.OrganizationId);
        }

        // Products the organisation holds a licence of
        private IEnumerable<Product> ActiveProducts(HttpListenerRequest pRequest)
        {
            List<string> lProductNames = OrganizationLicenses(pRequest).Select(l => l.ProductName).ToList();
            return mData.Products.Where(p => lProductNames.Contains(p.Tag));
        }

        private object GetImage(HttpListenerRequest pRequest, string pId)
        {
            GetSession(pRequest);
            Image lImage = mData.Images.FirstOrDefault(i => i.Id == pId);
            if (lImage == null)
                throw new HttpError(404, "Unknown image " + pId);

            return new { name = lImage.Name, url = lImage.Url };
        }

        // Licence checks: this stand-in never validates a key
        private object RefuseLicenseCheck(string pBody)
        {
            string lKey = ReadJson(pBody, "licenseKey");
            if (lKey == string.Empty || ReadJson(pBody, "hardwareId") == string.Empty)
                return new { c = "WRONG_CALL" };

            // A listed key cannot be bound to this machine here; any other key is unknown
            return new { c = mData.Licenses.Any(l => l.ActivationKey == lKey) ? "WRONG_HARDWARE_KEY" : "UNKNOWN_KEY" };
        }

        private Session GetSession(HttpListenerRequest pRequest)
        {
            string lAuthorization = pRequest.Headers["Authorization"] ?? string.Empty;
            string lToken = lAuthorization.StartsWith("Bearer ") ? lAuthorization.Substring(7) : null;
            Session lSession = FindSession(s => s.AccessToken == lToken && s.Expiry > DateTime.UtcNow);
            if (lSession == null)
                throw new HttpError(401, "Missing or expired token");
            return lSession;
        }

        private Session FindSession(Func<Session, bool> pPredicate)
        {
            lock (mSessions)
            {
                return mSessions.FirstOrDefault(pPredicate);
            }
        }

        private void EndSession(Session pSession)
        {
            lock (mSessions)
            {
                mSessions.Remove(pSession);
            }
        }

        // String member of a JSON object text; empty when missing or not JSON
        private string ReadJson(string pJson, string pName)
        {
            try
            {
                Dictionary<string, object> lObject = mSerializer.Deserialize<Dictionary<string, object>>(pJson ?? string.Empty);
                object lValue;
                return lObject != null && lObject.TryGetValue(pName, out lValue) && lValue != null ? lValue.ToString() : string.Empty;
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }
    }
}
