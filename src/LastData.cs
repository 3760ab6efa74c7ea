/*
 * Maps an export file path to its copy in a "last" subfolder beside it. It reads that copy as a
 * DataSet, choosing CSV or ADO XML by extension, and replaces it by moving in a new file. A static
 * helper deletes last XML files by base name.
 */
using MqUtilsNET;
using System;
using System.Data;
using System.IO;

namespace VNExtConnector
{
    /// <summary>
    /// Encapsulates the logic of where the last data file us on the folder structure.
    /// </summary>
    internal class LastData
    {
        public string File { get; set; }
        public string Folder { get; set; }
        private const string LAST_DIR = "last";
        public const string LastFolderFilter = ""; // As a base name, every XML file in the last folder.
        public LastData(string baseFilePath)
        {
            this.SetLastDataFile(baseFilePath);
        }
        private void SetLastDataFile(string baseFilePath)
        {
            this.SetLastDataFolder(baseFilePath);
            // For example out/items.xml maps to out/last/items.xml.
            this.File = Path.Combine(this.Folder, Path.GetFileName(baseFilePath));
        }
        private void SetLastDataFolder(string baseFilePath)
        {
            this.Folder = Path.Combine(Path.GetDirectoryName(baseFilePath), LAST_DIR);
        }

        /// <summary>
        /// Returns null when no last file exists; only the lowercase ".csv" ending selects the CSV
        /// reader.
        /// </summary>
        public DataSet Get()
        {
            DataSet ds = null;
            if (System.IO.File.Exists(this.File))
            {
                if(this.File.EndsWith(".csv"))
                {
                   ds = CSV.CSVFileToDataSet(this.File, true).DataSet; 
                }
                else
                {
                    ds = XML.XMLADOFileToDataSet(this.File);
                }
            }
            return ds;
        }
        /// <summary>
        /// Moves fromFile, so it no longer exists afterwards; the old last file is deleted first
        /// because the move does not overwrite.
        /// </summary>
        public void Create(string fromFile)
        {
            if (Directory.Exists(this.Folder) == false)
            {
                Directory.CreateDirectory(this.Folder);
            }
            if (System.IO.File.Exists(this.File))
            {
                System.IO.File.Delete(this.File);
            }
            System.IO.File.Move(fromFile, this.File);
        }

        /// <summary>
        /// Deletes baseFileName*.xml in outputPath/last; a null name does nothing, and errors are
        /// logged, not thrown.
        /// </summary>
        public static void DeleteFiles(string outputPath, string baseFileName)
        {
            try
            {
                if (baseFileName != null)
                {
                    string folderLast = Path.Combine(outputPath, LAST_DIR);
                    if (Directory.Exists(folderLast))
                    {
                        MqFileUtils.DeleteFiles(folderLast, $"{baseFileName}*.xml", SearchOption.TopDirectoryOnly);
                    }
                }

            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }

    }
}
