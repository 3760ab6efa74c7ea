using MqCenCore;
using System;
using System.Linq;
using System.Reflection;
using static MqUtilsNET.MqEventLog;
using static MqUtilsNET.MqFileUtils;
using System.IO;
using System.IO.Compression;
using static MqUtilsNET.VNString;
using MqUtilsNET;

namespace VNExtConnector
{
    /// <summary>
    /// Decide if the exported file needs to be uploaded and transfer it. 
    /// </summary>
    internal class ExtSystemFileTx
    {
        private const string DIR_LAST_TX = "LastTx";
        private const string UPLOAD_EXE = "upload.exe";
        ExtConnectorSettings _settings;
        /// <summary>
        /// When true, a successful upload moves the file out of the output folder, so it is no
        /// longer found there afterwards.
        /// </summary>
        public bool MoveToLastTxFolder{ get; set; } = true;
        string _transferQueuePath = "";
        string _uploadEXEPath = "";
        public ExtSystemFileTx(ExtConnectorSettings settings, string transferQueuePath)
        {
            this._transferQueuePath = transferQueuePath;
            this._settings = settings;
            this._uploadEXEPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
        }

        /// <summary>
        /// Coordinates the transfer to the destination server folder; false when the upload
        /// failed, and the file is then left where it was.
        /// </summary>
        public bool Transfer(string fileToTransfer, string uploadFolder)
        {
            bool isSuccess = false;
            try
            {
                if (!String.IsNullOrEmpty(fileToTransfer))
                {
                    MqEventLog.LogInformation($".{nameof(Transfer)}, Transfering the file:{fileToTransfer} to the folder {uploadFolder}", MqEventLog.EventLogLevel.Verbose);
                    // The upload folder and file name are URL encoded because the server reads
                    // them as ImpID and FN query parameters.
                    string url = _settings.VIZORURL + "?ImpID=" + MqCenUtils.URLEncode(uploadFolder) + "&FN=" +
                                MqCenUtils.URLEncode(Path.GetFileName(fileToTransfer));
                    // The arguments are in curl style: the file is sent as raw body bytes, and the
                    // path is quoted so spaces do not split it.
                    string uploadPars = "--data-binary \"@" + fileToTransfer + "\" \"" + url + "\"";
                    isSuccess = new VNProcess().RunCommand(SurroundQuote(Path.Combine(this._uploadEXEPath, UPLOAD_EXE)), uploadPars, true, false, 0);
                    // The file is moved only after a successful upload; a failed upload leaves it
                    // where it was.
                    if (isSuccess)
                    {
                        if (MoveToLastTxFolder)
                        {
                            // Move the file from the output to the LastTx folder to check future changes.
                            string folderLastTx = Path.Combine(this._transferQueuePath, DIR_LAST_TX);
                            if (!Directory.Exists(folderLastTx))
                            {
                                Directory.CreateDirectory(folderLastTx);
                            }
                            // A file of the same name already in LastTx, such as a CSV file that
                            // Prepare does not clear, is replaced.
                            File.Move(fileToTransfer, Path.Combine(folderLastTx, Path.GetFileName(fileToTransfer)), true);
                        }
                    }
                    else
                    {
                        MqEventLog.LogWarning($".{nameof(Transfer)}, The upload of the file {fileToTransfer} to the folder {uploadFolder} failed.");
                    }
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
            return isSuccess;
        }

        /// <summary>
        /// Empties LastTx of top-level XML files before a run, so the moves in Transfer do not
        /// collide with files left over.
        /// </summary>
        public void Prepare()
        {
            try
            {
                string folderLastTx = Path.Combine(this._transferQueuePath, DIR_LAST_TX);
                if (Directory.Exists(folderLastTx))
                {
                    MqFileUtils.DeleteFiles(folderLastTx, "*.xml", SearchOption.TopDirectoryOnly);
                }

            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }
    }
}
