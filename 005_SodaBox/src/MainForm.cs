using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using AltaZa.DataStore;
using AltaZa.DataStore.OwnCloud;

namespace SodaBox
{
    /// <summary>
    /// Lists the new files shared with the user (the files of the "Shared" folder), downloads
    /// them, decrypts what is encrypted, deletes them, and encrypts local files for the
    /// certificate given at login. Closing the window logs out.
    /// </summary>
    public class MainForm : Form
    {
        private readonly DataStore _cloudStore;
        private readonly IFolderAware _folderAwareCloudStore;
        private readonly OwnCloudAuthenticator _authenticator;
        private readonly string _username, _pfxPath, _pfxPassword, _certPath;

        private readonly FileListCacheStore _fileListCacheStore;
        private readonly Operations _operations = new Operations();
        private readonly string _cacheFileName;

        private readonly ListView _fileList = new ListView { View = View.Details, CheckBoxes = true, FullRowSelect = true, Dock = DockStyle.Fill };
        private readonly TextBox _destinationBox = new TextBox { Width = 400 };
        private readonly CheckBox _keepCopyBox = new CheckBox { Text = "Keep a copy on the server", AutoSize = true };

        public MainForm(DataStore cloudStore, string username, string password, string url, string pfxPath,
            string certPath, string pfxPassword, OwnCloudAuthenticator authenticator)
        {
            _cloudStore = cloudStore;
            _folderAwareCloudStore = (IFolderAware)cloudStore;
            _authenticator = authenticator;
            _username = username;
            _pfxPath = pfxPath;
            _pfxPassword = pfxPassword;
            _certPath = certPath;

            // The same data folder as Operations, which keeps the error log there.
            string dataPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SodaBox");
            _fileListCacheStore = new FileListCacheStore(dataPath);
            _cacheFileName = username + ".cache";

            Text = "SodaBox - " + username + " at " + url;
            Width = 800;
            Height = 500;
            _destinationBox.Text = Environment.GetFolderPath(Environment.SpecialFolder.Personal);

            _fileList.Columns.Add("Name", 300);
            _fileList.Columns.Add("Size", 80, HorizontalAlignment.Right);
            _fileList.Columns.Add("Modified", 150);
            _fileList.Columns.Add("Status", 100);

            var destinationPanel = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true };
            destinationPanel.Controls.Add(new Label { Text = "Destination folder", AutoSize = true, Anchor = AnchorStyles.Left });
            destinationPanel.Controls.Add(_destinationBox);
            destinationPanel.Controls.Add(NewButton("Browse...", BrowseDestination));
            destinationPanel.Controls.Add(_keepCopyBox);

            var buttonPanel = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true };
            buttonPanel.Controls.Add(NewButton("Refresh", delegate { RefreshFileList(); }));
            buttonPanel.Controls.Add(NewButton("Download", delegate { DownloadSelectedFiles(); }));
            buttonPanel.Controls.Add(NewButton("Download all", delegate { DownloadAllFiles(); }));
            buttonPanel.Controls.Add(NewButton("Delete", delegate { DeleteSelectedFiles(); }));
            buttonPanel.Controls.Add(NewButton("Encrypt...", delegate { EncryptFile(); }));

            Controls.Add(_fileList);
            Controls.Add(destinationPanel);
            Controls.Add(buttonPanel);

            Load += delegate { RefreshFileList(); };
        }

        private static Button NewButton(string text, EventHandler click)
        {
            var button = new Button { Text = text, AutoSize = true };
            button.Click += click;
            return button;
        }

        /// <summary>
        /// Logs out; a failed logout is only written to the error log.
        /// </summary>
        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            try
            {
                _authenticator.Dispose();
            }
            catch (Exception ex)
            {
                _operations.WriteToErrorLog(ex.ToString());
            }
            base.OnFormClosed(e);
        }

        /// <summary>
        /// The id of the "Shared" folder of the root, where the files shared with the user are; null
        /// when nothing is shared.
        /// </summary>
        private string FindSharedFolderId()
        {
            var shared = _folderAwareCloudStore.ReadRootFolderContent(ResourceType.Folder)
                .FirstOrDefault(folder => folder.Name == "/Shared");
            return shared == null ? null : shared.FileId;
        }

        private void RefreshFileList()
        {
            _fileList.Items.Clear();
            try
            {
                foreach (FileStatusData statusData in _fileListCacheStore.GUIResync(_cacheFileName, _cloudStore, FindSharedFolderId()))
                {
                    var item = new ListViewItem(statusData.Name.Substring(statusData.Name.LastIndexOf('/') + 1)) { Tag = statusData };
                    item.SubItems.Add(statusData.Metadata.SizeInBytes.ToString());
                    item.SubItems.Add(statusData.Metadata.ServerSideModificationDateInLocalTime.ToString("yyyy-MM-dd HH:mm"));
                    item.SubItems.Add(statusData.Status);
                    _fileList.Items.Add(item);
                }
            }
            catch (Exception ex)
            {
                ShowError(ex);
            }
        }

        private List<string> CheckedFileIds()
        {
            return _fileList.CheckedItems.Cast<ListViewItem>().Select(item => ((FileStatusData)item.Tag).FileId).ToList();
        }

        private void DownloadSelectedFiles()
        {
            var selectedIds = CheckedFileIds();
            string destination = _destinationBox.Text;
            string fileName = string.Empty;
            var report = new StringBuilder();
            try
            {
                _fileListCacheStore.ResetSelectedListCounter();
                while (fileName != null)
                {
                    string status = null, errorMessage = null;
                    var filesBefore = Directory.GetFiles(destination);
                    _fileListCacheStore.GetSelectedFiles(_cloudStore, _folderAwareCloudStore, destination, _keepCopyBox.Checked,
                        selectedIds, _username, ref status, ref fileName, ref errorMessage);
                    // Without a status the id was no longer in the list and only errorMessage is set.
                    if (fileName != null && status != null)
                    {
                        report.AppendLine(HandleDownloadedFile(fileName, status, filesBefore, destination));
                    }
                    if (errorMessage != null)
                    {
                        report.AppendLine(errorMessage);
                    }
                }
            }
            catch (Exception ex)
            {
                ShowError(ex);
            }
            FinishDownloads(report);
        }

        private void DownloadAllFiles()
        {
            string destination = _destinationBox.Text;
            string fileName = string.Empty;
            var report = new StringBuilder();
            try
            {
                _fileListCacheStore.Resync(_cacheFileName, _cloudStore, FindSharedFolderId());
                while (fileName != null)
                {
                    string status = null;
                    var filesBefore = Directory.GetFiles(destination);
                    _fileListCacheStore.GetNextFile(_cloudStore, _folderAwareCloudStore, destination, _keepCopyBox.Checked,
                        _username, ref status, ref fileName);
                    if (fileName != null)
                    {
                        report.AppendLine(HandleDownloadedFile(fileName, status, filesBefore, destination));
                    }
                }
            }
            catch (Exception ex)
            {
                ShowError(ex);
            }
            FinishDownloads(report);
        }

        /// <summary>
        /// Decrypts the downloaded file when it is a .plf or .p7 file: the signature is verified,
        /// the signer's certificate saved beside it, and the plaintext takes the name without that
        /// extension. Returns the file's line of the report.
        /// </summary>
        private string HandleDownloadedFile(string fileName, string status, string[] filesBefore, string destination)
        {
            string downloadedPath = Directory.GetFiles(destination).Except(filesBefore).FirstOrDefault();
            if (status != "success" || downloadedPath == null)
            {
                return fileName + ": " + status;
            }
            string extension = Path.GetExtension(downloadedPath);
            if (!extension.Equals(".plf", StringComparison.InvariantCultureIgnoreCase)
                && !extension.Equals(".p7", StringComparison.InvariantCultureIgnoreCase))
            {
                return fileName + ": " + status;
            }
            try
            {
                string plainPath = _operations.renameFile(downloadedPath.Substring(0, downloadedPath.Length - extension.Length));
                // decrypt returns false, and writes no plaintext, when the content's hash or
                // signature does not match.
                bool decrypted = _operations.decrypt(downloadedPath, _pfxPath, _pfxPassword, null, null, null, plainPath, true, true);
                return fileName + ": " + (decrypted ? status : "failed - the hash or signature does not match");
            }
            catch (Exception ex)
            {
                _operations.WriteToErrorLog(ex.ToString());
                return fileName + ": failed - " + ex.Message;
            }
        }

        /// <summary>
        /// Saves the new states to the cache file, lists again and shows the status of each file
        /// handled (success, missing or failed).
        /// </summary>
        private void FinishDownloads(StringBuilder report)
        {
            _fileListCacheStore.Flush();
            RefreshFileList();
            if (report.Length > 0)
            {
                MessageBox.Show(this, report.ToString(), "SodaBox");
            }
        }

        private void DeleteSelectedFiles()
        {
            string errorMessage = null;
            try
            {
                _fileListCacheStore.DeleteFiles(_folderAwareCloudStore, CheckedFileIds(), ref errorMessage);
            }
            catch (Exception ex)
            {
                ShowError(ex);
            }
            RefreshFileList();
        }

        private void EncryptFile()
        {
            using (var dialog = new OpenFileDialog())
            {
                if (dialog.ShowDialog(this) != DialogResult.OK)
                {
                    return;
                }
                try
                {
                    _operations.encryptFile(dialog.FileName, _pfxPath, _pfxPassword, _certPath, dialog.FileName + ".plf");
                    MessageBox.Show(this, "Encrypted to " + dialog.FileName + ".plf", "SodaBox");
                }
                catch (Exception ex)
                {
                    ShowError(ex);
                }
            }
        }

        private void BrowseDestination(object sender, EventArgs e)
        {
            using (var dialog = new FolderBrowserDialog { SelectedPath = _destinationBox.Text })
            {
                if (dialog.ShowDialog(this) == DialogResult.OK)
                {
                    _destinationBox.Text = dialog.SelectedPath;
                }
            }
        }

        /// <summary>
        /// Writes the error to the error log and shows the message.
        /// </summary>
        private void ShowError(Exception ex)
        {
            _operations.WriteToErrorLog(ex.ToString());
            MessageBox.Show(this, ex.Message, "SodaBox", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }
}
