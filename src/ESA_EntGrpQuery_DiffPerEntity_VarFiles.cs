/*
 * Exports a query's rows in fixed-size, 1-based ranges and uploads only what changed since the
 * last export of each range. QueryAndTransfer counts the rows, builds the SQL for each range and
 * hands it to QueryAndTransferRange. That method saves the full range to a temp file and compares
 * it, by tSID, with the range's copy in the "last" folder. It then uploads either the changed rows
 * or, when no last copy exists, the whole range. tSIDs missing from the last copy are looked up in
 * the last files of neighbouring ranges, named by GetFilesToSearch. After a successful upload the
 * temp file becomes the range's new last copy.
 */
using MqCenCore;
using MqUtilsNET;
using System;
using System.Data;
using System.IO;
using System.Linq;
using VNDBUtils;

namespace VNExtConnector
{
    /// <summary>
    /// Export entities groupped in ranges and will create delta file. 
    /// Delta file will compare each entity vs. last value in the Last data file. 
    /// </summary>
    internal class ESA_EntGrpQuery_DiffPerEntity_VarFiles : IQueryExporter
    {
        /// <summary>
        /// Folder where range files are written; each range file is this folder plus the rule's
        /// OutputBaseFile plus a range suffix.
        /// </summary>
        string _outputPath;
        /// <summary>
        /// Only supplies the random number appended to temp file names.
        /// </summary>
        Random _rnd;
        /// <summary>
        /// Range size used both to split the query and to work out neighbouring range file names in
        /// GetFilesToSearch, so both use the same value.
        /// </summary>
        int _entitiesPerGroup{ get; set; } = 100;
        /// <summary>
        /// Stays null when both OrganizationID and LocationID are empty; otherwise always starts
        /// with tSID and is passed to every SaveToADOXML call.
        /// </summary>
        string[] _mergeToSID;
        /// <summary>
        /// Passed as the columns to leave out in both the in-range comparison and the search in
        /// other ranges.
        /// </summary>
        string[] _excludeColumnsFromComparison = new string[] { "Source_Timestamp" };
        ExtConnectorSettings _settings;

        /// <summary>
        /// SetMergeSID reads the settings here, so settings must be set before it runs.
        /// </summary>
        public ESA_EntGrpQuery_DiffPerEntity_VarFiles(string outputPath, ExtConnectorSettings settings)
        {
            this._outputPath = outputPath;
            this._rnd = new Random();
            this._settings = settings;
            this.SetMergeSID();
        }

        /// <summary>
        /// Chooses the merge columns from which IDs are configured, e.g. OrganizationID set and
        /// LocationID empty gives {tSID, Organization}.
        /// </summary>
        private void SetMergeSID()
        {
            if (string.IsNullOrEmpty(_settings.OrganizationID))
            {
                if (string.IsNullOrEmpty(_settings.LocationID))
                {
                    return;
                }
                _mergeToSID = new string[] { "tSID", "Location" };
                return;
            }
            if (string.IsNullOrEmpty(_settings.LocationID))
            {
                _mergeToSID = new string[] { "tSID", "Organization" };
                return;
            }
            _mergeToSID = new string[] { "tSID", "Organization", "Location" };
            return;
        }

        /// <summary>
        /// Each query will be divided into ranges of _entitiesPerGroup. Ex. 500 ranges from 1..100, 101..200, 201..300...
        /// </summary>
        public void QueryAndTransfer(ExtSystemQueryRule queryRule, VNDataStore dsSource, ExtSystemFileTx fileTx, out string log)
        {
            log = "";
            try
            {
                MqEventLog.LogInformation($"{nameof(ESA_EntGrpQuery_DiffPerEntity_VarFiles)}.{nameof(QueryAndTransfer)}, Querying external source {dsSource.DatabaseFullName}\nGenerating files to folder: {this._outputPath}\nBase file:{queryRule.OutputBaseFile}\nBase Query:{queryRule.SQLQuery}");
                // Total rows of the base query; it bounds the range loop, and zero means no range
                // is queried.
                int totalEntities = dsSource.GetCount(queryRule.SQLQuery);
                log = $"\t\t{nameof(QueryAndTransfer)} query rule {queryRule.OutputBaseFile}\n\t\tTotal entities:{totalEntities}\n\t\tEntities per range:{this._entitiesPerGroup}";
                int firstInRange = 1;
                int lastInRange;
                int changedEntities = 0;
                int cumChangedEntities = 0;
                string outputFile = Path.Combine(this._outputPath, queryRule.OutputBaseFile);
                // With 250 rows and 100 per group the ranges are 1..100, 101..200 and 201..300;
                // after the third, firstInRange is 301 > 250 and the loop breaks, so the last
                // upper bound can pass the total.
                for (int skipRows = 0; skipRows < totalEntities; skipRows = skipRows + this._entitiesPerGroup)
                {
                    lastInRange = firstInRange + this._entitiesPerGroup - 1;
                    // Builds the statement for positions firstInRange..lastInRange of the base
                    // query, passing tSID as the key column.
                    SQLStatement rangeSQL = queryRule.SQLQuery.GetFetchRangeSQL(firstInRange, lastInRange, "tSID");
                    // changedEntities comes back 0 for an empty or failed range, so the running
                    // total only grows by real changes.
                    this.QueryAndTransferRange(rangeSQL, dsSource, outputFile, queryRule.UploadServerFolder, firstInRange, lastInRange, out changedEntities, fileTx);
                    cumChangedEntities = cumChangedEntities + changedEntities;
                    firstInRange = lastInRange + 1;
                    if (firstInRange > totalEntities) break;
                }
                log = $"{log}\n\t\tChanged entities:{cumChangedEntities}";
                MqEventLog.LogInformation(log);

            }
            catch (Exception ex)
            {
                // Errors are logged and swallowed; log then keeps only what was set before the
                // failure, which is empty if GetCount itself failed.
                MqEventLog.LogError(ex);
            }
        }

        /// <summary>
        /// Runs one range: save it to a temp file, compare it with the last data for the same
        /// range, upload only what changed, then, once uploaded, make the temp file the new last data.
        /// changedEntities stays 0 when nothing is returned or the comparison is skipped.
        /// </summary>
        private void QueryAndTransferRange(SQLStatement sql, VNDataStore dsSrc, string baseExportFilePath, string uploadServerFolder, int firstInRange, int lastInRange, out int changedEntities, ExtSystemFileTx fileTx)
        {
            changedEntities = 0;
            try
            {
                int totalEntitiesInRange = 0;
                // Same path is given to LastData, so the range's last copy is last/<this file
                // name> under the output folder.
                string outRangeFile = baseExportFilePath + DataRangeFile.FileSuffix(firstInRange, lastInRange);
                // Create a temp file out of the query 
                MqEventLog.LogInformation($"{nameof(ESA_EntGrpQuery_DiffPerEntity_VarFiles)}.{nameof(QueryAndTransferRange)}, \nTransfer file:{outRangeFile}\nSQL:{sql}", MqEventLog.EventLogLevel.Debug);
                // An empty or missing result leaves the last copy untouched and uploads nothing.
                DataSet outDS = dsSrc.ExecuteQuery(sql.GetSQL());
                if (outDS != null && outDS.Tables.Count > 0 && outDS.Tables[0].Rows.Count > 0)
                {
                    totalEntitiesInRange = outDS.Tables[0].Rows.Count;
                    VNDataTable totalVNData = new VNDataTable(outDS.Tables[0]);
                    // Temp name is the range file name with a number from 0 to 9999 appended.
                    string tmpFile = $"{outRangeFile}{_rnd.Next(0, 10000)}";
                    // The full range is saved before the comparison because
                    // CompareAndRemoveUnchanged strips rows from totalVNData; this temp file later
                    // becomes the new last copy.
                    totalVNData.SaveToADOXML(tmpFile, this._mergeToSID, "tSID", "_");
                    LastData lastData = new LastData(outRangeFile);
                    // Null when the range has no last copy yet, which selects the full-range
                    // upload below.
                    DataSet dsLast = lastData.Get();
                    // Starts true so a range with no changed rows still gets its last copy
                    // refreshed.
                    bool transferred = true;
                    if (dsLast != null)
                    {
                        MqEventLog.LogInformation($"{nameof(ESA_EntGrpQuery_DiffPerEntity_VarFiles)}.{nameof(QueryAndTransferRange)}, Checking each entity vs Last data to identify changes. Transfer file:{outRangeFile}", MqEventLog.EventLogLevel.Debug);
                        TableComparisonResults results = new TableComparisonResults();
                        // Leaves only changed rows in totalVNData; results carries the changed
                        // count and the tSIDs not present in the last copy, for example entities
                        // that moved into this range.
                        totalVNData.CompareAndRemoveUnchanged(dsLast.Tables[0], "tSID", this._excludeColumnsFromComparison, out results);
                        changedEntities = results.ChangedCount;
                        MqEventLog.LogInformation($"{nameof(ESA_EntGrpQuery_DiffPerEntity_VarFiles)}.{nameof(QueryAndTransferRange)}, Total entities:{totalEntitiesInRange}\nChanged entities: {results.ChangedCount}\nNot found entities: {results.IDsNotFound.Count}\nTransfer file:{outRangeFile}", MqEventLog.EventLogLevel.Debug);
                        if (results.IDsNotFound.Count > 0)
                        {
                            // Check if the entity is in other initial ranges
                            this.CompareEntitiesOutsideRange(totalVNData, results, baseExportFilePath, firstInRange, lastInRange, ref changedEntities);
                        }
                        // When every row was unchanged, nothing is uploaded and transferred stays
                        // true.
                        if (totalVNData.Table.Rows.Count > 0)
                        {
                            // We need to rewrite the file we are going to transfer
                            string changedFile = baseExportFilePath + DataRangeFile.FileDiffSuffix(firstInRange, lastInRange);
                            // The diff file has its own suffix, so it does not overwrite the full
                            // range file.
                            totalVNData.SaveToADOXML(changedFile, this._mergeToSID, "tSID", "_");
                            transferred = fileTx.Transfer(changedFile, uploadServerFolder);
                        }
                    }
                    else
                    {
                        MqEventLog.LogInformation($"{nameof(ESA_EntGrpQuery_DiffPerEntity_VarFiles)}.{nameof(QueryAndTransferRange)}, No Last data to identify changes. Transfering the full range file:{outRangeFile}", MqEventLog.EventLogLevel.Debug);
                        // If there is NO! Last file we can't do a differential export. A range file
                        // left from an earlier run whose upload failed is replaced.
                        File.Copy(tmpFile, outRangeFile, true);
                        transferred = fileTx.Transfer(outRangeFile, uploadServerFolder);
                    }

                    // Create the latest last data file used as export, once the range is uploaded:
                    // after a failed upload the next run compares with the older last data again.
                    if (transferred)
                    {
                        // Moves the temp file into the last folder.
                        lastData.Create(tmpFile);
                    }
                    // After a successful upload the temp file was already moved by Create, so this
                    // only removes it when the upload failed.
                    File.Delete(tmpFile);
                }
                else
                {
                    MqEventLog.LogInformation($"{nameof(ESA_EntGrpQuery_DiffPerEntity_VarFiles)}.{nameof(QueryAndTransferRange)}, No data returned in query from source. ", MqEventLog.EventLogLevel.Debug);
                }

            }
            catch (Exception ex)
            {
                // Errors are logged and swallowed; changedEntities keeps whatever was set before
                // the failure.
                MqEventLog.LogError(ex);
            }
        }

        /// <summary>
        /// Searches the neighbouring last files for the tSIDs not found in this range's last copy
        /// and adds the changes found there to changedEntities through ref.
        /// </summary>
        private void CompareEntitiesOutsideRange(VNDataTable vnTable, TableComparisonResults comparisonResults, string baseExportFilePath, int firstInCurrentRange, int lastInCurrentRange, ref int changedEntities)
        {
            int initialNotFound = comparisonResults.IDsNotFound.Count; 
            string[] filesToCheckFor = GetFilesToSearch(baseExportFilePath, firstInCurrentRange, lastInCurrentRange);
            TableComparisonResults moreResults = new TableComparisonResults();
            vnTable.SearchRowsInFiles(filesToCheckFor, comparisonResults.IDsNotFound, "tSID", this._excludeColumnsFromComparison, ref moreResults);
            changedEntities = changedEntities + moreResults.ChangedCount;
            MqEventLog.LogInformation($"{nameof(ESA_EntGrpQuery_DiffPerEntity_VarFiles)}.{nameof(CompareEntitiesOutsideRange)}, \nChanged entities when checking in other ranges: {moreResults.ChangedCount}\nInitially we had {initialNotFound} not found entities.\nEntities still not found after checking in other ranges: {moreResults.IDsNotFound.Count}\nBase file:{baseExportFilePath}", MqEventLog.EventLogLevel.Verbose);
        }

        /// <summary>
        /// With 100 per group and current range 201..300 this names 301..400, 101..200, 1..100 and
        /// 401..500; for range 1..100 entries 1 and 2 stay null. Whether each named file exists is
        /// not checked here.
        /// </summary>
        private string[] GetFilesToSearch(string baseExportFile, int firstInCurrentRange, int lastInCurrentRange)
        {
            LastData lastData = new LastData(baseExportFile);
            // Swaps the base path for its last-folder path, so neighbours are looked up among last
            // copies, not fresh output.
            baseExportFile = lastData.File;
            string[] files = new string[4];
            int rangeX2 = this._entitiesPerGroup * 2;
            files[0] = $"{baseExportFile}{DataRangeFile.FileSuffix(firstInCurrentRange + this._entitiesPerGroup, (lastInCurrentRange + this._entitiesPerGroup))}";
            if (firstInCurrentRange > this._entitiesPerGroup)
                files[1] = $"{baseExportFile}{DataRangeFile.FileSuffix(firstInCurrentRange - this._entitiesPerGroup, (lastInCurrentRange - this._entitiesPerGroup))}";
            if (firstInCurrentRange > rangeX2)
                files[2] = $"{baseExportFile}{DataRangeFile.FileSuffix(firstInCurrentRange - rangeX2, (lastInCurrentRange - rangeX2))}";
            files[3] = $"{baseExportFile}{DataRangeFile.FileSuffix(firstInCurrentRange + rangeX2, (lastInCurrentRange + rangeX2))}";
            return files;
        }

    }
}
