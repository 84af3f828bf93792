/*
 * Reads the quota like its base class, from the index.php settings page and with its own pattern.
 * The group layout, invariant-culture parsing and 1024-based units are the same as in the base.
 */
using AltaZa.DataStore.OwnCloud.AsOfVersion_4_5_7;
using System.Globalization;
using System.Net;
using System.Text.RegularExpressions;

namespace AltaZa.DataStore.OwnCloud.AsOfVersion_5_0_6
{
    class OcReadStorageQuotaInfoRequestv5_0_6 : OcReadStorageQuotaInfoRequestv4_5_7
    {
        public OcReadStorageQuotaInfoRequestv5_0_6(CookieContainer cookie, string baseUrl)
            : base(cookie, baseUrl)
        {
        }

        protected override string ConstructReadStorageQuotaReqUrl()
        {
            return this.BaseUrl + "/index.php/settings/personal";
        }

        protected override StorageSpaceInfo ExtractStorageSpaceQuota(string textualResponse)
        {
            // A closing </strong> follows the available unit before </p>. Groups 1 to 4 are used
            // amount, used unit, available amount and available unit.
            var pattern = "<p id=\"quotatext\">You have used <strong>(.*)? (B|kB|MB|GB)</strong> of the available <strong>(.*)? (B|kB|MB|GB)</strong></p>";
            var matches = Regex.Matches(textualResponse, pattern, RegexOptions.IgnoreCase | RegexOptions.Singleline);

            var availableMatches = matches[0];

            var allocated = (long)(double.Parse(availableMatches.Groups[3].Value, CultureInfo.InvariantCulture) * this.MultiplierFromIdentifier(availableMatches.Groups[4].Value));
            var unallocated = allocated - (long)(double.Parse(availableMatches.Groups[1].Value, CultureInfo.InvariantCulture) * this.MultiplierFromIdentifier(availableMatches.Groups[2].Value));

            return new StorageSpaceInfo
            {
                AllocatedPlusUnallocatedInBytes = allocated,
                UnallocatedInBytes = unallocated
            };
        }
    }
}
