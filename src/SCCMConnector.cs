using System;
using System.Data;
using System.IO;

using MqUtilsNET;
using VNDBUtils;
using MqCenCore;


namespace VNExtConnector
{
    /// <summary>
    /// Connector for configuration manager databases, detected by v_R_System appearing in any
    /// rule's FROM clause.
    /// </summary>
    internal class SCCMConnector : GenericSQLQueryFilesExternalDataConnector
    {
        const string FILE_EXPORT_RULES_ARP = "VNExportRulesARP.xml";
        const string VW_ARP = "v_Add_Remove_Programs";
        const string VW_INSTAL_SW = "v_GS_INSTALLED_SOFTWARE";
        const string VW_R_SYSTEM = "v_R_System";
        const string FLD_PRODUCT_NAME = "ProductName0";
        public const string BASE_FILE_NAME_SW_INSTALLATIONS = "SCCMInstallations";

        public SCCMConnector(ExtConnectorConfiguration config, DataTable dtQueryRules) : base(config, dtQueryRules)
        {
            // Runs in the constructor, so the installed-software row check hits the database as
            // soon as the connector is created. When the source can't be reached the given rules
            // stay, and OnBeforeQueryData asks for the settings.
            try
            {
                SwitchRulesIfNeeded(config.ConnectorPath, Source);
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }

        public static bool IsConnectorOfType(DataTable dtExportRules)
        {
            bool isOfType = false;
            foreach (DataRow row in dtExportRules.Rows)
            {
                string tSQLFrom = row.Get(ExtSystemQueryRule.FLD_FROM);

                // Contains is case-sensitive and throws if a row has no tSQLFrom value.
                if (tSQLFrom.Contains(VW_R_SYSTEM))
                {
                    isOfType = true;
                    break;
                }
            }
            return isOfType;
        }

        private void SwitchRulesIfNeeded(string rulesPath, VNDataStore ds)
        {
            // Check how many records are in the v_GS_INSTALLED_SOFTWARE view, if it is empty or <20, then query v_Add_Remove_Programs for ProductName0 GROUP BY ProductName0            
            SQLStatementBuilder sql = new SQLStatementBuilder();
            // At most 20 rows are read, which is enough to decide the threshold below without a
            // full count.
            sql.Select(FLD_PRODUCT_NAME, VW_INSTAL_SW, 20);
            int rowsCount = ds.GetRowCount(sql.GetSQL());
            // Fewer than 20 rows is treated as an unpopulated view, and the whole rule set is
            // replaced by the Add/Remove Programs rules file.
            if (rowsCount < 20)
            {
                // Switch the query rules
                string arpRulesPath = Path.Combine(rulesPath, FILE_EXPORT_RULES_ARP);
                MqEventLog.LogInformation("SCCMConnector.SwitchRulesIfNeeded, Switching query rules to:" + arpRulesPath + "\nRecords in v_GS_INSTALLED_SOFTWARE: " + rowsCount, MqEventLog.EventLogLevel.Info);

                DataSet templateSet = new DataSet();
                templateSet.ReadXml(arpRulesPath);
                // Only the first table of that file is used.
                this.QueryRules = templateSet.Tables[0];
            }
        }
    }
}
