/*
 * Sets the signed-in user's email address by posting a one-field form to the server's
 * lost-password settings path and checking the JSON reply. Send follows a fixed order: it builds
 * the POST with cookies and the request token, writes and closes the body, reads the full
 * response, then validates it. A non-success status becomes a DataStoreException carrying the
 * server's own message text.
 */
using System.IO;
using System.Net;
using System.Text;
using Newtonsoft.Json.Linq;
using AltaZa.Util.Web;

namespace AltaZa.DataStore.OwnCloud.AsOfVersion_4_5_7
{
   
   internal class OcSetPersonalEmailAddressRequestv4_5_7
   {
      public OcSetPersonalEmailAddressRequestv4_5_7(
         CookieContainer cookie, 
         string requestToken, 
         string baseUrl, 
         string emailAddress)
      {
         Cookie = cookie;
         RequestToken = requestToken;
         BaseUrl = baseUrl;
         EmailAddress = emailAddress;
      }
      
      public virtual void Send()
      {
         HttpWebRequest request = (HttpWebRequest)WebRequest.Create(SetPersonalEmailAddressReqUrl());         
         request.Method = "POST";
         request.CookieContainer = Cookie;         
         request.ContentType = "application/x-www-form-urlencoded; charset=UTF-8";         
         request.Headers["requesttoken"] = RequestToken;
         
         var exceptionConverter = new HttpExceptionConverter(request);         
         // Writing the body closes the request stream, which has to happen before GetResponse.
         WriteSetEmailAddressBodyTo(exceptionConverter.GetRequestStream());
                           
         string responseHtml = RetrieveHtmlFromResponse(exceptionConverter.GetResponse());
         ValidateResponseBody(responseHtml);
      }
            
      public CookieContainer Cookie { get; private set; }
      public string RequestToken { get; private set; }
      public string BaseUrl { get; private set; }
      public string EmailAddress { get; private set; }

      protected virtual string SetPersonalEmailAddressReqUrl() 
      { 
         // The email field is posted to this path; the v5_0_6 subclass moves it under /index.php.
         return BaseUrl + "/settings/ajax/lostpassword.php"; 
      }
      
      protected virtual void WriteSetEmailAddressBodyTo(Stream stream)
      {
         using(stream)
         {
            var bodyBuilder = new UrlEncodedBodyBuilder();
            bodyBuilder.Params["email"] = EmailAddress;

            // UTF-8 bytes are written directly, matching the charset declared in the content type.
            byte[] bodyBytes = Encoding.UTF8.GetBytes(bodyBuilder.ToString());
            stream.Write(bodyBytes, 0, bodyBytes.Length);
         }
      }
      
      private string RetrieveHtmlFromResponse(WebResponse response)
      {
         using(var webResponse = response)
         using(var reader = new StreamReader(response.GetResponseStream()))
         {
            return reader.ReadToEnd();
         }            
      }
      
      protected virtual void ValidateResponseBody(string textualResponse)
      {
         var jsonResponse = JObject.Parse(textualResponse);
            
         // The status is compared ignoring case, and any value other than success fails.
         if(((string)jsonResponse["status"]).ToLower() != "success")
         {
            // The exception message is read from data.message in the same reply, so callers see
            // the server's wording.
            throw new DataStoreException((string)jsonResponse["data"]["message"]);
         }
      }
      
   }

}
