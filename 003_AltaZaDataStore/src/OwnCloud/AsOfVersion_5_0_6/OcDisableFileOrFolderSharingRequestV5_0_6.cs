/*
 * Sends the same unshare request as the 4.5.7 class, with the share endpoint moved under
 * /index.php for 5.0.6 servers. Id decoding, the form body and the reply checks are inherited
 * unchanged.
 */
using System.Net;
using AltaZa.DataStore.OwnCloud.AsOfVersion_4_5_7;

namespace AltaZa.DataStore.OwnCloud.AsOfVersion_5_0_6
{
   
   internal class OcDisableFileOrFolderSharingRequestv5_0_6 : OcDisableFileOrFolderSharingRequestv4_5_7
   {
      public OcDisableFileOrFolderSharingRequestv5_0_6(
         CookieContainer cookie, 
         string requestToken, 
         string baseUrl, 
         string fileOrFolderId,
         SharingPartyInfo unsharedWithPartyInfo)
         : base(cookie, requestToken, baseUrl, fileOrFolderId, unsharedWithPartyInfo)
      {
      }

      protected override string ConstructDisableSharingReqUrl()
      {
         return BaseUrl + "/index.php/core/ajax/share.php";
      }
   
   }

}
