/*
 * Removes one share of a file or folder on the server. The constructor decodes the caller's id
 * string, an XML-serialized OcFileOrFolderId, into the server-side id and its resource type. Send
 * then posts an "unshare" form with those values plus the party's share type and name. It reads
 * the whole reply as text and checks it by substring matching, not JSON parsing. The URL builder
 * is virtual, so a subclass can change just the path.
 */
using System.IO;
using System.Net;
using AltaZa.Util.Web;

namespace AltaZa.DataStore.OwnCloud.AsOfVersion_4_5_7
{
   
   internal class OcDisableFileOrFolderSharingRequestv4_5_7
   {
      public OcDisableFileOrFolderSharingRequestv4_5_7(
         CookieContainer cookie, 
         string requestToken, 
         string baseUrl, 
         string fileOrFolderId,
         SharingPartyInfo unsharedWithPartyInfo)
      {
         Cookie = cookie;
         RequestToken = requestToken;
         BaseUrl = baseUrl;
         // Decoding happens here, so a malformed id string throws from the constructor before any
         // network call.
         OcFileOrFolderId ocFileOrFolderId = new OcFileOrFolderId(fileOrFolderId);
         FileOrFolderId = ocFileOrFolderId.Id;
         ResourceType = ocFileOrFolderId.Type;
         UnsharedWithPartyInfo = unsharedWithPartyInfo;
      }
      
      public virtual void Send()
      {
         HttpWebRequest request = (HttpWebRequest)WebRequest.Create(ConstructDisableSharingReqUrl());
         request.Method = "POST";
         request.CookieContainer = Cookie;
         request.ContentType = "application/x-www-form-urlencoded; charset=UTF-8";
         request.Headers["requesttoken"] = RequestToken;
         
         var exceptionConverter = new HttpExceptionConverter(request);
         // The body goes first and then the response; the writer's disposal closes the request
         // stream, which completes the body.
         WriteDisableSharingRequestBody(exceptionConverter.GetRequestStream());

         string textualResponseValue = RetrieveTextualResponseValueFromResponse(exceptionConverter.GetResponse());
         ValidateTextualResponseValueValid(textualResponseValue);
      }

      
      
      public CookieContainer Cookie { get; private set; }
      public string RequestToken { get; private set; }
      public string BaseUrl { get; private set; }
      public SharingPartyInfo UnsharedWithPartyInfo { get; private set; }

      private string FileOrFolderId { get; set; }
      private ResourceType ResourceType { get; set; }
      
      
      protected virtual string ConstructDisableSharingReqUrl()
      {
         return BaseUrl + "/core/ajax/share.php";
      }
      
      protected virtual void WriteDisableSharingRequestBody(Stream stream)
      {
         // Disposing the StreamWriter flushes the form text, UTF-8 by default, and closes the
         // request stream.
         using(var writer = new StreamWriter(stream))
         {
            var bodyBuilder = new UrlEncodedBodyBuilder();
            bodyBuilder.Params["action"] = "unshare";
            // Uses the enum member's name in lower case, taken from the type stored in the decoded
            // id.
            bodyBuilder.Params["itemType"] = ResourceType.ToString().ToLower();
            bodyBuilder.Params["itemSource"] = FileOrFolderId;
            // Sent as the numeric value of SharingType, not as its name.
            bodyBuilder.Params["shareType"] = ((int)UnsharedWithPartyInfo.SharingType).ToString();
            bodyBuilder.Params["shareWith"] = UnsharedWithPartyInfo.SharingPartyName;
         
            writer.Write(bodyBuilder.ToString());
         }
      }
      
      protected virtual string RetrieveTextualResponseValueFromResponse(WebResponse response)
      {
         using(var webResponse = response)
         using(var reader = new StreamReader(response.GetResponseStream()))
         {
            return reader.ReadToEnd();
         }
      }
      
      protected virtual void ValidateTextualResponseValueValid(string textualResponse)
      {
         // Lower-casing once lets both checks below match whatever casing the server uses.
         string textLowerCase = textualResponse.ToLower();

         // This is checked first, so an expired token is reported as an authorization failure even
         // when the body also reports an error.
         if(textLowerCase.Contains("token expired. please reload page"))
         {
            throw new DataStoreAuthorizationException("Unauthorized");
         }
         
         // Matches only the compact form with no spaces around the colon. Any reply without it,
         // including an empty one, passes as success.
         if(textLowerCase.Contains("\"status\":\"error\""))
         {
            throw new DataStoreException("Unknown response - " + textualResponse);
         }
      }

   }

}
