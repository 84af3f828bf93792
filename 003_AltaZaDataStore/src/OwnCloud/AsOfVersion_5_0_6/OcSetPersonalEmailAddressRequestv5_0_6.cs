/*
 * Keeps the 4.5.7 email-setting request unchanged except for the endpoint path, which gains the
 * /index.php prefix used on 5.0.6 servers.
 */
using System.Net;
using AltaZa.DataStore.OwnCloud.AsOfVersion_4_5_7;

namespace AltaZa.DataStore.OwnCloud.AsOfVersion_5_0_6
{
   
   internal class OcSetPersonalEmailAddressRequestv5_0_6 : OcSetPersonalEmailAddressRequestv4_5_7
   {
      public OcSetPersonalEmailAddressRequestv5_0_6(
         CookieContainer cookie, 
         string requestToken, 
         string baseUrl, 
         string emailAddress) : base(cookie, requestToken, baseUrl, emailAddress)
      {
      }

      protected override string SetPersonalEmailAddressReqUrl() 
      { 
         return BaseUrl + "/index.php/settings/ajax/lostpassword.php"; 
      }
      
   }

}
