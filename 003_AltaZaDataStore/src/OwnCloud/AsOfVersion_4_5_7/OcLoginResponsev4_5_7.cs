/*
 * Carries the session cookie container and the request token produced by a login request.
 */
using System.Net;

namespace AltaZa.DataStore.OwnCloud.AsOfVersion_4_5_7 {
    class OcLoginResponsev4_5_7 : IOcResponse {
        public OcLoginResponsev4_5_7() {
        }

        public CookieContainer Cookie { get; set; }

        public string RequestToken { get; set; }
    }
}
