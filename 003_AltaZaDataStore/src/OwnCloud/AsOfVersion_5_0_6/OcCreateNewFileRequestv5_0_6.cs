/*
 * Adapts new-file creation to the 5.0.6 server layout. It changes only the upload URL and the way
 * the new id is pulled from the reply text; everything else is inherited.
 */
using System.Net;
using System.Text.RegularExpressions;
using AltaZa.DataStore.OwnCloud.AsOfVersion_4_5_7;

namespace AltaZa.DataStore.OwnCloud.AsOfVersion_5_0_6
{
   
   internal class OcCreateNewFileRequestv5_0_6 : OcCreateNewFileRequestv4_5_7
   {
      public OcCreateNewFileRequestv5_0_6(
         CookieContainer cookie,
         string requestToken, 
         string baseUrl, 
         FileMetadata metadata) : base(cookie, requestToken, baseUrl, metadata)
      {
      }
      
      protected override string ConstructUploadNewFileReqUrl(string baseUrl)
      {
         return baseUrl + "/index.php/apps/files/ajax/upload.php"; 
      }
      
      protected override string ExtractId(string textualResponse)
      {
         // The capture is greedy, from "id": up to the last ,"name". For {"id":42,"name":"a.txt"}
         // the group is 42. With no match, indexing [0] throws ArgumentOutOfRangeException.
         const string REGEXP = "\"id\":(.*),\"name\"";
         Match match = Regex.Matches(textualResponse, REGEXP, RegexOptions.IgnoreCase)[0];
         return match.Groups[1].Value;
      }

   }

}
