/*
 * Drives one export run. It sets a log level when none is set and gets a data connector from the
 * factory. The connector then checks the source and prepares the file transfer, and each query
 * rule runs through an exporter chosen by its output file name. Each rule's run is timed on the
 * shared Profiler between a Start and a Stop call, with the exporter's log text as the message.
 * Exceptions are logged and not rethrown, so the caller goes on to shut down either way.
 */
using System;
using System.Data;

using MqCenCore;
using MqUtilsNET;
using VNDBUtils;


namespace VNExtConnector
{
    class ESA
    {
        private ExtConnectorSettings _settings;
        private Profiler _profiler;

        public void QueryAndTransfer()
        {
            try
            {
                // A level of 0 counts as unset and is replaced before the first message is logged,
                // so even the Starting message is filtered by the new level.
                if (MqEventLog.CurrentLogLevel == 0)
                    MqEventLog.SetLogLevel(5);
                
                MqEventLog.LogInformation("Starting", MqEventLog.EventLogLevel.Debug);
                _profiler = new Profiler(true);

                // 1) Create the data connector.
                ISQLQueryFilesExternalDataConnector dataConnector = SQLQueryFilesExternalDataConnectorFactory.GetDataConnector();
                // GetDataConnector logs its own errors and returns null, so a failed factory and
                // an empty rule table both end in this warning rather than an exception.
                if (dataConnector != null && dataConnector.QueryRules != null)
                {
                    // Prepare the file transfer methods for having several files sent.
                    ExtSystemFileTx fileTx = new ExtSystemFileTx(dataConnector.Configuration.Settings, dataConnector.Configuration.OutputPath);

                    // 1.- Before query data: external logging on, etc.
                    if (dataConnector.OnBeforeQueryData(fileTx))
                    {
                        // 2.- Execute export rules.
                        ExecuteQueryRules(dataConnector, fileTx);
                    }
                }
                else
                {
                    MqEventLog.LogWarning("No query export rules to load or no target datastore.");
                }

                // Reached only when nothing above throws; an exception skips Finish and goes
                // straight to the log.
                _profiler.Finish();

            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }

        /// <summary>
        /// Executes the query rules that we got from the xml export rules file.
        /// </summary>
        /// <param name="connector">The connector holding the query rules and the external data source.</param>
        /// <param name="fileTx">The file transfer used to send the generated files.</param>
        private void ExecuteQueryRules(ISQLQueryFilesExternalDataConnector connector, ExtSystemFileTx fileTx)
        {
            
            try
            {
                // Each row is one rule, and rows that Load rejects are skipped without a message.
                // The try wraps the whole loop, so an exception in one rule stops all the rules
                // after it.
                foreach (DataRow row in connector.QueryRules.Rows)
                {
                    ExtSystemQueryRule queryRule = new ExtSystemQueryRule(connector);
                    if (queryRule.Load(row))
                    {
                        _profiler.Start("ESA Query::" + queryRule.OutputBaseFile);
                        MqEventLog.LogInformation("Querying external source " + connector.Source.DatabaseFullName + " and generating files for: " + queryRule.OutputBaseFile, MqEventLog.EventLogLevel.Debug);
                        string log;
                        // A new exporter is built for every rule. Its out log becomes this rule's
                        // profiler message.
                        GetQueryExporter(queryRule, connector.Configuration).QueryAndTransfer(queryRule, connector.Source, fileTx, out log);
                        _profiler.Message(log);
                        _profiler.Stop();
                    }
                }

            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }

        private IQueryExporter GetQueryExporter(ExtSystemQueryRule queryRule, ExtConnectorConfiguration connConfig)
        {
            IQueryExporter exporter = null;
            // Example: "inventory.csv" selects the one-file exporter, while any other name, such
            // as "hw.xml", goes to the diff-per-entity exporter.
            if (queryRule.OutputBaseFile.EndsWith(".csv"))
                exporter = new ESA_EntGrpQuery_OneFile(connConfig.OutputPath, connConfig.Settings);
            else
                exporter = new ESA_EntGrpQuery_DiffPerEntity_VarFiles(connConfig.OutputPath, connConfig.Settings);
            return exporter;
        }



        

    }

}
