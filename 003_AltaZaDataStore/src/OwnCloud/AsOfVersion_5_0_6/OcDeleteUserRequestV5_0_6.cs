/*
 * Removes a user account on the server by posting its login name as a form with the caller's
 * cookies and request token, then checking the text reply. Send writes and closes the body, reads
 * the full response and validates it by substring. An expired token becomes an authorization
 * error, and any reply without a success status becomes a DataStoreException. URL building, body
 * writing and validation are virtual.
 */
using System.IO;
using System.Net;
using AltaZa.Util.Web;

namespace AltaZa.DataStore.OwnCloud.AsOfVersion_5_0_6
{
   
   internal class OcDeleteUserRequestv5_0_6
   {
      public OcDeleteUserRequestv5_0_6(
         CookieContainer cookie, 
         string requestToken,
         string baseUrl, 
         string loginName)
      {
         Cookie = cookie;
         RequestToken = requestToken;
         BaseUrl = baseUrl;
         LoginName = loginName;
      }
      
      public virtual void Send()
      {
         HttpWebRequest request = (HttpWebRequest)WebRequest.Create(ConstructDeleteUserReqUrl());
         request.Method = "POST";
         request.CookieContainer = Cookie;
         request.ContentType = "application/x-www-form-urlencoded; charset=UTF-8";
         // HTTP header names are case-insensitive, so this sets the same header the other requests
         // send as "requesttoken".
         request.Headers["requestToken"] = RequestToken;
            
         // The request stream is opened on the request directly, so a WebException here reaches
         // the caller unconverted; only GetResponse goes through the converter.
         WriteDeleteUserRequestBody(request.GetRequestStream());

         string textualResponseValue = RetrieveTextualResponseValueFromResponse(
            new HttpExceptionConverter(request).GetResponse());
            
         ValidateTextualResponseValueValid(textualResponseValue);
      }

      public CookieContainer Cookie { get; private set; }
      public string RequestToken { get; private set; }
      public string BaseUrl { get; private set; }
      public string LoginName { get; private set; }
      
      protected virtual string ConstructDeleteUserReqUrl()
      {
         return BaseUrl + "/index.php/settings/ajax/removeuser.php";
      }
      
      protected virtual void WriteDeleteUserRequestBody(Stream stream)
      {
         // Disposing the stream completes the body before the response is requested.
         using(stream)
         {
            var bodyBuilder = new UrlEncodedBodyBuilder();
            bodyBuilder.Params["username"] = LoginName;
            
            var bodyBytes = System.Text.Encoding.UTF8.GetBytes(bodyBuilder.ToString());
            stream.Write(bodyBytes, 0, bodyBytes.Length);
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
         string textLowerCase = textualResponse.ToLower();

         // This is checked first, so an expired-token page is reported as unauthorized rather than
         // as a failed delete.
         if(textLowerCase.Contains("token expired. please reload page"))
         {
            throw new DataStoreAuthorizationException("Unauthorized");
         }
         
         // Success needs the exact compact text "status":"success" after lower-casing. A form with
         // spaces around the colon, or an empty reply, fails.
         if(!textLowerCase.Contains("\"status\":\"success\""))
         {
            throw new DataStoreException("Delete user operation failed - " + textualResponse);
         }
      }
   }

}
