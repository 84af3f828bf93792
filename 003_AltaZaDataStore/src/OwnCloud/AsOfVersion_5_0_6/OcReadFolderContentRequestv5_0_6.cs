/*
 * Lists a folder on the newer server layout by reusing the older request's Send chain and
 * replacing three steps: the URL, the page check and the row scraping. Rows are found with lazy
 * patterns instead of line-based ones, so a row's opening tag may span several lines. The names,
 * ids and dates that come out are built the same way as before.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Xml.Linq;
using System.Text.RegularExpressions;
using AltaZa.Util;
using System.IO;
using AltaZa.Util.Web;
using AltaZa.DataStore.OwnCloud.AsOfVersion_4_5_7;

namespace AltaZa.DataStore.OwnCloud.AsOfVersion_5_0_6
{
    internal class OcReadFolderContentRequestv5_0_6 : OcReadFolderContentRequestv4_5_7
    {
        public OcReadFolderContentRequestv5_0_6(CookieContainer cookie, string baseUrl, string folderId)
            : base(cookie, baseUrl, folderId)
        {
        }

        public OcReadFolderContentRequestv5_0_6(CookieContainer cookie, string baseUrl)
            : base(cookie, baseUrl)
        {
        }

        protected override string ConstructReadFolderContentReqUrl()
        {
            // The path is fully escaped here, so "/a b" is sent as dir=%2Fa%20b even though the
            // page links to dir=/a%20b.
            return BaseUrl + "/index.php/apps/files?dir=" + Uri.EscapeDataString(FolderPath);
        }

        protected override void ValidateTextualResponseValueValid(string textualResponse)
        {
            var lowerCaseTextualResponse = textualResponse.ToLower();

            if (FolderPath == OcPathUtil.PathSeparator.ToString()) return;

            // Unlike 4.5.7, the breadcrumb link escapes each path element but keeps the
            // separators, so "/a b" appears as "/a%20b".
            if (lowerCaseTextualResponse.Contains(string.Format("/index.php/apps/files?dir={0}\">{1}</a>",
                                                                Uri.EscapeDataString(FolderPath).Replace("%2F", "/").ToLower(),
                                                                OcPathUtil.ExtractFolderOrFileFromPath(FolderPath)).ToLower()))
            {
                return;
            }


            // Only reached when the breadcrumb is missing; any page that is neither the folder nor
            // an expired-token page throws with the full body.
            if (lowerCaseTextualResponse.Contains("token expired. please reload page"))
            {
                throw new DataStoreAuthorizationException("Unauthorized");
            }

            throw new DataStoreException("Unrecognized response: " + textualResponse);
        }

        protected override IEnumerable<FileMetadata> ExtractMetadatas(string textualResponse)
        {
            var metadatas = new List<FileMetadata>();
            // The lazy .*? with Singleline stops each row at its first "</tr>", even across lines.
            var elementPattern = @"<tr data-id.*?</tr>";
            // Takes the opening tag up to the first ">", which is then closed with "</tr>" so
            // XDocument can read its attributes.
            var xmlNodePattern = @"<tr.*?>";
            var serversideModificationDatePattern = "<span class=\"modified\".*?</span>";

            foreach (Match element in Regex.Matches(textualResponse, elementPattern, RegexOptions.IgnoreCase | RegexOptions.Singleline))
            {
                var metadata = new FileMetadata();

                var descriptionXmlNode = Regex.Matches(element.Value, xmlNodePattern, RegexOptions.IgnoreCase | RegexOptions.Singleline)[0];

                var description = XDocument.Load(new StringReader(descriptionXmlNode.Value + "</tr>"));
                switch (((string)description.Root.Attribute("data-type")).ToLower())
                {
                    case "file":
                        metadata.Type = ResourceType.File;
                        break;
                    case "dir":
                        metadata.Type = ResourceType.Folder;
                        break;
                    default:
                        throw new DataStoreException("The resource type is neighter file nor folder");
                }

                string path;
                // data-file is unescaped, so "a%20b.txt" becomes "a b.txt" before it is joined to
                // the folder path.
                var name = Uri.UnescapeDataString((string)description.Root.Attribute("data-file"));
                if (FolderPath == OcPathUtil.PathSeparator.ToString())
                {
                    path = FolderPath + name;
                }
                else
                {
                    path = FolderPath + OcPathUtil.PathSeparator + name;
                }

                if (metadata.Type == ResourceType.File)
                {
                    if (!ContainsGuidExtension(path))
                    {
                        metadata.Name = path;
                    }
                    else
                    {
                        // Example: "/x.txt" followed by a dot and 32 suffix characters has 33
                        // characters removed, leaving "/x.txt".
                        metadata.Name = path.Substring(0, path.Length - 33);    //guid + separator => length=32+1=33 
                    }
                }
                else
                {
                    metadata.Name = path;
                }

                var id = (string)description.Root.Attribute("data-id");
                // The id object takes the full path, suffix included, while Name drops the suffix.
                metadata.FileId = new OcFileOrFolderId(id, path, metadata.Type).ToString();
                metadata.ContentType = (string)description.Root.Attribute("data-mime");
                // data-size must be present and numeric, or the long cast throws.
                metadata.SizeInBytes = (long)description.Root.Attribute("data-size");

                // Only the first modified span in the row is used; a row without one throws
                // ArgumentOutOfRangeException from the [0] index.
                var serversideModificationDateXmlNode = Regex.Matches(element.Value, serversideModificationDatePattern, RegexOptions.IgnoreCase | RegexOptions.Singleline)[0];
                var serversideModificationDate = XDocument.Load(new StringReader(serversideModificationDateXmlNode.Value.Trim()));
                // DateTime.Parse reads the title with the current culture before it is converted
                // to local time.
                metadata.ServerSideModificationDateInLocalTime =
                    DateTime.Parse((string)serversideModificationDate.Root.Attribute("title")).ToLocalTime();

                metadatas.Add(metadata);
            }

            return metadatas;
        }
    }
}
