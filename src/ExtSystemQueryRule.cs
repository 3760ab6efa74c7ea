/*
 * Holds one export rule read from a data row. Load builds the SQL from the select, from, where,
 * order-by and group-by columns and appends the connector's select fragment to the select list. It
 * also keeps the target file name, the upload folder and a special filter, then applies that
 * filter. Only IncludeOnlyLicensedApplications has an effect. LoadQueryRules reads the rules table
 * from the connector folder and creates the newer rules file from the older one when it is absent.
 */
using MqUtilsNET;
using System.Data;
using VNDBUtils;
using static VNExtConnector.SWApplicationFilter;
using System.IO;
using MqCenCore;

namespace VNExtConnector
{
    /// <summary>
    /// BLT = Be Like Table. This is the element to define the request for data to the external source. A BLT defines the outside data set. 
    ///        + Select statement
    ///        + External database ID
    ///        + Output, local folder to save data
    ///        + Upload server folder where the server will look for Output data
    ///        + Merge to SID: Entities are identified by this field to make differential exports
    /// </summary>
    internal class ExtSystemQueryRule: IDataLoadable
    {
        /// <summary>
        /// When the newer rules file is missing, this older file is read and saved under the newer
        /// name.
        /// </summary>
        private const string FILE_EXPORT_RULES_OLD = "MqExportRules.xml";
        private const string FILE_EXPORT_RULES = "VNExportRules.xml";

        private const string FLD_DSID = "nDSID";
        private const string FLD_SELECT = "tSQLSelect";
        public const string FLD_FROM = "tSQLFrom";
        private const string FLD_WHERE = "tSQLWhere";
        private const string FLD_ORDER_BY = "tSQLOrderBy";
        private const string FLD_GROUP_BY = "tSQLGroupBy";
        private const string FLD_TARGET_PATH = "tTargetPath";
        private const string FLD_UPLOAD_SERVER_FOLDER = "tImportRuleFolder";
        private const string FLD_SPECIAL_FILTER = "nSpecialFilter";
        private const string FLD_FILTER_FIELD = "tFilterField";

        /// <summary>
        /// Load calls GetSelectAppend on it, so it must be set before Load.
        /// </summary>
        private ISQLQueryFilesExternalDataConnector _connector;

        /// <summary>
        /// Load reassigns the parts of this statement instead of replacing the instance.
        /// </summary>
        public SQLStatement SQLQuery { get; set; } = new SQLStatement(SQLStatement.StatementType.SelectWoEncapsulating);
        public ExtSystemQueryRule(ISQLQueryFilesExternalDataConnector connector)
        {
            this._connector = connector;
        }

        public int DSID { get; set; }
        
        public string OutputBaseFile { get; set; }

        public string UploadServerFolder { get; set; }

        public SpecialFilterType SpecialFilter { get; set; }
        public string FilterField { get; set; }

        public bool Load(DataRow row)
        {
            this.DSID = VNDataRow.GetL(row, FLD_DSID);
            // The fragment is concatenated directly, so any separating comma must be part of what
            // GetSelectAppend returns.
            this.SQLQuery.Select = VNDataRow.Get(row, FLD_SELECT) + this._connector.GetSelectAppend();
            this.SQLQuery.From = VNDataRow.Get(row, FLD_FROM);
            this.SQLQuery.Where = VNDataRow.Get(row, FLD_WHERE);
            this.SQLQuery.OrderBy = VNDataRow.Get(row, FLD_ORDER_BY);
            this.SQLQuery.GroupBy = VNDataRow.Get(row, FLD_GROUP_BY);
            // Only the file name is kept; the exporter combines it with its own output folder.
            this.OutputBaseFile = Path.GetFileName(VNDataRow.Get(row, FLD_TARGET_PATH));
            this.UploadServerFolder = VNDataRow.Get(row, FLD_UPLOAD_SERVER_FOLDER);
            // A stored number other than 0 or 1 still casts, and the switch below then does
            // nothing.
            this.SpecialFilter = (SpecialFilterType)VNDataRow.GetL(row, FLD_SPECIAL_FILTER);
            this.FilterField = VNDataRow.Get(row, FLD_FILTER_FIELD);

            // Runs after every field is set, since the filter receives this whole rule.
            ApplySpecialFilter();

            return true;
        }

        private void ApplySpecialFilter()
        {
            switch (SpecialFilter)
            {
                case SpecialFilterType.IncludeOnlyLicensedApplications:
                    SWApplicationFilter.Apply_IncludeOnlyLicensedApplications(this);
                    break;

            }
        }

        /// <summary>
        /// Returns the first table of the rules file, reading the newer file or converting the
        /// older one.
        /// </summary>
        public static DataTable LoadQueryRules(string connectorPath)
        {
            DataSet dsRules = new DataSet();
            string fileExportRules = Path.Combine(connectorPath, FILE_EXPORT_RULES);
            if (File.Exists(fileExportRules) == false)
            {
                dsRules = XML.XMLADOFileToDataSet(Path.Combine(connectorPath, FILE_EXPORT_RULES_OLD));
                // Writing the newer file means later calls read it directly.
                dsRules.WriteXml(fileExportRules);
            }
            else
            {
                dsRules.ReadXml(fileExportRules);
            }

            return dsRules.Tables[0];
        }

        /// <summary>
        /// Values match the numbers stored in the nSpecialFilter column.
        /// </summary>
        public enum SpecialFilterType
        {
            None = 0,
            IncludeOnlyLicensedApplications = 1
        }

    }
}
