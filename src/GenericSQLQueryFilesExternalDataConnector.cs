/*
 * Base connector that holds the configuration, the source data store and the rule table, and
 * checks the source before any query runs. When the test connection fails it opens the settings
 * dialog and reports failure, so no rules run in this pass. Otherwise it prepares the file
 * transfer and, on Saturdays, deletes the files LastData matches in the output folder.
 * GetSelectAppend builds the extra Organization and Location select columns from the settings.
 */
using System;
using System.Data;

using MqCenCore;
using MqUtilsNET;
using VNDBUtils;


namespace VNExtConnector
{
    class GenericSQLQueryFilesExternalDataConnector : ISQLQueryFilesExternalDataConnector
    {
        public ExtConnectorConfiguration Configuration { get; set; }

        public DataTable QueryRules { get; set; }
        public VNDataStore Source { get; set; }

        public GenericSQLQueryFilesExternalDataConnector(ExtConnectorConfiguration config, DataTable dtQueryRules)
        {
            Configuration = config;
            // Source is set here, before any derived constructor body runs, so SCCMConnector can
            // query it from its own constructor.
            this.Source = config.GetSourceDS();
            QueryRules = dtQueryRules;
        }

        public virtual bool OnBeforeQueryData(ExtSystemFileTx fileTx)
        {
            bool success = false;
            try
            {
                // The dialog is modal, and settings saved in it are not reloaded into Source, so
                // success stays false and this run exports nothing.
                if (!Source.TestConnection())
                {
                    SourceDSForm sourceForm = new SourceDSForm();
                    sourceForm.ShowDialog();
                }
                else
                {
                    fileTx.Prepare();

                    // Uses the local clock, so the cleanup repeats on every run made on a
                    // Saturday, not just once per week.
                    if (DateTime.Now.DayOfWeek == DayOfWeek.Saturday)
                    {
                        // Oh saturday we need to erase the last transfer folder.
                        MqEventLog.LogInformation("Time to delete all the LAST data files.", MqEventLog.EventLogLevel.Info);
                        LastData.DeleteFiles(Configuration.OutputPath, LastData.LastFolderFilter);
                    }
                    success = true;
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
            return success;
        }

        /// <summary>
        /// Gets the additional select fields that need to be appended for all queries.
        /// </summary>
        /// <returns>A SQL statement with select fields to be appended to every query. .</returns>
        /// <example>
        /// Organization, Location
        /// </example>
        public virtual string GetSelectAppend()
        {
            string organization = Configuration.Settings.OrganizationID;
            string location = Configuration.Settings.LocationID;
            // Each part starts with a comma so it can follow an existing select list; the result
            // stays empty when neither ID is set.
            string extraSelectFields = "";
            if (!string.IsNullOrEmpty(organization))
            {
                extraSelectFields += ", " + organization.SurroundSingleQuote() + " AS " + "Organization".BracketString();
            }

            if (!string.IsNullOrEmpty(location))
            {
                extraSelectFields += ", " + location.SurroundSingleQuote() + " AS " + "Location".BracketString();
            }

            return extraSelectFields;
        }
    }
}
