/*
 * Reads who a file or folder is shared with and converts the server's JSON into
 * SharingFileOrFolderInfo entries. The request GETs the share endpoint with the cookie and a token
 * header, rejects an expired-token reply, then picks a parser by resource type. Both parsers first
 * add an owner entry when the item is a reshare, then one non-owner entry per share; the file
 * parser reads shares as an object keyed by name, the folder parser as a list of share objects.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;

using Newtonsoft.Json.Linq;

namespace AltaZa.DataStore.OwnCloud.AsOfVersion_4_5_7
{
    /// <summary>
    /// Result holder that Send fills; pass an instance of this type or the cast in Send throws.
    /// </summary>
    internal class OcReadSharingFileOrFolderInfoResponsev4_5_7 : IOcResponse
    {
        public IEnumerable<SharingFileOrFolderInfo> SharingFileOrFolderInfos { get; set; }
    }

    internal class OcReadSharingFileOrFolderInfoRequestv4_5_7
    {
        public OcReadSharingFileOrFolderInfoRequestv4_5_7(CookieContainer cookie, string requestToken, string baseUrl, string fileOrFolderId)
        {
            Cookie = cookie;
            RequestToken = requestToken;
            BaseUrl = baseUrl;

            // The composite id is split once here into the server-side id and the resource type,
            // which pick both the URL and the parser.
            var fileId = new OcFileOrFolderId(fileOrFolderId);
            FileOrFolderId = fileId.Id;
            ResourceType = fileId.Type;
        }

        public virtual void Send(IOcResponse resp)
        {
            var response = (OcReadSharingFileOrFolderInfoResponsev4_5_7)resp;

            var sendInfoReqUrl = ConstructReadSharingFileOrFolderInfoReqUrl();

            var req = (HttpWebRequest)WebRequest.Create(sendInfoReqUrl);
            req.Method = "GET";
            req.CookieContainer = Cookie;
            req.Headers["requesttoken"] = RequestToken;

            var httpExConv = new HttpExceptionConverter(req);
            var textualResp = RetrieveTextualResponseValueFromResponse(httpExConv.GetResponse());
            ValidateTextualResponseValueValid(textualResp);

            // ResourceType here is the property, and ResourceType.Folder resolves to the enum
            // member by the C# rule for a member named like its type.
            if (ResourceType == ResourceType.Folder)
            {
                response.SharingFileOrFolderInfos = ExtractFolderSharingInfo(textualResp);
                return;
            }

            response.SharingFileOrFolderInfos = ExtractFileSharingInfo(textualResp);
        }

        protected virtual string ConstructReadSharingFileOrFolderInfoReqUrl()
        {
            // The enum name is lowercased for itemType, so ResourceType.Folder is sent as folder,
            // and the stored id becomes itemSource.
            return BaseUrl + string.Format("/core/ajax/share.php?fetch=getItem&itemType={0}&itemSource={1}&checkReshare=true&checkShares=true",
                ResourceType.ToString().ToLower(), FileOrFolderId);
        }

        protected virtual string RetrieveTextualResponseValueFromResponse(WebResponse response)
        {
            string textualResp;
            using (response)
            using (var stream = new StreamReader(response.GetResponseStream()))
            {
                textualResp = stream.ReadToEnd();
            }

            return textualResp;
        }

        protected virtual void ValidateTextualResponseValueValid(string textualResponse)
        {
            // Only an expired token is treated as an error; other replies go straight to JSON
            // parsing, which throws if the text is not valid JSON.
            const string tokenExpired = "token expired. please reload page";
            string lowerRespHtml = textualResponse.ToLower();
            if (lowerRespHtml.Contains(tokenExpired))
            {
                throw new DataStoreAuthorizationException("Unauthorized");
            }
        }

        /// <summary>
        /// Extract the list of file sharing information in JSON format into a more common sharing info format.
        /// </summary>
        protected virtual IEnumerable<SharingFileOrFolderInfo> ExtractFileSharingInfo(string textualResponse)
        {
            //some files actually reports \"collection\"
            if (textualResponse.Contains("\"collection\""))
            {
                return ExtractFolderSharingInfo(textualResponse);
            }
            
            var ret = new List<SharingFileOrFolderInfo>();
            var parentNode = JObject.Parse(textualResponse)["data"];
            ExtractReshareInfo(parentNode["reshare"], ret);

            var shareNode = parentNode["shares"];
            // Property names are collected first so that each share can then be looked up by its
            // key in shareNode.
            var keys = new List<string>();

            foreach (JProperty property in shareNode.Children())
            {
                keys.Add(property.Name);
            }

            foreach (string key in keys)
            {
                // share_type and permissions arrive as strings; Enum.Parse accepts numeric text,
                // so "31" becomes (SharingPermission)31 even when no member has that value.
                ret.Add(new SharingFileOrFolderInfo()
                {
                    SharingPartyIsOwner = false,
                    SharingPartyInfo = new SharingPartyInfo()
                    {
                        SharingType = (SharingType)Enum.Parse(typeof(SharingType), (string)shareNode[key]["share_type"]),
                        SharingPartyName = (string)shareNode[key]["share_with"]
                    },

                    SharingPermission = (SharingPermission)Enum.Parse(typeof(SharingPermission), (string)shareNode[key]["permissions"]),
                });
            }

            return ret;
        }

        protected virtual void ExtractReshareInfo(JToken fromResharedNode, List<SharingFileOrFolderInfo> to)
        {
            // A JSON false for reshare prints as False, lowercased to false, and means the item
            // was not reshared, so no owner entry is added.
            if (fromResharedNode.ToString().ToLower() == "false")
            {
                return;
            }

            // Both parsers call this before reading shares, so when present the owner entry is
            // first in the list.
            to.Add(new SharingFileOrFolderInfo()
            {
                SharingPartyIsOwner = true,
                SharingPartyInfo = new SharingPartyInfo()
                {
                    SharingType = (SharingType)Enum.Parse(typeof(SharingType), (string)fromResharedNode["share_type"]),
                    SharingPartyName = (string)fromResharedNode["uid_owner"]
                },

                SharingPermission = (SharingPermission)Enum.Parse(typeof(SharingPermission), (string)fromResharedNode["permissions"]),
            });
        }

        /// <summary>
        /// Extract the list of folder sharing information in JSON format into a more common sharing info format.
        /// </summary>
        protected virtual IEnumerable<SharingFileOrFolderInfo> ExtractFolderSharingInfo(string textualResponse)
        {
            var ret = new List<SharingFileOrFolderInfo>();

            var doc = JObject.Parse(textualResponse);
            ExtractReshareInfo(doc["data"]["reshare"], ret);

            var shareItems = doc["data"]["shares"].Children();
            // Each child is indexed as a share object, which works when shares is a JSON array;
            // for an object the children are properties, which is why the file parser looks shares
            // up by key instead.
            foreach (JToken item in shareItems)
            {
                ret.Add(new SharingFileOrFolderInfo()
                {
                    SharingPartyIsOwner = false,
                    SharingPartyInfo = new SharingPartyInfo()
                    {
                        SharingType = (SharingType)Enum.Parse(typeof(SharingType), (string)item["share_type"]),
                        SharingPartyName = (string)item["share_with"]
                    },

                    SharingPermission = (SharingPermission)Enum.Parse(typeof(SharingPermission), (string)item["permissions"]),
                });
            }

            return ret;
        }

        public CookieContainer Cookie { get; private set; }
        public string RequestToken { get; private set; }
        public string BaseUrl { get; private set; }
        protected string FileOrFolderId { get; set; }
        protected ResourceType ResourceType { get; set; }
    }
}
