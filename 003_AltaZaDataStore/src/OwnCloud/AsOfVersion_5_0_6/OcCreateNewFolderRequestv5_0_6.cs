/*
 * Creates folders like its base class but uses the index.php apps path. It reads the id by parsing
 * the reply as JSON and taking data.id, instead of matching it with a regex.
 */
using Newtonsoft.Json.Linq;
using AltaZa.DataStore.OwnCloud.AsOfVersion_4_5_7;
using System.Net;

namespace AltaZa.DataStore.OwnCloud.AsOfVersion_5_0_6
{
    class OcCreateNewFolderRequestv5_0_6 : OcCreateNewFolderRequestv4_5_7
    {
        public OcCreateNewFolderRequestv5_0_6(CookieContainer cookie, string requestToken, string baseUrl, string path)
            : base(cookie, requestToken, baseUrl, path)
        {
        }

        protected override string ConstructCreateNewFolderReqUrl()
        {
            return this.BaseUrl + "/index.php/apps/files/ajax/newfolder.php";
        }

        protected override string ExtractId(string textualResponse)
        {
            var jsonResponseObject = JObject.Parse(textualResponse);
            // A reply without a data object or id makes this indexing throw.
            return jsonResponseObject["data"]["id"].ToString();
        }
    }
}
