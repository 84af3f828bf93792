/*
 * Adapts the v4_5_7 lost-password request to a newer server version, with no base-URL check, a
 * different endpoint path and a different expected reply.
 */
using AltaZa.DataStore.OwnCloud.AsOfVersion_4_5_7;

namespace AltaZa.DataStore.OwnCloud.AsOfVersion_5_0_6
{
    internal class OcReadLinkForResettingPasswordRequestv5_0_6 : OcReadLinkForResettingPasswordRequestv4_5_7
    {
        public OcReadLinkForResettingPasswordRequestv5_0_6(string baseUrl, string loginName) : base(baseUrl, loginName)
        {
        }

        protected override void ValidateBaseUrl(string baseUrl)
        {
            // No validation.
        }

        protected override string ConstructReadLinkReqUrl()
        {
            // The path is appended directly, so a base URL that ends in a slash produces a double
            // slash.
            return BaseUrl + "/index.php/lostpassword/";
        }

        protected override void ValidateResponseBody(string textualResponse)
        {
            // Lowercasing makes the check case-insensitive, and any other body raises
            // DataStoreException quoting that body.
            if (!textualResponse.ToLower().Contains("reset email send"))
            {
                throw new DataStoreException("Unknown response - " + textualResponse);
            }
        }
    }
}
