/*
 * Builds the connector for this run from the configuration and the query rules found in the
 * executable's folder. The rule table decides the type: rules whose FROM names v_R_System give an
 * SCCM connector, rules whose FROM contains NODES give a Vector Discovery connector, and any other
 * rules give the generic one. Any failure is logged and null is returned.
 */
using System;
using System.Windows;
using System.Data;
using System.IO;
using System.Reflection;

using MqCenCore;
using MqUtilsNET;
using VNDBUtils;


namespace VNExtConnector
{
    class SQLQueryFilesExternalDataConnectorFactory
    {
        public static ISQLQueryFilesExternalDataConnector GetDataConnector()
        {
            ISQLQueryFilesExternalDataConnector dataConnector = null;
            try
            {
                string appFolder = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                MqEventLog.LogInformation("Starting connector of external source in path: " + appFolder, MqEventLog.EventLogLevel.Info);

                ExtConnectorConfiguration config = new ExtConnectorConfiguration(appFolder);
                DataTable dtQueryRules = ExtSystemQueryRule.LoadQueryRules(appFolder);
                dataConnector = CreateConnector(dtQueryRules, config);
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }

            return dataConnector;
        }

        private static ISQLQueryFilesExternalDataConnector CreateConnector(DataTable dtQueryRules, ExtConnectorConfiguration config)
        {
            ISQLQueryFilesExternalDataConnector connector = null;
            if (SCCMConnector.IsConnectorOfType(dtQueryRules))
            {
                connector = new SCCMConnector(config, dtQueryRules);
            }

            // Both tests run. When the rules match both, the Vector Discovery connector replaces
            // the SCCM one, whose constructor has already queried the source.
            if (VecDiscoveryConnector.IsConnectorOfType(dtQueryRules))
            {
                connector = new VecDiscoveryConnector(config, dtQueryRules);
            }

            if (connector == null)
            {
                connector = new GenericSQLQueryFilesExternalDataConnector(config, dtQueryRules);
            }
            return connector;
        }
    }
}
