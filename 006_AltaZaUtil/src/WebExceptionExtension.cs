using System.Net;

namespace AltaZa.Util
{
    /// <summary>
    /// Reads the HTTP status out of a WebException.
    /// </summary>
    public static class WebExceptionExtension
    {
        /// <summary>
        /// The HTTP status code of the response, or 0 when no response arrived (connection
        /// refused, timeout, name lookup failure).
        /// </summary>
        public static int GetHttpResponseStatusCode(this WebException e)
        {
            var response = e.Response as HttpWebResponse;
            return response == null ? 0 : (int)response.StatusCode;
        }
    }
}
