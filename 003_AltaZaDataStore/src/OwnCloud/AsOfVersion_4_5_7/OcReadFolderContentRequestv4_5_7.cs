/*
 * Lists one folder on the server by fetching its HTML file-browser page and scraping each table
 * row into a FileMetadata. Send runs a fixed chain: it builds the URL, reads the whole body,
 * checks that the page really shows the requested folder, then extracts the rows and stores them
 * on the response object. Each step is virtual, so a subclass for a newer server can replace only
 * the URL, the check or the parsing. The folder path is fixed at construction and shared by every
 * step.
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

namespace AltaZa.DataStore.OwnCloud.AsOfVersion_4_5_7
{
    internal class OcReadFolderContentRequestv4_5_7
    {
        public OcReadFolderContentRequestv4_5_7(CookieContainer cookie, string baseUrl, string folderId)
        {
            Cookie = cookie;
            BaseUrl = baseUrl;
            
            // The folder id is decoded to a path whose characters are checked before any request
            // is made; the reserved "Shared" folder may be listed.
            var folderPath = new OcFileOrFolderId(folderId).Path;
            OcPathUtil.ValidatePath(folderPath, excludeReservedKeyword: true);
            FolderPath = folderPath;
        }

        /// <summary>
        /// Without an id the root folder is listed, which also skips the page check.
        /// </summary>
        public OcReadFolderContentRequestv4_5_7(CookieContainer cookie, string baseUrl)
        {
            Cookie = cookie;
            BaseUrl = baseUrl;
            FolderPath = OcPathUtil.PathSeparator.ToString();
        }

        public virtual void Send(IOcResponse resp)
        {
            // The cast throws InvalidCastException if a different response type is passed in.
            var response = (OcReadFolderContentResponsev4_5_7)resp;
            var httpRequest = (HttpWebRequest)WebRequest.Create(ConstructReadFolderContentReqUrl());
            httpRequest.Method = "GET";
            httpRequest.CookieContainer = Cookie;
            // The body is read in full before validation because the check and the row parsing
            // both scan the same text.
            var textualResponse = RetrieveTextualResponseValueFromResponse(new HttpExceptionConverter(httpRequest).GetResponse());
            ValidateTextualResponseValueValid(textualResponse);
            response.Metadatas = ExtractMetadatas(textualResponse);
        }

        protected virtual string ConstructReadFolderContentReqUrl()
        {
            // The whole path is escaped, separators included, so "/a b" becomes "%2Fa%20b".
            return BaseUrl + "/?app=files&dir=" + Uri.EscapeDataString(FolderPath);
        }

        protected virtual string RetrieveTextualResponseValueFromResponse(WebResponse response)
        {
            using (response)
            using (var reader = new StreamReader(response.GetResponseStream()))
            {
                return reader.ReadToEnd();
            }
        }

        protected virtual void ValidateTextualResponseValueValid(string textualResponse)
        {
            var lowerCaseTextualResponse = textualResponse.ToLower();

            // The root page has no breadcrumb link to match, so it is accepted without checks.
            if (FolderPath == OcPathUtil.PathSeparator.ToString()) return;

            // A non-root page is accepted only if it holds a link to the folder's URL whose text
            // is the last path element; for "/docs" that is ?app=files&dir=%2fdocs">docs</a>,
            // compared in lower case.
            if (lowerCaseTextualResponse.Contains(string.Format("?app=files&dir={0}\">{1}</a>", 
                                                                Uri.EscapeDataString(FolderPath).ToLower(),
                                                                OcPathUtil.ExtractFolderOrFileFromPath(FolderPath)).ToLower()))
            {
                return;
            }


            // When the link is missing, an expired token maps to an authorization error and any
            // other page to a generic error that carries the body.
            if (lowerCaseTextualResponse.Contains("token expired. please reload page"))
            {
                throw new DataStoreAuthorizationException("Unauthorized");
            }

            throw new DataStoreException("Unrecognized response: " + textualResponse);
        }

        protected virtual IEnumerable<FileMetadata> ExtractMetadatas(string textualResponse)
        {
            var metadatas = new List<FileMetadata>();
            // Each match runs from "<tr data-id" to the first "</tr>" after it, giving one match
            // per listed entry.
            var elementPattern = @"<tr data-id((?!</tr>).)+</tr>";
            foreach(Match element in Regex.Matches(textualResponse, elementPattern, RegexOptions.IgnoreCase|RegexOptions.Singleline))
            {
                var metadata = new FileMetadata();
                var descriptionPattern = @"^.*<tr.*$";
                // The first line of the row that holds "<tr" is taken as the opening tag and
                // closed with "</tr>", so it parses as XML and its data- attributes can be read.
                var descriptionXmlNode = Regex.Matches(element.Value, descriptionPattern, RegexOptions.IgnoreCase|RegexOptions.Multiline)[0];
                
                var description = XDocument.Load(new StringReader(descriptionXmlNode.Value + "</tr>"));
                switch(((string)description.Root.Attribute("data-type")).ToLower())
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
                var name = Uri.UnescapeDataString((string)description.Root.Attribute("data-file"));
                // Avoids a double separator at the root: "/" plus "a.txt" gives "/a.txt", while
                // "/docs" gives "/docs/a.txt".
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
                    // A file name that ends in a dot and a 32-character GUID suffix is shown
                    // without it; the FileId below still uses the full path.
                    if (!ContainsGuidExtension(path))
                    {
                        metadata.Name = path;
                    }
                    else
                    {
                        metadata.Name = path.Substring(0, path.Length - 33);    //guid + separator => length=32+1=33 
                    }
                }
                else
                {
                    metadata.Name = path;
                }

                var id = (string)description.Root.Attribute("data-id");
                metadata.FileId = new OcFileOrFolderId(id, path, metadata.Type).ToString();
                metadata.ContentType = (string)description.Root.Attribute("data-mime");
                // The explicit long cast throws if data-size is missing or is not a number.
                metadata.SizeInBytes = (long)description.Root.Attribute("data-size");
                
                var serversideModificationDatePattern = "<span class=\"modified\"((?!</span>).)+</span>";
                var serversideModificationDateXmlNode = Regex.Matches(element.Value, serversideModificationDatePattern, RegexOptions.IgnoreCase|RegexOptions.Multiline)[0];
                var serversideModificationDate = XDocument.Load(new StringReader(serversideModificationDateXmlNode.Value.Trim()));
                // The title of the modified span is parsed with DateTime.Parse under the current
                // culture and then converted to local time.
                metadata.ServerSideModificationDateInLocalTime = 
                    DateTime.Parse((string)serversideModificationDate.Root.Attribute("title")).ToLocalTime();
                
                metadatas.Add(metadata);
            }
            
            return metadatas;
        }

        protected virtual bool ContainsGuidExtension(string path)
        {
            // Needs at least 33 characters, the dot plus 32 for the suffix; for a path of length
            // 40 the dot must sit at index 7.
            if (path.Length < 33)
            {
                return false;
            }
            
            if (path.ToCharArray()[path.Length - 33] != '.')
            {
                return false;
            }
            
            var extension = path.Substring(path.Length - 32, 32);
            if (!GuidExtension.TryParse(extension, true))
            {
                return false;
            }
            
            return true;
        }

        public CookieContainer Cookie { get; private set; }
        
        public string BaseUrl { get; private set; }
        
        public string FolderPath { get; private set; }
    }
}
