/*
 * WebClient whose requests take their timeout from Timeout, in milliseconds as WebRequest.Timeout
 * expects.
 */
using System.Net;

namespace Launcher.Network {
    public class MbWebClient : WebClient {
        public int Timeout { get; set; }

        protected override WebRequest GetWebRequest(System.Uri pAddress) {

            ServicePointManager.Expect100Continue = true;
            // ServicePointManager settings are static, so they apply to every later request in the
            // process.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls12;

            WebRequest vRequest = base.GetWebRequest(pAddress);
            vRequest.Timeout = Timeout;
            return vRequest;
        }
    }
}
