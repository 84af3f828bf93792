/*
 * Keeps an in-memory list of file records for one cloud folder, loaded from a tab-separated cache
 * file and reconciled against the cloud listing. Callers are expected to run InitializeIMList,
 * then Refresh, then Flush, as Resync does. Refresh builds the list of records with status New or
 * Downloaded, and GetNextFile and GetSelectedFiles walk it one file per call, each with its own
 * counter. The download and delete methods set a record's status to Downloaded or Deleted, and
 * Flush writes back only those records, so New records are found again by the next Refresh.
 * Failures are written with a timestamp to a log file under the data path.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using System.IO;

using System.Windows;
using Application = System.Windows.Forms.Application;

using AltaZa.DataStore;
using AltaZa.DataStore.OwnCloud;

using System.Runtime.InteropServices;
using System.Linq;

namespace SodaBox {
    /// <summary>
    /// FileListCacheStore stores the information on the application's working directory. 
    /// Information includes the latest list of the new file and the metadata.
    /// The file is stored in the cache folder.
    /// FileListCacheStore should be updated when the file is added or deleted by user or the application.
    /// </summary>
    public class FileListCacheStore {
        // keep a copy of content from cache file in meomory
        private List<FileStatusData> _IMList;

        // path of the cache file and the folder that holds it.
        private string _cacheFilePath;
        /// <summary>
        /// Only set once InitializeIMList runs, so Flush relies on _IMList being null until then.
        /// </summary>
        private string _cacheFolderPath;

        // the current processing spot point of the new file list
        private int _newFileListCounter;

        // the current processing spot point of the selected file list
        private int _selectedFileListCounter;

        // this is a subset of _IMlist that contains the new file without the meta data.
        private List<FileStatusData> _newFileList;

        // error log file path
        private string _errorLogPath;

        /// <summary>
        /// Only the logs folder is created here; the cache folder is created lazily by Flush. Paths
        /// are joined by plain concatenation, so a dataPath ending in a separator yields a doubled
        /// separator.
        /// </summary>
        public FileListCacheStore(string dataPath) {
            _IMList = null;
            _newFileList = null;

            _errorLogPath = dataPath + Path.DirectorySeparatorChar + "logs" + Path.DirectorySeparatorChar + "error.log";
            _cacheFolderPath = dataPath + Path.DirectorySeparatorChar + "cache";
            Directory.CreateDirectory(dataPath + Path.DirectorySeparatorChar + "logs");
        }

        ///<summary>
        ///Populate the in-memory list (_IMList) with content inside the cache file.
        ///</summary>
        public void InitializeIMList(string cacheFileName) {
            try {
                // The cache path is fixed here and reused by every later Flush, so switching cache
                // files requires calling this method again.
                _cacheFilePath = _cacheFolderPath + Path.DirectorySeparatorChar + cacheFileName;
                _IMList = new List<FileStatusData>();
                if (File.Exists(_cacheFilePath)) {
                    using (StreamReader cacheReader = new StreamReader(_cacheFilePath)) {
                        string line;
                        string fileId;
                        string filename;
                        string status;

                        int pos;
                        int newPos;

                        // Each line has the form id, tab, name, tab, status; for example
                        // "abc\tfoo.txt\tDownloaded" yields fileId "abc", filename "foo.txt" and
                        // status "Downloaded".
                        while (cacheReader.Peek() >= 0) {
                            pos = 0;

                            line = cacheReader.ReadLine();

                            newPos = line.IndexOf('\t', pos);
                            // With pos at 0, newPos doubles as the length, so this takes
                            // everything before the first tab.
                            fileId = line.Substring(pos, newPos);
                            pos = newPos + 1;

                            newPos = line.IndexOf('\t', pos + 1);
                            filename = line.Substring(pos, newPos - pos);
                            pos = newPos + 1;

                            // The status is the rest of the line after the second tab.
                            status = line.Substring(pos);

                            // Initialized file status does not have metadata dependency
                            FileStatusData statusData = new FileStatusData(fileId, filename, status);
                            _IMList.Add(statusData);
                        }
                    }

                }
            }catch (ArgumentOutOfRangeException) {
                // A line with a missing tab makes IndexOf return -1 and Substring throw, which
                // lands here: the whole cache is discarded and its file deleted, not just the bad
                // line. Other exceptions, such as I/O errors, are not caught.
                _IMList = new List<FileStatusData>();
                if (File.Exists(_cacheFilePath)) {
                    File.Delete(_cacheFilePath);
                }
            }
        }

        ///<summary>
        ///1. Read the folder content from the cloud.
        ///2. If the file is found in the cache, mark it as checked and attach the metadata.
        ///3. If the file is not found in the cache, add it to the list with the status New.
        ///4. Remove the files that no longer exist on the cloud.
        ///5. Build the new file list from the files marked New or Downloaded.
        ///</summary>
        public void Refresh(DataStore cloudStore, string folderId) {
            // Resetting the counter and list here means a walk through GetNextFile starts from the
            // first file after every refresh.
            _newFileListCounter = 0;
            _newFileList = new List<FileStatusData>();
            // An empty folder id clears all records, leaving an empty new file list.
            if (string.IsNullOrEmpty(folderId)) {
                _IMList.Clear();
                return;
            }

            int index;
            // Both casts throw InvalidCastException if the store does not implement these
            // interfaces.
            IFolderAware folderAwareCloudStore = (IFolderAware)cloudStore;
            ISharable sharableCloudStore = (ISharable)cloudStore;

            IEnumerable<FileMetadata> cloudContent = folderAwareCloudStore.ReadFolderContent(folderId, ResourceType.File);
            string sender;
            FileStatusData entry;

            foreach (FileMetadata metaData in cloudContent) {
                sender = null;
                // Ids are matched ignoring case, so a cached id and a cloud id that differ only in
                // case count as the same file.
                index = _IMList.FindIndex(statusData => statusData.FileId.Equals(metaData.FileId, StringComparison.InvariantCultureIgnoreCase));
                if (index > -1) {
                    _IMList[index].HasChecked = true;
                    _IMList[index].Metadata = metaData;
                    _IMList[index].Sender = sender;
                } else {
                    // the file is not in the cache yet, add it as a new file.
                    entry = new FileStatusData(metaData.FileId, metaData.Name, "New");
                    // Every id present in the cloud listing ends up with HasChecked true, so it
                    // survives the RemoveAll below.
                    entry.HasChecked = true;
                    entry.Metadata = metaData;
                    entry.Sender = sender;
                    _IMList.Add(entry);
                }
            }

            // after the refresh, delete the remaining entries if the user don't have access to the file anymore.
            _IMList.RemoveAll(statusData => !statusData.HasChecked);

            // update a new file list
            _newFileList = _IMList.FindAll(statusData => (statusData.Status.Equals("New", StringComparison.InvariantCultureIgnoreCase) || statusData.Status.Equals("Downloaded", StringComparison.InvariantCultureIgnoreCase)));
        }

        ///<summary>
        ///write the file list to the cache file.
        ///Only the deleted and downloaded files are written.
        ///</summary>
        public void Flush() {
            // Returns without writing if InitializeIMList has never run.
            if (_IMList == null) {
                return;
            }

            if (!Directory.Exists(_cacheFolderPath)) {
                Directory.CreateDirectory(_cacheFolderPath);
            }

            // overwrite the cache file with the deleted and downloaded entries.
            List<FileStatusData> updatedList = _IMList.FindAll(statusData => (statusData.Status.Equals("Deleted") || statusData.Status.Equals("Downloaded")));
            StringBuilder sb = new StringBuilder();
            foreach (FileStatusData statusData in updatedList) {
                sb.Append(statusData.FileId + "\t" + statusData.Name + "\t" + statusData.Status + "\n");
            }

            // Passing false truncates the file, so the cache always mirrors the current list
            // rather than growing.
            using (StreamWriter cacheWriter = new StreamWriter(_cacheFilePath, false)) {
                cacheWriter.Write(sb.ToString());
            }
        }

        ///<summary>
        ///get the next new file from the new list.
        ///1. Take the next file of the new file list.
        ///* Download the file, renaming it if the name is already taken.
        ///* If the file is not to be preserved, delete it on the cloud.
        ///* return the file name and status
        ///</summary>
        public void GetNextFile(DataStore cloudStore, IFolderAware folderAwareCloudStore, string destination, bool toPreserve, string username, ref string status, ref string fileName) {
            // fileName is set to null both here and when the list is exhausted, which is how the
            // caller knows to stop.
            if (_newFileList == null) {
                fileName = null;
                return;
            }
            if (_newFileListCounter < _newFileList.Count) {
                FileStatusData statusData = _newFileList[_newFileListCounter];
                // Only the part after the last forward or back slash is used to build the local
                // path; the full Name is then returned to the caller.
                fileName = statusData.Name.Substring(statusData.Name.LastIndexOfAny(new[] { '/', '\\' }) + 1);
                string filePath = destination + Path.DirectorySeparatorChar + fileName;
                // The counter is advanced before the download, so a failed file is skipped on the
                // next call rather than retried.
                filePath = renameFile(filePath);
                fileName = statusData.Name;
                _newFileListCounter++;
                try {
                    using (Stream sourceStream = cloudStore.OpenFileForReading(statusData.FileId)) {
                        // The path is checked again after the stream opens, in case a file with
                        // that name appeared meanwhile; CreateNew throws if the path is taken.
                        if (File.Exists(filePath)) {
                            filePath = renameFile(filePath);
                        }
                        using (FileStream destinationFileStream = new FileStream(filePath, FileMode.CreateNew)) {
                            byte[] buffer = new byte[4096];
                            int streamLength = 0;

                            int n;
                            while ((n = sourceStream.Read(buffer, 0, buffer.Length)) > 0) {
                                destinationFileStream.Write(buffer, 0, n);
                                streamLength += n;
                            }
                        }
                    }

                    // When the file is preserved its record status is left unchanged here, unlike
                    // GetSelectedFiles, which marks it Downloaded.
                    if (!toPreserve) {
                        folderAwareCloudStore.DeleteFileOrFolder(statusData.FileId);
                        int index = _IMList.FindIndex(entry => entry.FileId.Equals(statusData.FileId, StringComparison.InvariantCultureIgnoreCase));
                        _IMList[index].Status = "Deleted";
                    }
                    status = "success";
                } catch (DataStoreFileNotFoundException) {
                    // A file missing on the cloud is marked Deleted so Flush records it and it is
                    // not offered again.
                    int index = _IMList.FindIndex(entry => entry.FileId.Equals(statusData.FileId, StringComparison.InvariantCultureIgnoreCase));
                    _IMList[index].Status = "Deleted";
                    status = "missing";
                } catch (DataStoreIOException ex) {
                    status = "failed";
                    WriteToErrorLog(ex.ToString());
                } catch (Exception ex) {
                    status = "failed";
                    WriteToErrorLog(ex.ToString());
                }
            } else {
                fileName = null;
            }
        }

        /// <summary>
        /// Must be called before a new walk through a selected list with GetSelectedFiles.
        /// </summary>
        public void ResetSelectedListCounter() {
            _selectedFileListCounter = 0;
        }

        ///<summary>
        ///Download the file from the cloud with cloudstore and destination
        ///</summary>
        public void downloadFile(DataStore cloudStore, string destination, string fileId, ref string status, ref string errorMessage) {
            // With an empty id nothing happens, and status and errorMessage are left unchanged.
            if (string.IsNullOrEmpty(fileId)) {
                return;
            }
            try {
                using (Stream sourceStream = cloudStore.OpenFileForReading(fileId)) {
                    // Unlike GetNextFile, an existing file at destination is replaced rather than
                    // renamed.
                    if (File.Exists(destination)) {
                        File.Delete(destination);
                    }

                    using (FileStream destinationFileStream = new FileStream(destination, FileMode.CreateNew)) {
                        byte[] buffer = new byte[4096];
                        int streamLength = 0;

                        int n;
                        while ((n = sourceStream.Read(buffer, 0, buffer.Length)) > 0) {
                            destinationFileStream.Write(buffer, 0, n);
                            streamLength += n;
                        }
                    }
                }
                // The record is marked Downloaded only after the copy finishes, so a failure
                // partway through leaves its status unchanged.
                int index = _IMList.FindIndex(entry => entry.FileId.Equals(fileId, StringComparison.InvariantCultureIgnoreCase));
                _IMList[index].Status = "Downloaded";
                status = "success";
            } catch (DataStoreFileNotFoundException ex) {
                int index = _IMList.FindIndex(entry => entry.FileId.Equals(fileId, StringComparison.InvariantCultureIgnoreCase));
                _IMList[index].Status = "Deleted";
                status = "missing";
                WriteToErrorLog(ex.ToString());
            } catch (DataStoreAuthorizationException ex) {
                status = "failed";
                errorMessage = "Authenticated session has expired. Please try again.";
                WriteToErrorLog(ex.ToString());
            } catch (DataStoreIOException ex) {
                status = "failed";
                errorMessage = "Unable to connect to server. Please try again later.";
                WriteToErrorLog(ex.ToString());
            } catch (Exception ex) {
                status = "failed";
                errorMessage = "Unknown error: " + ex.ToString();
                // When the exception text contains both phrases, the generic message is replaced
                // with a timeout hint; the full text is still logged.
                if (ex.ToString().Contains("The request was aborted:") && ex.ToString().Contains("The request was canceled.")) {
                    errorMessage = "Network timed out. Try again later.";
                }
                WriteToErrorLog(ex.ToString());
            }
        }

        ///<summary>
        ///Download the items the list and delete the files in the cloud.
        ///</summary>
        public void GetSelectedFiles(DataStore cloudStore, IFolderAware folderAwareCloudStore, string destination, bool toPreserve, List<string> selectedList, string username, ref string status, ref string fileName, ref string errorMessage) {
            // selectedList holds file ids. The id is looked up in _newFileList, so Refresh must
            // have run.
            if (_selectedFileListCounter < selectedList.Count) {
                string fileId = selectedList[_selectedFileListCounter];
                FileStatusData statusData = _newFileList.Find(entry => entry.FileId.Equals(fileId, StringComparison.InvariantCultureIgnoreCase));
                // An unknown id still advances the counter so the walk can continue; status and
                // fileName are left unchanged, and only errorMessage reports it.
                if (statusData == null) {
                    _selectedFileListCounter++;

                    errorMessage = fileId + "no longer exists.";
                    return;
                }
                fileName = statusData.Name.Substring(statusData.Name.LastIndexOfAny(new[] { '/', '\\' }) + 1);   //filePath structure includes the file name already.
                string filePath = destination + Path.DirectorySeparatorChar + fileName;
                filePath = renameFile(filePath);
                fileName = statusData.Name;
                _selectedFileListCounter++;
                try {
                    using (Stream sourceStream = cloudStore.OpenFileForReading(statusData.FileId)) {
                        if (File.Exists(filePath)) {
                            filePath = renameFile(filePath);
                        }
                        using (FileStream destinationFileStream = new FileStream(filePath, FileMode.CreateNew)) {
                            byte[] buffer = new byte[4096];
                            int streamLength = 0;

                            int n;
                            while ((n = sourceStream.Read(buffer, 0, buffer.Length)) > 0) {
                                destinationFileStream.Write(buffer, 0, n);
                                streamLength += n;
                            }
                        }
                    }

                    // If more than one sharing entry exists, only the entry whose party name
                    // matches username, ignoring case, has sharing disabled, and the file stays on
                    // the cloud for the others. Otherwise the file itself is deleted. Either way
                    // the record is marked Deleted.
                    if (!toPreserve) {
                        ISharable sharableCloudStore = (ISharable)cloudStore;
                        List<SharingFileOrFolderInfo> sharingInfo = sharableCloudStore.ReadSharedFileOrFolderInfo(statusData.FileId).ToList();

                        if (sharingInfo.Count > 1) {
                            SharingFileOrFolderInfo userSharingInfo = sharingInfo.Find(fileUserSharingInfo => fileUserSharingInfo.SharingPartyInfo.SharingPartyName.Equals(username, StringComparison.InvariantCultureIgnoreCase));
                            sharableCloudStore.DisableFileOrFolderSharing(statusData.FileId, userSharingInfo.SharingPartyInfo);
                        } else {
                            folderAwareCloudStore.DeleteFileOrFolder(statusData.FileId);
                        }
                        int index = _IMList.FindIndex(entry => entry.FileId.Equals(statusData.FileId, StringComparison.InvariantCultureIgnoreCase));
                        _IMList[index].Status = "Deleted";
                    } else {
                        int index = _IMList.FindIndex(entry => entry.FileId.Equals(statusData.FileId, StringComparison.InvariantCultureIgnoreCase));
                        // A preserved file is marked Downloaded so Flush records it.
                        _IMList[index].Status = "Downloaded";
                    }
                    status = "success";
                } catch (DataStoreFileNotFoundException ex) {
                    int index = _IMList.FindIndex(entry => entry.FileId.Equals(statusData.FileId, StringComparison.InvariantCultureIgnoreCase));
                    _IMList[index].Status = "Deleted";
                    status = "missing";
                    WriteToErrorLog(ex.ToString());
                } catch (DataStoreAuthorizationException ex) {
                    status = "failed";
                    errorMessage = "Authenticated session has expired. Please try again.";
                    WriteToErrorLog(ex.ToString());
                } catch (DataStoreIOException ex) {
                    status = "failed";
                    errorMessage = "Unable to connect to server. Please try again later.";
                    WriteToErrorLog(ex.ToString());
                } catch (Exception ex) {
                    status = "failed";
                    errorMessage = "Unknown error: " + ex.ToString();
                    WriteToErrorLog(ex.ToString());
                }
            } else {
                fileName = null;
            }
        }

        ///<summary>
        ///Delete the selected files on the cloud and mark them as deleted.
        ///</summary>
        public void DeleteFiles(IFolderAware folderAwareCloudStore, List<string> selectedList, ref string errorMessage) {
            if (selectedList == null) {
                return;
            }

            // No exception is caught in this loop, so a failing delete stops it before Flush, and
            // the earlier status changes stay only in memory.
            for (int i = 0; i < selectedList.Count; i++) {
                folderAwareCloudStore.DeleteFileOrFolder(selectedList[i]);
                int index = _IMList.FindIndex(entry => entry.FileId.Equals(selectedList[i], StringComparison.InvariantCultureIgnoreCase));
                _IMList[index].Status = "Deleted";
            }

            Flush();
        }

        /// <summary>
        /// Same as DeleteFiles, but it also removes the local copy in storeFolder, whose name comes
        /// from Operations.fileIdtoFileName. File.Delete does not throw when that file is absent.
        /// </summary>
        public void DeleteCloudFiles(IFolderAware folderAwareCloudStore, List<string> selectedList, string storeFolder, ref string errorMessage) {
            if (selectedList == null) {
                return;
            }

            for (int i = 0; i < selectedList.Count; i++) {
                string fileId = selectedList[i];
                folderAwareCloudStore.DeleteFileOrFolder(fileId);
                int index = _IMList.FindIndex(entry => entry.FileId.Equals(fileId, StringComparison.InvariantCultureIgnoreCase));
                _IMList[index].Status = "Deleted";
                string filePath = storeFolder + Path.DirectorySeparatorChar + Operations.fileIdtoFileName(fileId);
                File.Delete(filePath);
            }

            Flush();
        }

        ///<summary>
        ///Write the string into the log file with time stamp.
        ///</summary>
        public void WriteToErrorLog(string errorMessage) {
            // The timestamp is year-month-day and 24-hour time, followed by a tab and the message,
            // one entry per line.
            string time = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");

            // Both branches write the same line: the first appends to an existing log, the second
            // creates the log file.
            if (File.Exists(_errorLogPath)) {
                using (StreamWriter logWriter = File.AppendText(_errorLogPath)) {
                    logWriter.WriteLine(time + '\t' + errorMessage);
                }
            } else {
                using (StreamWriter logWriter = new StreamWriter(_errorLogPath)) {
                    logWriter.WriteLine(time + '\t' + errorMessage);
                }
            }
        }

        ///<summary>
        ///Refresh the with server again to make sure everything is up to date.
        ///</summary>
        public void Resync(string cacheFileName, DataStore cloudStore, string folderId) {
            InitializeIMList(cacheFileName);

            Refresh(cloudStore, folderId);

            Flush();
        }

        /// <summary>
        /// Same sequence as Resync, but it returns _newFileList itself, which the next Refresh
        /// replaces with a new list.
        /// </summary>
        public List<FileStatusData> GUIResync(string cacheFileName, DataStore cloudStore, string folderId) {
            InitializeIMList(cacheFileName);

            Refresh(cloudStore, folderId);

            Flush();
            return _newFileList;
        }

        ///<summary>
        ///If the file name is duplicate, add an index at the end of the file name.
        ///</summary>
        public string renameFile(string filePath) {
            // A path that is free is returned unchanged.
            if (!File.Exists(filePath)) {
                return filePath;
            }

            string modifiedPath = "";
            int index = 1;
            string fileName = filePath.Substring(filePath.LastIndexOf(Path.DirectorySeparatorChar) + 1);
            string folderPath = filePath.Substring(0, filePath.LastIndexOf(Path.DirectorySeparatorChar) + 1);
            string extension = "";
            string plfString = "";
            // A dot at position 0, as in ".hidden", is not treated as an extension, so the whole
            // name is the base and the result is ".hidden-(1)".
            if (fileName.LastIndexOf('.') > 0) {
                extension = fileName.Substring(fileName.LastIndexOf('.'));
                fileName = fileName.Substring(0, fileName.LastIndexOf('.'));
            }
            // For a .plf file with an inner dot, that inner part is also kept after the suffix:
            // "a.b.plf" becomes "a-(1).b.plf".
            if (extension.Equals(".plf", StringComparison.InvariantCultureIgnoreCase) && fileName.LastIndexOf('.') > 0) {
                plfString = fileName.Substring(fileName.LastIndexOf('.'));
                fileName = fileName.Substring(0, fileName.LastIndexOf('.'));
            }
            // A name already ending in "-(n)" has that suffix stripped first. For example,
            // "report-(1).txt" becomes base "report", and if "report-(1).txt" exists the loop
            // moves on to "report-(2).txt".
            if (fileName.LastIndexOf(')') == fileName.Length - 1 && fileName.LastIndexOf('-') == fileName.LastIndexOf('(') - 1) {
                fileName = fileName.Substring(0, fileName.LastIndexOf('-'));
            }

            modifiedPath = folderPath + fileName + string.Format("-({0})", index) + plfString + extension;

            // The index counts up from 1 until a free name is found, so "x.txt" becomes
            // "x-(1).txt", or "x-(2).txt" if that is taken too.
            while (File.Exists(modifiedPath)) {
                index++;

                modifiedPath = folderPath + fileName + string.Format("-({0})", index) + plfString + extension;
            }

            return modifiedPath;
        }
    }

    /// <summary>
    /// Declared with ComImport and an IUnknown layout, so calls are mapped by slot position: the
    /// methods must keep this order, and their signatures must match the native interface with this
    /// GUID.
    /// </summary>
    [ComImportAttribute()]
    [GuidAttribute("3D8B0590-F691-11d2-8EA9-006097DF5BD4")]
    [InterfaceTypeAttribute(ComInterfaceType.InterfaceIsIUnknown)]
    interface IAsyncOperation {
        /// <summary>
        /// The integer parameters carry Boolean values as 0 or nonzero.
        /// </summary>
        void SetAsyncMode([InAttribute()] int fDoOpAsync);

        void GetAsyncMode([OutAttribute()] out int pfIsOpAsync);

        void StartOperation([InAttribute()] System.Runtime.InteropServices.ComTypes.IBindCtx pbcReserved);

        void InOperation([OutAttribute()] out int pfInAsyncOp);

        /// <summary>
        /// Passes an HRESULT and an effects value back to the native object when an operation
        /// finishes.
        /// </summary>
        void EndOperation([InAttribute()] int hResult, [InAttribute()] System.Runtime.InteropServices.ComTypes.IBindCtx pbcReserved, [InAttribute()] uint dwEffects);
    }
}
