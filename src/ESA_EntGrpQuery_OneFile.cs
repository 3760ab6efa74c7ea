/*
 * Exports one query rule to a single file. It counts the rule's rows for the log and then runs the
 * query. The first result table is written as CSV for a ".csv" name and as ADO XML with merge
 * columns for any other name. The file is then copied to a local folder or handed to the file
 * transfer, and the local file is deleted once delivery succeeds. The merge column list is fixed
 * in the constructor from the organization and location settings, and errors are logged and
 * swallowed at each level.
 */
using System;
using System.Data;
using System.IO;

using MqCenCore;
using MqUtilsNET;
using VNDBUtils;


namespace VNExtConnector
{
    class ESA_EntGrpQuery_OneFile: IQueryExporter
    {

        private string _outputPath;
        private ExtConnectorSettings _settings;
        /// <summary>
        /// Column list handed to SaveToADOXML. Example: both IDs set gives {tSID, Organization,
        /// Location}, only LocationID gives {tSID, Location}, and neither leaves it null.
        /// </summary>
        string[] _mergeToSID;

        public ESA_EntGrpQuery_OneFile(string outputPath, ExtConnectorSettings settings)
        {
            _outputPath = outputPath;
            _settings = settings;
            SetMergeSID();
        }

        /// <summary>
        /// Must run after _settings is assigned, because it reads both IDs from it; the order of
        /// the checks yields the three cases shown in the field comment.
        /// </summary>
        private void SetMergeSID()
        {
            if (!string.IsNullOrEmpty(_settings.OrganizationID))
            {
                if (!string.IsNullOrEmpty(_settings.LocationID))
                    _mergeToSID = new string[] { "tSID", "Organization", "Location" };
                else
                    _mergeToSID = new string[] { "tSID", "Organization" };
            }
            else if (!string.IsNullOrEmpty(_settings.LocationID))
            {
                _mergeToSID = new string[] { "tSID", "Location" };
            }
        }

        public void QueryAndTransfer(ExtSystemQueryRule queryRule, VNDataStore dsSource, ExtSystemFileTx fileTx, out string log)
        {
            log = "";
            try
            {
                MqEventLog.LogInformation("ESA_EntGrpQuery_OneFile.QueryAndTransfer, Querying external source " + dsSource.DatabaseFullName + "\nGenerating files to folder: "
                    + _outputPath + "\nBase file:" + queryRule.OutputBaseFile + "\nBase Query:" + queryRule.SQLQuery.ToString(), MqEventLog.EventLogLevel.Information);

                // The count only feeds the log text. DoQueryAndTransfer runs the query again to
                // get the data, so the source is queried twice for each rule.
                int count = dsSource.GetCount(queryRule.SQLQuery);
                log = "\t\tQueryAndTransfer query rule " + queryRule.OutputBaseFile + "\n\t\tTotal entities:" + count;

                // Example: output path C:\out and base file sw.csv give C:\out\sw.csv, which is
                // both the file written and the file sent.
                string exportFile = Path.Combine(_outputPath, queryRule.OutputBaseFile);
                DoQueryAndTransfer(queryRule.SQLQuery, dsSource, exportFile, queryRule.UploadServerFolder, fileTx);

                MqEventLog.LogInformation(log, MqEventLog.EventLogLevel.Information);
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }

        private void DoQueryAndTransfer(SQLStatement sql, VNDataStore dsSrc, string baseExportFilePath, string uploadServerFolder, ExtSystemFileTx fileTx)
        {
            try 
            {
                // The extension picks the writer, using the same ".csv" test that ESA uses to
                // choose this exporter.
                bool exportOneFile = (baseExportFilePath.EndsWith(".csv"));

                MqEventLog.LogInformation("ESA_EntGrpQuery_OneFile.DoQueryAndTransfer, \nTransfer file:" + baseExportFilePath + "\nSQL:" + sql.ToString(), MqEventLog.EventLogLevel.Debug);

                // 2) Load target in memory
                DataSet ds = dsSrc.ExecuteQuery(sql.GetSQL());

                // A null, table-less or empty result writes no file and sends nothing, so no
                // earlier upload gets overwritten.
                if (ds != null && ds.Tables.Count > 0 && ds.Tables[0].Rows.Count > 0)
                {
                    VNDataTable endTable = new VNDataTable(ds.Tables[0]);

                    if (exportOneFile)
                        CSV.DataTableToCSVFile(endTable.Table, baseExportFilePath, true);
                    else
                        endTable.SaveToADOXML(baseExportFilePath, _mergeToSID, "tSID", "_");

                    // 4) FTP or local folder copy the file
                    bool transferred = true;
                    // An upload folder that exists locally is a copy target; any other value is
                    // passed to fileTx as the destination. Directory.Exists returns false for null
                    // or empty, so those values also go to fileTx.
                    if (Directory.Exists(uploadServerFolder))
                    {
                        // We are copying the file to a different directory.
                        string targetFile = Path.Combine( uploadServerFolder, Path.GetFileName(baseExportFilePath));
                        // An existing target file is passed to Backup before File.Copy overwrites
                        // it.
                        if (File.Exists(targetFile))
                        {
                            MqFileUtils.Backup(targetFile, false);
                        } 
                        File.Copy(baseExportFilePath, targetFile, true);
                    }
                    else
                    {
                        transferred = fileTx.Transfer(baseExportFilePath, uploadServerFolder);
                    }

                    // 5) Delete file, unless its upload failed: it then stays in the output folder.
                    if (transferred)
                    {
                        // On the local-copy path transferred stays true, so the output file is
                        // always removed after copying; only a failed fileTx upload leaves it in
                        // place.
                        File.Delete(baseExportFilePath);
                    }
                }
                else
                {
                    MqEventLog.LogInformation("ESA_EntGrpQuery_OneFile.DoQueryAndTransfer, No data returned in query from source. ", MqEventLog.EventLogLevel.Debug);
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }


    }
}
