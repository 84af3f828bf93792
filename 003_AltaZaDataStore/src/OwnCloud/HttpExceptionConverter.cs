/*
 * Wraps one HttpWebRequest so that a WebException from opening its request stream or getting its
 * response is turned into a data store exception chosen by HTTP status code. Request classes route
 * these calls through a converter built around the request they are about to send.
 */
using System.IO;
using System.Net;
using AltaZa.Util;

namespace AltaZa.DataStore.OwnCloud
{
   internal class HttpExceptionConverter
   {
      public HttpExceptionConverter(HttpWebRequest innerWebRequest)
      {
         this.InnerWebRequest = innerWebRequest;
      }

      public Stream GetRequestStream()
      {
         try
         {
            return InnerWebRequest.GetRequestStream();
         }
         catch(WebException e)
         {
            ConvertAndThrowException(e);
            // Reached only when the status is 200 or 302; the original WebException is then
            // rethrown with its stack trace intact.
            throw;
         }
      }
      
      public WebResponse GetResponse()
      {
         try
         {
            return InnerWebRequest.GetResponse();
         }
         catch(WebException e)
         {
            ConvertAndThrowException(e);
            throw;
         }
      }

      public HttpWebRequest InnerWebRequest { get; private set; }

      private void ConvertAndThrowException(WebException e)
      {
         const int OK_STATUS_CODE = 200;
         const int FILE_TEMPORARILY_UNAVAILABLE_STATUS_CODE = 302;
         const int NOT_FOUND_STATUS_CODE = 404;

         // The status comes from an extension method in the utility library, and the switch below
         // decides the outcome from this number alone.
         int statusCode = e.GetHttpResponseStatusCode();

         switch(statusCode)
         {
            // No conversion is done for these codes; the caller's bare throw rethrows the
            // WebException.
            case OK_STATUS_CODE:
            case FILE_TEMPORARILY_UNAVAILABLE_STATUS_CODE:
               break;

            case NOT_FOUND_STATUS_CODE:
               throw new DataStoreFileNotFoundException("File or folder not found");

            // Any other code, such as 401 or 500, becomes a DataStoreIOException that keeps the
            // WebException as its inner exception.
            default:
               throw new DataStoreIOException("Server down or server busy", e);
         }
      }

   }

}
