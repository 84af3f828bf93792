/*
 * Implements a file store over a remote HTTP JSON service, where all requests share one cookie
 * session opened by the constructor's login and closed by Dispose. Each operation builds an
 * HttpWebRequest under BaseUrl, wraps it in HttpExceptionConverter to map transport failures to
 * DataStore exceptions, then parses the JSON body through FunambolExceptionConverter, which throws
 * on an "error" object. Files exist under three server content types (file, picture, video), so
 * queries and deletes repeat once per type and merge the results. Timestamps arrive as UTC
 * milliseconds since the epoch and are exposed as local DateTime values. Uploads are two steps:
 * save metadata, then stream the bytes.
 */
using System;
using System.IO;
using System.Net;
using System.Linq;
using System.Text;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using AltaZa.Util;
using AltaZa.Util.IO;

namespace AltaZa.DataStore.Funambol
{
	// Access to Funambol's Application Programming Interfaces
	// for features like File-related Data Storage and File-related Content Sync
	public class FunambolDataStore : DataStore, ISyncable
	{
		// Note:
		// Time are expressed in UTC format in transit.
		// Time are converted from/to local time for user-friendliness
		// .NET's Type DateTime kind should be UTC but it doesn't so we always convert it to local time: http://msdn.microsoft.com/en-us/library/system.datetime.kind.aspx
		// Funambol always use UTC but Funambol don't have the info of user's local time, so we need to convert UTC to local time in all Funambol transit by ourself

		public FunambolDataStore(Uri uri, string loginName, string loginPassword)
		{
			// Each later request URL is built by appending a path to BaseUrl's string form.
			BaseUrl = uri;
			// One shared CookieContainer, so cookies the server sets on login go out with every
			// later request made here.
			AuthenticationToken = new CookieContainer();
			// Logs in from inside the constructor, so bad credentials or an unreachable server
			// throw here and no instance is returned.
			Login(loginName, loginPassword);
		}

		// Interface functions

		public override void DeleteAllFiles()
		{
			// Every public operation that touches files first checks IsLoggedIn, so calls after
			// Dispose throw InvalidOperationException.
			ValidateNotLoggedOut();

			// A reset is sent for each content type in turn; if one fails with an exception, later
			// types are not reset.
			foreach (var type in ContentType)
			{
				HttpExceptionConverter request = GetDeleteAllFilesRequest(type.SystemContentType);
				new FunambolExceptionConverter(request.GetResponse()).ThrowExceptionIfErrorOccured();
			}
		}
		
		/// <summary>
		/// Builds the POST with action=reset for one content type; it has no body, so no content
		/// length is set.
		/// </summary>
		private HttpExceptionConverter GetDeleteAllFilesRequest(string systemContentType)
		{
			var request = (HttpWebRequest) WebRequest.Create(BaseUrl.ToString() + "/sapi/media/" + systemContentType + "?action=reset");
			request.KeepAlive = false;
			request.CookieContainer = AuthenticationToken;
			request.Method = "POST";
			
			return new HttpExceptionConverter(request);
		}
		
		/// <summary>
		/// Sends the same id list to every content type, since the caller's ids do not say which
		/// type each file belongs to.
		/// </summary>
		public override void DeleteFile(IEnumerable<string> fileIds)
		{
			ValidateNotLoggedOut();
			
			foreach (var type in ContentType)
			{
				// Body is {"data":{"<files|pictures|videos>":[ids]}}, keyed by the JSON node name
				// of the current type.
				byte[] requestContent = GetDeleteFileRequestContent(type.JsonNodeName, fileIds);
				
				// ContentLength must equal the byte count written next, so the body is encoded
				// before the request is built.
				HttpExceptionConverter request = GetDeleteFileRequest(type.SystemContentType,
				                                                      requestContent.Length);
				
				WriteRequestContent(request.GetRequestStream(), requestContent);
				new FunambolExceptionConverter(request.GetResponse()).ThrowExceptionIfErrorOccured();
			}
		}
		
		/// <summary>
		/// Ids go out as JSON numbers, so "42" is sent as 42.
		/// </summary>
		private static byte[] GetDeleteFileRequestContent(string jsonNode, IEnumerable<string> fileIds)
		{
			// Ids are parsed as long, so an id that is not a number throws FormatException before
			// anything is sent.
			var json = new JObject(
				new JProperty("data",
				              new JObject(
				              	new JProperty(jsonNode,
				              	              new JArray(from fileId in fileIds select new JValue(long.Parse(fileId)))))));
			
			return Encoding.UTF8.GetBytes(json.ToString());
		}
		
		/// <summary>
		/// POST with action=delete and a JSON body whose length is fixed in advance.
		/// </summary>
		private HttpExceptionConverter GetDeleteFileRequest(string systemContentType, long contentLength)
		{
			var request = (HttpWebRequest) WebRequest.Create(BaseUrl.ToString() + "/sapi/media/" + systemContentType + "?action=delete");
			request.KeepAlive = false;
			request.CookieContainer = AuthenticationToken;
			request.Method = "POST";
			request.ContentType = "application/json";
			request.ContentLength = contentLength;
			
			return new HttpExceptionConverter(request);
		}
		
		/// <summary>
		/// Looks up the file's metadata first to get its download URL; an unknown id throws
		/// DataStoreFileNotFoundException from ReadFileMetadata before any download starts.
		/// </summary>
		public override Stream OpenFileForReading(string fileId)
		{
			ValidateNotLoggedOut();
			
			var metadata = (FunambolFileMetadata) ReadFileMetadata(new string[] { fileId }).First();
			
			// A separate WebClient does the download, not an HttpWebRequest on the session cookie
			// container.
			var downloader = new WebClient();
			
			// CallbackOnCloseStream is given the WebClient as its state and a delegate that
			// disposes it, so the client's lifetime is tied to the returned stream.
			return new CallbackOnCloseStream(downloader.OpenRead(metadata.ContentDownloadUrl),
			                                 downloader,
			                                 delegate(object passBackDownloader)
			                                 {
			                                     (passBackDownloader as WebClient).Dispose();
			                                 });
		}

		/// <summary>
		/// Queries each content type with the same id list and pools every match into one list,
		/// then checks that every requested id came back.
		/// </summary>
		public override IEnumerable<FileMetadata> ReadFileMetadata(IEnumerable<string> fileIds)
		{
			ValidateNotLoggedOut();

			var ret = new List<FileMetadata>();

			// Built once and reused for all three content-type queries.
			var fileIdUrlParam = FileIdUrlParam(fileIds);
			
			foreach (var type in ContentType)
			{
				HttpExceptionConverter request = GetReadFileMetadataRequest(type.SystemContentType,
				                                                            fileIdUrlParam);

				GetFileMetadataFromResponse(ret, type.JsonNodeName, request.GetResponse());
			}
			
			// Runs only after all types have been queried, since a file appears under just one of
			// them.
			ValidateNoMissingFileMetadata(
				fileIds,
				from c in ret select c.FileId);

			return ret;
		}
		
		/// <summary>
		/// Turns ids "5" and "7" into "&amp;id=" followed by the JSON text of {"ids":[5,7]},
		/// appended to the URL as is; a non-numeric id throws FormatException.
		/// </summary>
		private static string FileIdUrlParam(IEnumerable<string> fileIds)
		{
			var jsonIds = new JObject(
				new JProperty("ids",
				              new JArray(from fileId in fileIds select new JValue(long.Parse(fileId)))));

			return "&id=" + jsonIds.ToString();
		}

		/// <summary>
		/// Adds to the caller's list rather than returning one, so results from several content
		/// types accumulate in a single collection.
		/// </summary>
		private void GetFileMetadataFromResponse(List<FileMetadata> metadata, string jsonNode, WebResponse response)
		{
			// Both the response and its reader are disposed when parsing ends, even if an error is
			// thrown.
			using (response)
			using (var responseStream = new StreamReader(response.GetResponseStream()))
			{
				var responseText = responseStream.ReadToEnd();
				new FunambolExceptionConverter(responseText).ThrowExceptionIfErrorOccured();
				
				string contentServerUrl;
				JEnumerable<JToken> fileMetadatas;
				// Pulls data.mediaserverurl, which is later prefixed to each file's relative URL,
				// and the array named by jsonNode.
				SplitTopLevelJsonComponents(jsonNode, responseText, out contentServerUrl, out fileMetadatas);
				
				foreach (JObject jsonObj in fileMetadatas)
					metadata.Add(ConvertToFilemetadata(contentServerUrl, jsonObj));
			}
		}
		
		/// <summary>
		/// Collects the ids that SymmetricExcept reports between the requested and retrieved sets
		/// and throws DataStoreFileNotFoundException with all of them at once.
		/// </summary>
		private static void ValidateNoMissingFileMetadata(IEnumerable<string> requiredIds,
		                                                  IEnumerable<string> retrieved)
		{
			var missingIds = requiredIds.SymmetricExcept(retrieved);
			if (missingIds.Count() > 0)
				throw new DataStoreFileNotFoundException(missingIds.ToArray());
		}
		
		/// <summary>
		/// Not an iterator itself, so the logged-in check runs at call time while the server
		/// requests are deferred until enumeration.
		/// </summary>
		public override IEnumerable<FileMetadata> ReadAllFileMetadata()
		{
			ValidateNotLoggedOut();

			// An empty extra parameter means no date filter.
			return ReadFileMetadataWithYield(string.Empty);
		}

		/// <summary>
		/// Same deferred paging as ReadAllFileMetadata, with a from parameter added to each page
		/// request.
		/// </summary>
		public override IEnumerable<FileMetadata> ReadFileMetadata(DateTime notBeforeDateInLocalTime)
		{
			ValidateNotLoggedOut();

			return ReadFileMetadataWithYield(NotBeforeDateUrlParam(notBeforeDateInLocalTime));
		}
		
		/// <summary>
		/// Iterator: each page request happens only when the caller enumerates that far, and the
		/// response for a page stays open while its items are yielded.
		/// </summary>
		private IEnumerable<FileMetadata> ReadFileMetadataWithYield(string notBeforeDateUrlParam)
		{
			foreach (var type in ContentType)
			{
				// Offset restarts at zero for each content type.
				int offset = 0;
				// we need to retrieve more than one time because server only returns MaxItemsPerWebResponse items for each request no matter if user is querying by date or not
				
				while (true)
				{
					// Each page URL is ?action=get&limit=50&offset=N plus the optional date
					// filter.
					var request = GetReadFileMetadataRequest(type.SystemContentType,
					                                         MaxItemsPerWebResponseUrlParam,
					                                         OffsetUrlParam(offset),
					                                         notBeforeDateUrlParam);

					using (var response = request.GetResponse())
					using (var responseStream = new StreamReader(response.GetResponseStream()))
					{
						var responseText = responseStream.ReadToEnd();

						new FunambolExceptionConverter(responseText).ThrowExceptionIfErrorOccured();

						string contentServerUrl;
						JEnumerable<JToken> fileMetadatas;
						SplitTopLevelJsonComponents(type.JsonNodeName, responseText, out contentServerUrl, out fileMetadatas);
					
						int fileMetadataTotalCount = fileMetadatas.Count();

						// An empty page ends the current type; with exactly 100 matches, offsets 0
						// and 50 return 50 each and offset 100 returns none.
						if (fileMetadataTotalCount == 0)
							break;
					
						foreach (JObject i in fileMetadatas)
							yield return ConvertToFilemetadata(contentServerUrl, i);

						// A short page is the last one: with 120 matches the pages hold 50, 50 and
						// 20, and the 20 stops the loop without a fourth request.
						if (fileMetadataTotalCount < MaxItemsPerWebResponse)
							break;

						// Only reached after a full page of 50, moving to the next window.
						offset += MaxItemsPerWebResponse;
					}
				}
			}
		}
		
		/// <summary>
		/// The local date becomes UTC milliseconds since the epoch, the unit the server uses.
		/// </summary>
		private static string NotBeforeDateUrlParam(DateTime notBeforeDate)
		{
			return "&from=" + UtcMillisecondsFromLocalDateTime(notBeforeDate);
		}
		
		private static string OffsetUrlParam(int offset)
		{
			return "&offset=" + offset;
		}
		
		/// <summary>
		/// The params array lets callers pass any number of pre-formatted "&amp;name=value"
		/// fragments.
		/// </summary>
		private HttpExceptionConverter GetReadFileMetadataRequest(string systemContentType,
		                                                          params string[] urlParams)
		{
			var request = (HttpWebRequest) WebRequest.Create(ConvertToFullReadFileMetadataUrl(systemContentType, urlParams));
			request.KeepAlive = false;
			request.CookieContainer = AuthenticationToken;
			request.Method = "GET";
			
			return new HttpExceptionConverter(request);
		}
		
		/// <summary>
		/// Splits a media response into the content server URL and the array of file objects under
		/// the given node.
		/// </summary>
		private static void SplitTopLevelJsonComponents(string jsonNode, string jsonString, out string contentServerUrl, out JEnumerable<JToken> fileMetadatas)
		{
			var json = JObject.Parse(jsonString);
			
			contentServerUrl	= (string) json["data"]["mediaserverurl"];
			fileMetadatas		= json["data"][jsonNode].Children();
		}
		
		/// <summary>
		/// Concatenates base URL, /sapi/media/, the type and ?action=get, then each fragment in
		/// order; fragments must already start with '&amp;'.
		/// </summary>
		private string ConvertToFullReadFileMetadataUrl(string systemContentType, string[] urlParams)
		{
			var url = new StringBuilder();

			url.Append(BaseUrl.ToString());
			url.Append("/sapi/media/");
			url.Append(systemContentType);
			url.Append("?action=get");

			foreach (var i in urlParams)
				url.Append(i);

			return url.ToString();
		}
		
		/// <summary>
		/// Maps one JSON file object to metadata; the three date fields are UTC milliseconds turned
		/// into local time, and the download URL is the server URL followed by the item's url.
		/// </summary>
		private static FileMetadata ConvertToFilemetadata(string contentServerUrl, JObject jsonObj)
		{
			return new FunambolFileMetadata
			{
				FileId							= (string) jsonObj["id"],
				Name							= (string) jsonObj["name"],
				ServerSideModificationDateInLocalTime = LocalDateTimeFromUtcMilliseconds((long) jsonObj["date"]),
				ClientSideCreationDateInLocalTime	= LocalDateTimeFromUtcMilliseconds((long) jsonObj["creationdate"]),
				ClientSideModificationDateInLocalTime = LocalDateTimeFromUtcMilliseconds((long) jsonObj["modificationdate"]),
				SizeInBytes						= (long) jsonObj["size"],
				ContentDownloadUrl				= contentServerUrl + (string) jsonObj["url"],
				SystemContentType				= (string) jsonObj["mediatype"],
			};
		}

		public override IEnumerable<DataStoreMethod> SupportedMethod
		{
			get { return SupportedMethodList; }
		}
		
		/// <summary>
		/// Order matters: validate, create the metadata record to obtain a server id, then open the
		/// upload stream for that id.
		/// </summary>
		public override Stream CreateNewFile(FileMetadata metadata)
		{
			ValidateNotLoggedOut();
			
			// A new file must not carry an id, because the server assigns it.
			ValidateFileIdNotAvailable(metadata);
			ValidateFileMetadataArgumentsAvailable(metadata,
			                                       ValidateName,
			                                       ValidateContentType,
			                                       ValidateSizeInBytes);
			
			// Writes the server id back into the caller's metadata object.
			metadata.FileId = CreateFileMetadata(metadata);
			
			// The caller must then write exactly SizeInBytes bytes, because that value becomes the
			// fixed upload content length.
			return GetWritableFileContentStream(metadata.FileId,
			                                    GetSystemContentType(metadata.ContentType),
			                                    metadata.SizeInBytes);
		}
		
		/// <summary>
		/// POSTs the metadata to save-metadata under the type derived from the MIME type and
		/// returns the id from the reply.
		/// </summary>
		private string CreateFileMetadata(FileMetadata metadata)
		{
			byte[] requestContent = GetWriteOrUpdateMetadataRequestContent(metadata);
			
			HttpExceptionConverter request = GetCreateOrUpdateFileRequest(
				GetSystemContentType(metadata.ContentType),
				requestContent.Length);
			
			WriteRequestContent(request.GetRequestStream(), requestContent);
			
			return GetFileIdFromResponse(request.GetResponse());
		}
		
		/// <summary>
		/// The id is read from the top level of the reply, not from under "data".
		/// </summary>
		private static string GetFileIdFromResponse(WebResponse response)
		{
			using (response)
			using (var responseStream = new StreamReader(response.GetResponseStream()))
			{
				string responseText = responseStream.ReadToEnd();
				
				new FunambolExceptionConverter(responseText).ThrowExceptionIfErrorOccured();
				
				return JObject.Parse(responseText)["id"].ToString();
			}
		}
		
		/// <summary>
		/// Needs only FileId and SizeInBytes; the content type comes from the server's copy of the
		/// metadata.
		/// </summary>
		public override Stream OpenFileForUpdating(FileMetadata metadata)
		{
			ValidateNotLoggedOut();
			ValidateFileMetadataArgumentsAvailable(metadata, ValidateFileId, ValidateSizeInBytes);
			
			// Throws DataStoreFileNotFoundException for an unknown id before anything is changed.
			var originalMetadata = (FunambolFileMetadata) ReadFileMetadata(new string[] {metadata.FileId}).First();
			
			// Metadata is saved before the content stream is opened, so a failed upload can leave
			// the new metadata in place.
			UpdateFileMetadataActual(originalMetadata.SystemContentType, metadata);
			
			return GetWritableFileContentStream(metadata.FileId,
			                                    originalMetadata.SystemContentType,
			                                    metadata.SizeInBytes);
		}

		/// <summary>
		/// Fetches the stored record only to learn its server content type, which selects the
		/// upload path.
		/// </summary>
		public override void UpdateFileMetadata(FileMetadata metadata)
		{
			ValidateNotLoggedOut();

			ValidateFileMetadataArgumentsAvailable(metadata, ValidateFileId);

			var originalMetadata = (FunambolFileMetadata) ReadFileMetadata(new string[] { metadata.FileId }).First();

			UpdateFileMetadataActual(originalMetadata.SystemContentType, metadata);
		}

		/// <summary>
		/// Shared by the update paths; sends only the fields marked available, so missing fields
		/// are not overwritten.
		/// </summary>
		private void UpdateFileMetadataActual(string systemContentType, FileMetadata metadata)
		{
			byte[] requestContent = GetWriteOrUpdateMetadataRequestContent(metadata);
			
			HttpExceptionConverter request = GetCreateOrUpdateFileRequest(systemContentType,
			                                                              requestContent.Length);
			
			WriteRequestContent(request.GetRequestStream(), requestContent);
			
			// Error code MED-1005 is turned into DataStoreFileNotFoundException for this file id;
			// other errors follow the normal mapping.
			new FunambolExceptionConverter(request.GetResponse()).ThrowExceptionIfErrorOccuredWithExtraInfo(
				new Dictionary<string, object>
				{ { "MED-1005", new string[] {metadata.FileId} } });
		}

		/// <summary>
		/// Both creating and updating go to save-metadata; the presence of an "id" field in the
		/// body tells them apart.
		/// </summary>
		private HttpExceptionConverter GetCreateOrUpdateFileRequest(string systemContentType, long contentLength)
		{
			var request = (HttpWebRequest) WebRequest.Create(BaseUrl.ToString() + "/sapi/upload/" + systemContentType + "?action=save-metadata");
			request.KeepAlive = false;
			request.CookieContainer = AuthenticationToken;
			request.Method = "POST";
			request.ContentType = "application/json";
			request.ContentLength = contentLength;
			
			return new HttpExceptionConverter(request);
		}
		
		/// <summary>
		/// Uses only the MIME subtype: "image/JPEG" gives "jpeg" and "picture", "video/mp4" gives
		/// "video", and "application/pdf" gives "file". A value without '/' throws
		/// IndexOutOfRangeException.
		/// </summary>
		private string GetSystemContentType(string contentType)
		{
			string fileType = contentType.Split('/')[1].ToLower();

			// The major type is ignored, so "application/mp4" is also classed as video.
			if (recognizedImageType.Contains(fileType)) { return "picture"; }
			if (recognizedVideoType.Contains(fileType)) { return "video"; }

			return "file";
		}
		
		/// <summary>
		/// Builds {"data":{...}} from only those fields whose Available flag is set.
		/// </summary>
		private static byte[] GetWriteOrUpdateMetadataRequestContent(FileMetadata metadata)
		{
			var jsonProperties = new List<JProperty>();
			
			if (metadata.FileIdAvailable)                           { jsonProperties.Add(new JProperty("id",                 metadata.FileId)); }
			if (metadata.NameAvailable)                             { jsonProperties.Add(new JProperty("name",               metadata.Name)); }
			// convert back from local time to UTC because our input is in local time while web request uses Funambol's UTC
			if (metadata.ClientSideCreationDateInLocalTimeAvailable)	{ jsonProperties.Add(new JProperty("creationdate",	metadata.ClientSideCreationDateInLocalTime.ToUniversalTime().ToString(DateTimeFormat))); }
			// With DateTimeFormat, the UTC value is written as year, month, day, a literal T,
			// hours, minutes, seconds and a trailing Z.
			if (metadata.ClientSideModificationDateInLocalTimeAvailable){ jsonProperties.Add(new JProperty("modificationdate",	metadata.ClientSideModificationDateInLocalTime.ToUniversalTime().ToString(DateTimeFormat))); }
			if (metadata.ContentTypeAvailable)                      { jsonProperties.Add(new JProperty("contenttype",        metadata.ContentType)); }
			// Size is written as a JSON number, unlike the dates, which are strings.
			if (metadata.SizeInBytesAvailable)                      { jsonProperties.Add(new JProperty("size",               metadata.SizeInBytes)); }
			
			var json = new JObject(new JProperty("data", new JObject(jsonProperties)));
			
			return Encoding.UTF8.GetBytes(json.ToString());
		}
		
		/// <summary>
		/// Returns a stream whose close completes the upload and checks the server's reply.
		/// </summary>
		private Stream GetWritableFileContentStream(string fileId, string systemContentType, long totalWriteSize)
		{
			ValidateNotLoggedOut();
			
			// Both headers and the content length carry totalWriteSize, so it must match the bytes
			// actually written.
			var request = GetWriteFileContentRequest(fileId, systemContentType, totalWriteSize);

			// The 8192-byte buffer groups small writes before they reach the unbuffered request
			// stream.
			return new CallbackOnCloseStream(
				new BufferedStream(request.GetRequestStream(), 8192),
				request.InnerWebRequest,
				delegate (object webRequest)
				{
					// Runs on close: fetching the response finishes the POST, and an error body is
					// thrown from Close.
					new FunambolExceptionConverter((webRequest as WebRequest).GetResponse()).ThrowExceptionIfErrorOccured();
				});
		}
		
		/// <summary>
		/// Raw byte upload to action=save, naming the target file in the x-funambol-id header.
		/// </summary>
		private HttpExceptionConverter GetWriteFileContentRequest(string fileId, string systemContentType, long totalWriteSize)
		{
			var request = (HttpWebRequest) WebRequest.Create(BaseUrl.ToString() + "/sapi/upload/" + systemContentType + "?action=save");
			// 4*60*1000 = 240000 ms, a four-minute timeout for large uploads.
			request.Timeout = 4*60*1000;
			request.CookieContainer = AuthenticationToken;
			request.Method = "POST";
			request.Headers.Add("x-funambol-id: " + fileId);
			request.Headers.Add("x-funambol-file-size: " + totalWriteSize);
			request.ContentType = "application/octet-stream";
			// With a fixed length, no chunking and write buffering off, bytes go straight to the
			// network as they are written.
			request.ContentLength = totalWriteSize;
			request.SendChunked = false;
			request.AllowWriteStreamBuffering = false;
			
			return new HttpExceptionConverter(request);
		}
		
		private static void ValidateFileIdNotAvailable(FileMetadata metadata)
		{
			if (metadata.FileIdAvailable)
				throw new ArgumentException("FileId should not be provided");
		}
		
		/// <summary>
		/// Signature shared by the static validators below so they can be passed as a params list.
		/// </summary>
		private delegate void ValidateFileMetadata(FileMetadata metadata);
		
		/// <summary>
		/// Runs the validators in the order given; the first failing one throws ArgumentException
		/// and the rest are skipped.
		/// </summary>
		private static void ValidateFileMetadataArgumentsAvailable(FileMetadata metadata, params ValidateFileMetadata[] validators)
		{
			foreach (ValidateFileMetadata i in validators)
				i(metadata);
		}
		
		private static readonly ValidateFileMetadata ValidateFileId
			= delegate(FileMetadata metadata)
			{
				if (!metadata.FileIdAvailable)
					throw new ArgumentException("FileMetadata.FileId must be provided");
			};
		
		private static readonly ValidateFileMetadata ValidateName
			= delegate(FileMetadata metadata)
			{
				if (!metadata.NameAvailable)
					throw new ArgumentException("FileMetadata.Name must be provided");
			};
		
		private static readonly ValidateFileMetadata ValidateClientSideCreationDateInLocalTime
			= delegate(FileMetadata metadata)
			{
				if (!metadata.ClientSideCreationDateInLocalTimeAvailable)
					throw new ArgumentException("FileMetadata.ClientSideCreationDateInLocalTime must be provided");
			};
		
		private static readonly ValidateFileMetadata ValidateClientSideModificationDateInLocalTime
			= delegate(FileMetadata metadata)
			{
				if (!metadata.ClientSideModificationDateInLocalTimeAvailable)
					throw new ArgumentException("FileMetadata.ClientSideModificationDateInLocalTime must be provided");
			};

		private static readonly ValidateFileMetadata ValidateContentType
			= delegate(FileMetadata metadata)
			{
				if (!metadata.ContentTypeAvailable)
					throw new ArgumentException("FileMetadata.ContentType must be provided");
			};
		
		private static readonly ValidateFileMetadata ValidateSizeInBytes
			= delegate(FileMetadata metadata)
			{
				if (!metadata.SizeInBytesAvailable)
					throw new ArgumentException("FileMetadata.SizeInBytes must be provided");
			};
		
		/// <summary>
		/// One GET to action=get-storage-space with no content-type loop.
		/// </summary>
		public override StorageSpaceInfo GetStorageSpace()
		{
			HttpExceptionConverter request = GetStorageSpaceRequest();
			
			return GetStorageSpaceInfoFromResponse(request.GetResponse());
		}
		
		private HttpExceptionConverter GetStorageSpaceRequest()
		{
			var request = (HttpWebRequest) WebRequest.Create(BaseUrl.ToString() + "/sapi/media?action=get-storage-space");
			request.KeepAlive = false;
			request.CookieContainer = AuthenticationToken;
			request.Method = "GET";
			
			return new HttpExceptionConverter(request);
		}
		
		/// <summary>
		/// "quota" maps to total space and "free" to unallocated space, both in bytes.
		/// </summary>
		private StorageSpaceInfo GetStorageSpaceInfoFromResponse(WebResponse response)
		{
			using (response)
			using (var responseStream = new StreamReader(response.GetResponseStream()))
			{
				var responseText = responseStream.ReadToEnd();
				
				new FunambolExceptionConverter(responseText).ThrowExceptionIfErrorOccured();
				
				var json = JObject.Parse(responseText);
				
				return new StorageSpaceInfo
				{
					AllocatedPlusUnallocatedInBytes = (long) json["data"]["quota"],
					UnallocatedInBytes              = (long) json["data"]["free"],
				};
			}
		}
		
		/// <summary>
		/// The request runs and syncToken is replaced before returning, but the change list is
		/// parsed only when enumerated.
		/// </summary>
		public IEnumerable<ChangeInfo> RetrieveFileChanges(ref string syncToken)
		{
			var request = GetRetrieveChangesRequest(syncToken);
			string jsonString = ExtractJsonString(request.GetResponse());
			// The server's responsetime becomes the token to pass on the next call, so later calls
			// return only newer changes.
			syncToken = ExtractResponseTime(jsonString);
			return ExtractChangeInfo(jsonString);
		}
		
		private HttpExceptionConverter GetRetrieveChangesRequest(string syncToken)
		{
			// A null or empty token is sent as 0.
			var syncTokenToUse = string.IsNullOrEmpty(syncToken) ? "0" : syncToken;
			
			var request = (HttpWebRequest) WebRequest.Create(BaseUrl.ToString() + "/sapi/profile/changes?action=get&from=" + syncTokenToUse + "&type=all&responsetime=true");
			request.KeepAlive = false;
			request.CookieContainer = AuthenticationToken;
			request.Method = "GET";
			
			return new HttpExceptionConverter(request);
		}
		
		private string ExtractJsonString(WebResponse response)
		{
			using (response)
			using (var responseStream = new StreamReader(response.GetResponseStream()))
			{
				var responseText = responseStream.ReadToEnd();

				new FunambolExceptionConverter(responseText).ThrowExceptionIfErrorOccured();

				return responseText;
			}
		}
		
		private string ExtractResponseTime(string jsonString)
		{
			var json = JObject.Parse(jsonString);
			
			return json["responsetime"].ToString();
		}
		
		/// <summary>
		/// Expects data.&lt;type&gt; objects holding arrays N, U and D of numeric ids; yields new,
		/// then updated, then deleted, for each type in ContentType order.
		/// </summary>
		private IEnumerable<ChangeInfo> ExtractChangeInfo(string jsonString)
		{
			var json = JObject.Parse(jsonString)["data"];
						
			foreach (var type in ContentType)
			{
				// Types with no entry in the reply are skipped instead of throwing.
				if ((json as IDictionary<string, JToken>).ContainsKey(type.SystemContentType))
				{
					JToken systemContentChanges = json[type.SystemContentType];
					var systemContentChangesMap = (IDictionary<string, JToken>) systemContentChanges;
					
					// Each of N, U and D may be absent independently.
					if (systemContentChangesMap.ContainsKey("N"))
					{
						foreach (JValue i in systemContentChanges["N"])
						{
							yield return new ChangeInfo
								{
									FileId = ((long) i).ToString(),
									ChangesMade = ChangeMade.New,
								};
						}
					}

					if (systemContentChangesMap.ContainsKey("U"))
					{
						foreach (JValue i in systemContentChanges["U"])
						{
							yield return new ChangeInfo
								{
									FileId = ((long) i).ToString(),
									ChangesMade = ChangeMade.Updated,
								};
						}
					}
					
					if (systemContentChangesMap.ContainsKey("D"))
					{
						foreach (JValue i in systemContentChanges["D"])
						{
							yield return new ChangeInfo
								{
									FileId = ((long) i).ToString(),
									ChangesMade = ChangeMade.Deleted,
								};
						}
					}
				}
			}
		}
		
		/// <summary>
		/// The request is sent at call time; the reply is read lazily by the iterator it returns.
		/// </summary>
		private IEnumerable<string> GetSyncDeviceId()
		{
			HttpExceptionConverter request = GetSyncDeviceIdRequest();
			
			return GetSyncDeviceIdFromResponse(request.GetResponse());
		}
		
		private HttpExceptionConverter GetSyncDeviceIdRequest()
		{
			var request = (HttpWebRequest) WebRequest.Create(BaseUrl.ToString() + "/sapi/profile?action=check-sync-status");
			request.KeepAlive = false;
			request.CookieContainer = AuthenticationToken;
			request.Method = "GET";
			
			return new HttpExceptionConverter(request);
		}
		
		/// <summary>
		/// Yields the deviceid of each entry in data.devices, keeping the response open until
		/// enumeration ends.
		/// </summary>
		private IEnumerable<string> GetSyncDeviceIdFromResponse(WebResponse response)
		{
			using (response)
			using (var responseStream = new StreamReader(response.GetResponseStream()))
			{
				var responseText = responseStream.ReadToEnd();
				
				Console.WriteLine("HITTTTTTTTTTTTT: " + responseText);
				
				new FunambolExceptionConverter(responseText).ThrowExceptionIfErrorOccured();
				
				foreach (JToken device in JObject.Parse(responseText)["data"]["devices"].Children())
					yield return (string) device["deviceid"];
			}
		}
		
		/// <summary>
		/// POSTs a device-add request and reads the new id from the reply.
		/// </summary>
		private string GetNewDeviceId()
		{
			byte[] requestContent = GetNewDeviceIdRequestContent();
			
			HttpExceptionConverter request = GetNewDeviceIdRequest(requestContent.Length);
			
			WriteRequestContent(request.GetRequestStream(), requestContent);
			
			PrintResponse2Console(request.GetResponse());
			
			return GetNewDeviceIdFromResponse(request.GetResponse());
		}
		
		/// <summary>
		/// Builds a fixed body under data.user.phone; none of the values come from arguments.
		/// </summary>
		private byte[] GetNewDeviceIdRequestContent()
		{
			var json = new JObject(
				new JProperty("data",
				              new JObject(
				              	new JProperty("user",
				              	              new JObject(
				              	              	new JProperty("phone",
				              	              	              new JObject(
				              	              	              	new JProperty("phonenumber", "+393333333333"),
				              	              	              	new JProperty("modelid", 1105),
				              	              	              	new JProperty("carrierid", 9),
				              	              	              	new JProperty("countrya2", "IT"))))))));
			
			return Encoding.UTF8.GetBytes(json.ToString());
		}
		
		private HttpExceptionConverter GetNewDeviceIdRequest(long contentLength)
		{
			var request = (HttpWebRequest) WebRequest.Create(BaseUrl.ToString() + "/sapi/profile/device?action=add");
			request.KeepAlive = false;
			request.CookieContainer = AuthenticationToken;
			request.Method = "POST";
			request.ContentType = "application/json";
			request.ContentLength = contentLength;
			
			return new HttpExceptionConverter(request);
		}
		
		/// <summary>
		/// Reads the new id from data.user.phone.deviceid.
		/// </summary>
		private string GetNewDeviceIdFromResponse(WebResponse response)
		{
			using (response)
			using (var responseStream = new StreamReader(response.GetResponseStream()))
			{
				var responseText = responseStream.ReadToEnd();
				
				new FunambolExceptionConverter(responseText).ThrowExceptionIfErrorOccured();
				
				return (string) JObject.Parse(responseText)["data"]["user"]["phone"]["deviceid"];
			}
		}
		
		/// <summary>
		/// Sends the credentials as a form post; the session cookie set by the reply stays in
		/// AuthenticationToken.
		/// </summary>
		private void Login(string loginName, string loginPassword)
		{
			byte[] requestContent = GetLoginRequestContent(loginName, loginPassword);
			
			HttpExceptionConverter request = GetLoginRequest(requestContent.Length);
			
			// The body is written and its stream closed before GetResponse, which sends the
			// request.
			WriteRequestContent(request.GetRequestStream(), requestContent);
			new FunambolExceptionConverter(request.GetResponse()).ThrowExceptionIfErrorOccured();
			
			// Set only after a successful reply, so a failed login leaves the instance logged out.
			IsLoggedIn = true;
		}
		
		/// <summary>
		/// Escapes both values, so a password containing '&amp;' or '=' stays in its field; a null
		/// is sent as an empty string.
		/// </summary>
		private static byte[] GetLoginRequestContent(string loginName, string loginPassword)
		{
			string content = string.Format("login={0}&password={1}",
			                               Uri.EscapeDataString(loginName ?? string.Empty),
			                               Uri.EscapeDataString(loginPassword ?? string.Empty));
			
			return Encoding.UTF8.GetBytes(content);
		}
		
		private HttpExceptionConverter GetLoginRequest(long contentLength)
		{
			var request = (HttpWebRequest) WebRequest.Create(BaseUrl.ToString() + "/sapi/login?action=login");
			request.KeepAlive = false;
			request.CookieContainer = AuthenticationToken;
			request.Method = "POST";
			request.ContentType = "application/x-www-form-urlencoded";
			request.ContentLength = contentLength;
			
			return new HttpExceptionConverter(request);
		}
		
		/// <summary>
		/// The logout reply body is not inspected; only transport errors surface from GetResponse.
		/// </summary>
		private void Logout()
		{
			WebRequest request = GetLogoutRequest();
			request.GetResponse().Close();
		}
		
		private WebRequest GetLogoutRequest()
		{
			var request = (HttpWebRequest) WebRequest.Create(BaseUrl.ToString() + "/sapi/login?action=logout");
			request.KeepAlive = false;
			request.CookieContainer = AuthenticationToken;
			request.Method = "GET";
			
			return request;
		}
		
		/// <summary>
		/// Logs out at most once: IsLoggedIn is cleared afterwards, so a second Dispose sends
		/// nothing.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			if (disposing && IsLoggedIn)
			{
				Logout();
				IsLoggedIn = false;
			}
		}

		// Internal functions
		
		private void ValidateNotLoggedOut()
		{
			// Guards every operation that calls it against use after Dispose.
			if (!IsLoggedIn)
				throw new InvalidOperationException("Already logged out");
		}
		
		/// <summary>
		/// True from a successful Login until Dispose logs out.
		/// </summary>
		private bool IsLoggedIn { get; set; }
		
		private Uri BaseUrl { get; set; }
		
		/// <summary>
		/// Holds the session cookies; every request in the class attaches this same container.
		/// </summary>
		private CookieContainer AuthenticationToken { get; set; }
		
		/// <summary>
		/// Writes the whole array.
		/// </summary>
		private static void WriteRequestContent(Stream requestStream, byte[] requestContent)
		{
			WriteRequestContent(requestStream, requestContent, 0, requestContent.Length);
		}
		
		private static void WriteRequestContent(Stream requestStream, byte[] requestContent, int offset, int count)
		{
			// The request stream is disposed after the write, so the body is complete before
			// GetResponse is called.
			using (requestStream)
				requestStream.Write(requestContent, offset, count);
		}
		
		private static DateTime LocalDateTimeFromUtcMilliseconds(long milliseconds)
		{
			// The epoch value has Kind Unspecified, which ToLocalTime treats as UTC; 86400000 ms
			// is midnight UTC one day after the epoch, then shifted to local time.
			return new DateTime(1970, 1, 1).AddMilliseconds(milliseconds).ToLocalTime();
		}
		
		private static long UtcMillisecondsFromLocalDateTime(DateTime dateTime)
		{
			// A Local or Unspecified value is converted to UTC first and a Utc value is left
			// unchanged; one hour past the UTC epoch gives 3600000.
			return (long) (dateTime.ToUniversalTime() - new DateTime(1970, 1, 1)).TotalMilliseconds;
		}
		
		private static void PrintResponse2Console(WebResponse response)
		{
			using (response)
			using (var responseStream = new StreamReader(response.GetResponseStream()))
				Console.WriteLine(JObject.Parse(responseStream.ReadToEnd()).ToString());
			
			Console.WriteLine();
		}
		
		/// <summary>
		/// T is not a format specifier and is copied literally; K gives Z for the UTC values passed
		/// to it.
		/// </summary>
		private const string DateTimeFormat = "yyyyMMddTHHmmssK";
		
		/// <summary>
		/// Pairs each server content type, used in URL paths and change replies, with the array
		/// name its media responses use; its order sets the order of every per-type loop.
		/// </summary>
		private static readonly SystemContentTypeAndJsonNodeName[] ContentType
			= new SystemContentTypeAndJsonNodeName[]
			{
				new SystemContentTypeAndJsonNodeName { SystemContentType = "file", JsonNodeName = "files" },
				new SystemContentTypeAndJsonNodeName { SystemContentType = "picture", JsonNodeName = "pictures" },
				new SystemContentTypeAndJsonNodeName { SystemContentType = "video", JsonNodeName = "videos" },
			};
		
		/// <summary>
		/// Holds one pairing from ContentType.
		/// </summary>
		private class SystemContentTypeAndJsonNodeName
		{
			public string SystemContentType { get; set; }
			public string JsonNodeName { get; set; }
		}
		
		/// <summary>
		/// Page size for metadata listing; also the threshold that decides whether another page is
		/// requested.
		/// </summary>
		private const int MaxItemsPerWebResponse = 50;
		
		/// <summary>
		/// Built once from the page size, giving "&amp;limit=50".
		/// </summary>
		private static readonly string MaxItemsPerWebResponseUrlParam = "&limit=" + MaxItemsPerWebResponse.ToString();
		
		/// <summary>
		/// The operations this store reports as supported through SupportedMethod.
		/// </summary>
		private static readonly DataStoreMethod[] SupportedMethodList
			= new DataStoreMethod[]
			{
				DataStoreMethod.CreateNewFile,
				DataStoreMethod.OpenFileForReading,
				DataStoreMethod.ReadAllFileMetadata,
				DataStoreMethod.ReadFileMetadata_ByNotBeforeDate,
				DataStoreMethod.ReadFileMetadata_ByFileIds,
				DataStoreMethod.ReadFileMetadata_ByEnumerableFileIds,
				DataStoreMethod.UpdateFileMetadata,
				DataStoreMethod.OpenFileForUpdating,
				DataStoreMethod.DeleteFile_byFileIds,
				DataStoreMethod.DeleteFile_byEnumerableFileIds,
				DataStoreMethod.DeleteAllFiles,
				DataStoreMethod.GetStorageSpace,
				DataStoreMethod.RetrieveFileChanges,
			};
		
		/// <summary>
		/// Adds the server-only fields needed later: where to download the content and which
		/// content type the file is stored under.
		/// </summary>
		private sealed class FunambolFileMetadata : FileMetadata
		{
			public string ContentDownloadUrl { get; set; }
			public string SystemContentType { get; set; }
			
			public override string ToString()
			{
				return base.ToString()
					+ "Content Download URL: " + ContentDownloadUrl + Environment.NewLine
					+ "SystemContentType: " + SystemContentType;
			}
		}
		
		/// <summary>
		/// Wraps a request so WebExceptions from sending or receiving become DataStore exceptions;
		/// other exception types pass through unchanged.
		/// </summary>
		private class HttpExceptionConverter
		{
			public HttpExceptionConverter(HttpWebRequest innerWebRequest)
			{
				InnerWebRequest = innerWebRequest;
			}
			
			public HttpWebRequest InnerWebRequest { get; private set; }
			
			public Stream GetRequestStream()
			{
				// The bare rethrow after the call is never reached, because
				// ConvertAndThrowException throws in each branch; it lets the method end without a
				// return value.
				try                              { return InnerWebRequest.GetRequestStream(); }
				catch (WebException e) { ConvertAndThrowException(e); throw; }
			}
			
			public WebResponse GetResponse()
			{
				try                              { return InnerWebRequest.GetResponse(); }
				catch (WebException e) { ConvertAndThrowException(e); throw; }
			}
			
			private void ConvertAndThrowException(WebException e)
			{
				// A 401 means bad credentials or an expired session; any other WebException,
				// including ones with no response, becomes DataStoreIOException.
				if (e.GetHttpResponseStatusCode() == 401)
					throw new DataStoreAuthorizationException("Either login name or password is invalid or the authenticated session has expired");
				else
					throw new DataStoreIOException("Server down or server busy", e);
			}
		}
		
		/// <summary>
		/// Reads the error state from a JSON reply body once, at construction, and throws on
		/// demand.
		/// </summary>
		private class FunambolExceptionConverter
		{
			/// <summary>
			/// This overload consumes and disposes the response, so the caller cannot read its body
			/// afterwards.
			/// </summary>
			public FunambolExceptionConverter(WebResponse response)
			{
				using (response)
				using (var responseStream = new StreamReader(response.GetResponseStream()))
					ExtractErrorInfoFromJsonString(responseStream.ReadToEnd());
			}
			
			public FunambolExceptionConverter(string jsonString)
			{
				ExtractErrorInfoFromJsonString(jsonString);
			}
			
			private void ExtractErrorInfoFromJsonString(string jsonString)
			{
				// A body that is not a JSON object makes JObject.Parse throw before any error code
				// is set.
				IDictionary<string, JToken> json = JObject.Parse(jsonString);

				// Any reply without an "error" key counts as success.
				if (json.ContainsKey("error"))
				{
					ErrorCode    = (string) json["error"]["code"];
					ErrorMessage = json["error"].ToString();
				}
				else
				{
					ErrorCode    = "success";
					ErrorMessage = string.Empty;
				}
			}
			
			/// <summary>
			/// MED-1007 becomes DataStoreInsufficientStorageSpaceException; any other code becomes
			/// DataStoreException carrying the error JSON text.
			/// </summary>
			public void ThrowExceptionIfErrorOccured()
			{
				if (ErrorCode != "success")
				{
					switch (ErrorCode)
					{
						case "MED-1007": throw new DataStoreInsufficientStorageSpaceException("Insufficient storage space");
						default        : throw new DataStoreException(ErrorMessage);
					}
				}
			}
			
			/// <summary>
			/// The map is keyed by error code; only MED-1005 is looked up, and its value must be a
			/// string array of ids.
			/// </summary>
			public void ThrowExceptionIfErrorOccuredWithExtraInfo(Dictionary<string, object> exceptionArgumentMap)
			{
				if (ErrorCode == "MED-1005")
					throw new DataStoreFileNotFoundException((string[]) exceptionArgumentMap["MED-1005"]);
				
				ThrowExceptionIfErrorOccured();
			}
			
			/// <summary>
			/// Listed error codes are ignored, and success is handled as usual.
			/// </summary>
			public void ThrowExceptionIfErrorOccuredExceptFor(params string[] ignoredException)
			{
				if (!ignoredException.Contains(ErrorCode))
					ThrowExceptionIfErrorOccured();
			}
			
			public string ErrorCode { get; private set; }
			private string ErrorMessage { get; set; }
		}
		
		/// <summary>
		/// Subtypes classed as pictures by GetSystemContentType; compared in lower case.
		/// </summary>
		private static readonly string[] recognizedImageType = new string[] { "gif","jfif","jif","jpe","jpeg","jpg","png" };
		
		/// <summary>
		/// Subtypes classed as videos; anything in neither list is stored as a plain file.
		/// </summary>
		private static readonly string[] recognizedVideoType = new string[] { "3g2","3gp","asf","avi","flv","m4u","m4v","mov","movie","mp2","mp4","mpa","mpe","mpeg","mpg","wmv" };
	}
}
