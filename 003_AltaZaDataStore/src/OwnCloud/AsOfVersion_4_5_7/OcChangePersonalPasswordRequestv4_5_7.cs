/*
 * Changes the signed-in user's password on the server. It posts the old password and the new one
 * (twice) as a form, then reads the JSON reply. The constructor rejects an empty new password
 * before storing anything, so every instance carries a non-empty value. Send builds the POST with
 * the caller's cookie container and request token, writes and closes the body, reads the whole
 * response and checks its status. The URL, body writer and response check are virtual, so a
 * subclass can replace only the part that differs.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using Newtonsoft.Json.Linq;
using AltaZa.Util.Web;

namespace AltaZa.DataStore.OwnCloud.AsOfVersion_4_5_7
{
   
   internal class OcChangePersonalPasswordRequestv4_5_7
   {
      public OcChangePersonalPasswordRequestv4_5_7(
         CookieContainer cookie, 
         string requestToken, 
         string baseUrl, 
         string oldPassword, 
         string newPassword)
      {
         // Runs before any property is set, so a null or empty password throws ArgumentException
         // and no instance is created.
         ValidateNewPassword(newPassword);
         
         Cookie = cookie;
         RequestToken = requestToken;
         BaseUrl = baseUrl;
         OldPassword = oldPassword;
         NewPassword = newPassword;
      }
      
      protected void ValidateNewPassword(string newPassword)
      {
         if(newPassword == null || newPassword.Length == 0)
         {
            throw new ArgumentException("New password must be at least 1 character in length");
         }
      }
      
      public virtual void Send()
      {
         HttpWebRequest request = (HttpWebRequest)WebRequest.Create(ChangePasswordReqUrl());         
         request.Method = "POST";
         request.CookieContainer = Cookie;         
         request.ContentType = "application/x-www-form-urlencoded; charset=UTF-8";         
         request.Headers["requesttoken"] = RequestToken;
            
         var exceptionConverter = new HttpExceptionConverter(request);         
         // The body must be written and its stream closed before GetResponse is called. Both calls
         // go through the converter, so an HTTP failure on either becomes a data store exception.
         WriteChangePasswordBodyTo(exceptionConverter.GetRequestStream());
                           
         string responseHtml = RetrieveHtmlFromResponse(exceptionConverter.GetResponse());
         ValidateResponseBody(responseHtml);
      }
            
      public CookieContainer Cookie { get; private set; }
      public string RequestToken { get; private set; }
      public string BaseUrl { get; private set; }
      public string OldPassword { get; private set; }
      public string NewPassword { get; private set; }
      
      protected virtual string ChangePasswordReqUrl() 
      { 
         return BaseUrl + "/settings/ajax/changepassword.php"; 
      }
      
      protected virtual void WriteChangePasswordBodyTo(Stream stream)
      {
         // Disposing the request stream here completes the body, which Send relies on before it
         // asks for the response.
         using(stream)
         {
            var bodyBuilder = new UrlEncodedBodyBuilder();
            bodyBuilder.Params["oldpassword"] = OldPassword;
            bodyBuilder.Params["password"] = NewPassword;
            // The same new password fills both fields, so the confirmation value always matches.
            bodyBuilder.Params["password-clone"] = NewPassword;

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
         // JObject.Parse throws on a body that is not JSON, so a non-JSON reply surfaces as a
         // parse exception rather than a data store one.
         var jsonResponse = JObject.Parse(textualResponse);
            
         // The compare ignores case, so "Success" or "SUCCESS" pass; any other status, such as
         // "error", is reported as an authorization failure.
         if(((string)jsonResponse["status"]).ToLower() != "success")
         {
            throw new DataStoreAuthorizationException("Change password unsuccessful");
         }
      }
      
   }

}
