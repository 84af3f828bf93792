/*
 * Reads who a file or folder is shared with from the share ajax endpoint's JSON and turns each
 * entry into a SharingFileOrFolderInfo. ExtractFileSharingInfo checks the reply: a reply naming a
 * collection goes to ExtractFolderSharingInfo, and any other reply has its shares object walked by
 * property name. Both paths first add the reshare owner entry, if present, and then one non-owner
 * entry per share. StringOrInt2String lets share type and permission arrive as JSON strings or
 * integers before Enum.Parse.
 */
using Newtonsoft.Json.Linq;
using AltaZa.DataStore.OwnCloud.AsOfVersion_4_5_7;
using System;
using System.Collections.Generic;
using System.Net;

namespace AltaZa.DataStore.OwnCloud.AsOfVersion_5_0_6
{
    class OcReadSharingFileOrFolderInfoRequestv5_0_6 : OcReadSharingFileOrFolderInfoRequestv4_5_7
    {
        public OcReadSharingFileOrFolderInfoRequestv5_0_6(CookieContainer cookie, string requestToken, string baseUrl, string fileOrFolderId)
            : base(cookie, requestToken, baseUrl, fileOrFolderId)
        {
        }

        protected override string ConstructReadSharingFileOrFolderInfoReqUrl()
        {
            // ResourceType is rendered in lower case, so a Folder item becomes itemType=folder in
            // the query string.
            var itemTypeAsCodedInHttpLink = this.ResourceType.ToString().ToLower();
            return this.BaseUrl + string.Format("/index.php/core/ajax/share.php?fetch=getItem&itemType={0}&itemSource={1}&checkReshare=true&checkShares=true", itemTypeAsCodedInHttpLink, this.FileOrFolderId);
        }

        protected override IEnumerable<SharingFileOrFolderInfo> ExtractFileSharingInfo(string textualResponse)
        {
            // A plain substring test on the raw text picks the branch, so the quoted word
            // collection anywhere in the reply selects the folder parser.
            if (textualResponse.Contains("\"collection\""))
            {
                return this.ExtractFolderSharingInfo(textualResponse);
            }

            var returnValue = new List<SharingFileOrFolderInfo>();
            var data = JObject.Parse(textualResponse)["data"];
            this.ExtractReshareInfo(data["reshare"], returnValue);

            var shares = data["shares"];

            // Sometimes the keys are integers while other times they are strings, so they are collected as string keys here
            var indexes = new List<string>();
            foreach (JProperty jProperty in shares.Children())
            {
                indexes.Add(jProperty.Name);
            }

            // Each share's share_type and permissions go through Enum.Parse, which accepts a
            // member name or a number, so "1" and 1 map alike. A name that is not in the enum
            // throws ArgumentException.
            foreach (var index in indexes)
            {
                returnValue.Add(new SharingFileOrFolderInfo
                {
                    SharingPartyIsOwner = false,
                    SharingPartyInfo = new SharingPartyInfo
                    {
                        SharingType = (SharingType)Enum.Parse(typeof(SharingType), StringOrInt2String(shares[index]["share_type"])),
                        SharingPartyName = (string)shares[index]["share_with"]
                    },
                    SharingPermission = (SharingPermission)Enum.Parse(typeof(SharingPermission), StringOrInt2String(shares[index]["permissions"]))
                });
            }

            return returnValue;
        }

        protected override void ExtractReshareInfo(JToken fromResharedNode, List<SharingFileOrFolderInfo> to)
        {
            // The reshare node is the JSON value false when there is no reshare. Anything else is
            // read as an object whose uid_owner becomes the owner entry.
            if (fromResharedNode.ToString().ToLower() != "false")
            {
                to.Add(new SharingFileOrFolderInfo
                {
                    SharingPartyIsOwner = true,
                    SharingPartyInfo = new SharingPartyInfo
                    {
                        SharingType = (SharingType)Enum.Parse(typeof(SharingType), StringOrInt2String(fromResharedNode["share_type"])),
                        SharingPartyName = (string)fromResharedNode["uid_owner"]
                    },
                    SharingPermission = (SharingPermission)Enum.Parse(typeof(SharingPermission), StringOrInt2String(fromResharedNode["permissions"]))
                });
            }
        }

        protected override IEnumerable<SharingFileOrFolderInfo> ExtractFolderSharingInfo(string textualResponse)
        {
            var returnValue = new List<SharingFileOrFolderInfo>();
            var jsonResponseObject = JObject.Parse(textualResponse);

            this.ExtractReshareInfo(jsonResponseObject["data"]["reshare"], returnValue);

            // Each child is read directly as a share object holding share_type, share_with and
            // permissions.
            var jsonToken = jsonResponseObject["data"]["shares"].Children();
            foreach (var token in jsonToken)
            {
                returnValue.Add(new SharingFileOrFolderInfo
                {
                    SharingPartyIsOwner = false,
                    SharingPartyInfo = new SharingPartyInfo
                    {
                        SharingType = (SharingType)Enum.Parse(typeof(SharingType), StringOrInt2String(token["share_type"])),
                        SharingPartyName = (string)token["share_with"]
                    },
                    SharingPermission = (SharingPermission)Enum.Parse(typeof(SharingPermission), StringOrInt2String(token["permissions"]))
                });
            }

            return returnValue;
        }

        static string StringOrInt2String(JToken token)
        {
            // A string is returned as it is and an integer through its int value, so 17 gives
            // "17". A JSON null, a float or any other token type throws Exception.
            switch (token.Type)
            {
                case JTokenType.String:
                    return (string)token;
                case JTokenType.Integer:
                    return ((int)token).ToString();
                default:
                    throw new Exception("Not recognized JSON element");
            }
        }
    }
}
