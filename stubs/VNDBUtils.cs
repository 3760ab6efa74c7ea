// Working replacement of the maker's library VNDBUtils, written for this machine: only the members
// that the connector calls. The source database is a SQLite file (Microsoft.Data.Sqlite) in place of
// SQL Server.
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using Microsoft.Data.Sqlite;

using MqUtilsNET;

namespace VNDBUtils
{
    public enum SourceType
    {
        SQLServer
    }

    public enum SourceDSType
    {
        DataStore
    }

    public enum OrderDirection
    {
        Descending
    }

    public interface IDataLoadable
    {
        bool Load(DataRow row);
    }

    /// <summary>
    /// Where the source data store is and how to log on to it, as the settings file keeps it.
    /// </summary>
    public class SourceDS
    {
        public string Location { get; set; }
        public string Name { get; set; }
        public bool WindowsAuthentication { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
        public string Crypt { get; set; }
        public int Provider { get; set; }
        public int DSType { get; set; }
    }

    /// <summary>
    /// The SQLite file Location\Name. It is never created here: a missing file fails to open.
    /// </summary>
    public class VNDataStore
    {
        public VNDataStore(SourceDS source)
        {
            this.DatabaseName = source.Name;
            this.DatabaseFullName = Path.Combine(source.Location ?? "", source.Name ?? "");
        }

        public string DatabaseName { get; }
        public string DatabaseFullName { get; }

        private SqliteConnection Open()
        {
            SqliteConnectionStringBuilder builder = new SqliteConnectionStringBuilder();
            builder.DataSource = this.DatabaseFullName;
            builder.Mode = SqliteOpenMode.ReadWrite;
            SqliteConnection connection = new SqliteConnection(builder.ToString());
            connection.Open();
            return connection;
        }

        private SqliteCommand Command(SqliteConnection connection, string sql, IList<object> parameters)
        {
            SqliteCommand command = new SqliteCommand(sql, connection);
            for (int i = 0; i < parameters.Count; i++)
            {
                command.Parameters.AddWithValue("@p" + i, parameters[i] ?? DBNull.Value);
            }
            return command;
        }

        public bool TestConnection()
        {
            try
            {
                using (SqliteConnection connection = this.Open())
                {
                    return File.Exists(this.DatabaseFullName);
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
                return false;
            }
        }

        public DataSet ExecuteQuery(string sql)
        {
            try
            {
                DataSet ds = new DataSet();
                ds.Tables.Add(this.Read(sql, new object[0]));
                return ds;
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
                return null;
            }
        }

        public VNDataRowCollection ExecuteQuery_GetRows(SQLStatementBuilder sql)
        {
            try
            {
                VNDataRowCollection rows = new VNDataRowCollection();
                foreach (DataRow row in this.Read(sql.GetSQL(), sql.Parameters).Rows)
                {
                    rows.Add(new VNDataRow(row));
                }
                return rows;
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
                return null;
            }
        }

        private DataTable Read(string sql, IList<object> parameters)
        {
            using (SqliteConnection connection = this.Open())
            using (SqliteCommand command = this.Command(connection, sql, parameters))
            using (SqliteDataReader reader = command.ExecuteReader())
            {
                DataTable table = new DataTable("Table");
                for (int i = 0; i < reader.FieldCount; i++)
                {
                    table.Columns.Add(reader.GetName(i), reader.GetFieldType(i));
                }
                while (reader.Read())
                {
                    object[] values = new object[reader.FieldCount];
                    reader.GetValues(values);
                    table.Rows.Add(values);
                }
                return table;
            }
        }

        /// <summary>
        /// Runs a statement whose values @p0, @p1... are bound in order; throws on failure.
        /// </summary>
        public int ExecuteNonQuery(string sql, params object[] parameters)
        {
            using (SqliteConnection connection = this.Open())
            using (SqliteCommand command = this.Command(connection, sql, parameters))
            {
                return command.ExecuteNonQuery();
            }
        }

        public int GetCount(SQLStatement sql)
        {
            return this.GetRowCount(sql.GetSQL());
        }

        /// <summary>
        /// The number of rows the statement returns; throws on failure.
        /// </summary>
        public int GetRowCount(string sql)
        {
            using (SqliteConnection connection = this.Open())
            using (SqliteCommand command = this.Command(connection, "SELECT COUNT(*) FROM (" + sql + ")", new object[0]))
            {
                return Convert.ToInt32(command.ExecuteScalar());
            }
        }

        public SQLTable GetTable(string name)
        {
            using (SqliteConnection connection = this.Open())
            using (SqliteCommand command = this.Command(connection, "SELECT name FROM pragma_table_info(@p0)", new object[] { name }))
            using (SqliteDataReader reader = command.ExecuteReader())
            {
                SQLTable table = new SQLTable();
                while (reader.Read())
                {
                    table.Fields.Add(reader.GetString(0));
                }
                return table;
            }
        }
    }

    public class SQLTable
    {
        internal List<string> Fields { get; } = new List<string>();

        public bool FieldExists(string field)
        {
            return this.Fields.Contains(field, StringComparer.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// A plain SELECT kept in parts; empty parts are left out of the statement.
    /// </summary>
    public class SQLStatement
    {
        public enum StatementType
        {
            SelectWoEncapsulating
        }

        private string _range = "";

        public SQLStatement(StatementType type)
        {
        }

        public string Select { get; set; }
        public string From { get; set; }
        public string Where { get; set; }
        public string OrderBy { get; set; }
        public string GroupBy { get; set; }

        public string GetSQL()
        {
            return "SELECT " + this.Select + " FROM " + this.From + Part(" WHERE ", this.Where) + Part(" GROUP BY ", this.GroupBy)
                + Part(" ORDER BY ", this.OrderBy) + this._range;
        }

        public override string ToString()
        {
            return this.GetSQL();
        }

        /// <summary>
        /// The same query ordered by key, giving only its rows first..last (counted from 1, both
        /// included).
        /// </summary>
        public SQLStatement GetFetchRangeSQL(int first, int last, string key)
        {
            SQLStatement range = (SQLStatement)this.MemberwiseClone();
            range.OrderBy = key;
            range._range = " LIMIT " + (last - first + 1) + " OFFSET " + (first - 1);
            return range;
        }

        private static string Part(string keyword, string text)
        {
            return string.IsNullOrWhiteSpace(text) ? "" : keyword + text;
        }
    }

    /// <summary>
    /// Builds a SELECT. Equal conditions take their values as parameters; the NOT LIKE terms and the
    /// where ANDed to all are text, because Where is handed on as text.
    /// </summary>
    public class SQLStatementBuilder
    {
        private string _select = "";
        private string _groupBy = "";
        private string _orderBy = "";
        private string _limit = "";
        private List<string> _conditions = new List<string>();

        internal List<object> Parameters { get; } = new List<object>();

        public string Where
        {
            get { return string.Join(" AND ", this._conditions); }
        }

        public void Select(string table, string[] fields)
        {
            this._select = "SELECT " + string.Join(", ", fields) + " FROM " + table;
        }

        public void Select(string field, string table, int top)
        {
            this._select = "SELECT " + field + " FROM " + table;
            this._limit = " LIMIT " + top;
        }

        /// <summary>
        /// The values of fields that stand in more than one row.
        /// </summary>
        public void SelectDuplicates(string table, string[] fields)
        {
            this.Select(table, fields);
            this._groupBy = " GROUP BY " + string.Join(", ", fields) + " HAVING COUNT(*) > 1";
        }

        public void AddEqualCondition(string field, object value)
        {
            this._conditions.Add(field + " = @p" + this.Parameters.Count);
            this.Parameters.Add(value);
        }

        public void Sort(string field, OrderDirection direction)
        {
            // Descending is the one direction the connector asks for.
            this._orderBy = " ORDER BY " + field + " DESC";
        }

        public void AndToAllWhere(string where)
        {
            if (!string.IsNullOrWhiteSpace(where))
            {
                this._conditions.Add("(" + where + ")");
            }
        }

        public void AddNotLikeCondition(string field, string term, bool contains)
        {
            string pattern = contains ? "%" + term + "%" : term;
            this._conditions.Add(field + " NOT LIKE " + pattern.SurroundSingleQuote());
        }

        public string GetSQL()
        {
            return this._select + (this._conditions.Count > 0 ? " WHERE " + this.Where : "") + this._groupBy + this._orderBy + this._limit;
        }
    }

    public class VNDataRow
    {
        private DataRow _row;

        public VNDataRow(DataRow row)
        {
            this._row = row;
        }

        public string Get(string field)
        {
            return Get(this._row, field);
        }

        public int GetL(string field)
        {
            return GetL(this._row, field);
        }

        /// <summary>
        /// The value as text; null for DBNull or a column the table lacks.
        /// </summary>
        public static string Get(DataRow row, string field)
        {
            if (!row.Table.Columns.Contains(field) || row.IsNull(field))
                return null;
            return row[field].ToString();
        }

        /// <summary>
        /// The value as a number; 0 when empty.
        /// </summary>
        public static int GetL(DataRow row, string field)
        {
            string value = Get(row, field);
            return string.IsNullOrEmpty(value) ? 0 : Convert.ToInt32(value);
        }
    }

    public class VNDataRowCollection : List<VNDataRow>
    {
    }

    public static class DataRowExtensions
    {
        public static string Get(this DataRow row, string field)
        {
            return VNDataRow.Get(row, field);
        }
    }

    public class TableComparisonResults
    {
        public int ChangedCount { get; set; }
        public List<string> IDsNotFound { get; } = new List<string>();
    }

    public class VNDataTable
    {
        private bool _merged;

        public VNDataTable(DataTable table)
        {
            this.Table = table;
        }

        public DataTable Table { get; }

        /// <summary>
        /// Writes the table as DataSet XML with its schema. The first time mergeFields are given,
        /// idField becomes their values joined by separator (12 and ORG1 give 12_ORG1).
        /// </summary>
        public void SaveToADOXML(string file, string[] mergeFields, string idField, string separator)
        {
            if (mergeFields != null && !this._merged)
            {
                this._merged = true;
                List<string> ids = this.Table.Rows.Cast<DataRow>().Select(row => string.Join(separator, mergeFields.Select(field => row[field].ToString()))).ToList();
                int ordinal = this.Table.Columns[idField].Ordinal;
                this.Table.Columns.Remove(idField);
                this.Table.Columns.Add(idField, typeof(string)).SetOrdinal(ordinal);
                for (int i = 0; i < ids.Count; i++)
                {
                    this.Table.Rows[i][idField] = ids[i];
                }
            }
            this.Table.WriteXml(file, XmlWriteMode.WriteSchema);
        }

        /// <summary>
        /// Removes the rows found in last with all other columns (but the excluded) equal as text;
        /// found and different counts as changed, not found goes to IDsNotFound.
        /// </summary>
        public void CompareAndRemoveUnchanged(DataTable last, string key, string[] exclude, out TableComparisonResults results)
        {
            results = new TableComparisonResults();
            Dictionary<string, DataRow> lastRows = Index(last, key);
            foreach (DataRow row in this.Table.Rows.Cast<DataRow>().ToList())
            {
                DataRow lastRow;
                if (lastRows.TryGetValue(row[key].ToString(), out lastRow))
                    this.RemoveIfUnchanged(row, lastRow, key, exclude, results);
                else
                    results.IDsNotFound.Add(row[key].ToString());
            }
        }

        /// <summary>
        /// The same comparison for ids, looked up in those files that exist; results.IDsNotFound
        /// gets the ids still not found.
        /// </summary>
        public void SearchRowsInFiles(string[] files, List<string> ids, string key, string[] exclude, ref TableComparisonResults results)
        {
            List<string> notFound = new List<string>(ids);
            foreach (string file in files.Where(file => file != null && File.Exists(file)))
            {
                Dictionary<string, DataRow> lastRows = Index(XML.XMLADOFileToDataSet(file).Tables[0], key);
                foreach (DataRow row in this.Table.Rows.Cast<DataRow>().Where(row => notFound.Contains(row[key].ToString())).ToList())
                {
                    DataRow lastRow;
                    if (lastRows.TryGetValue(row[key].ToString(), out lastRow))
                    {
                        notFound.Remove(row[key].ToString());
                        this.RemoveIfUnchanged(row, lastRow, key, exclude, results);
                    }
                }
            }
            results.IDsNotFound.AddRange(notFound);
        }

        private static Dictionary<string, DataRow> Index(DataTable table, string key)
        {
            Dictionary<string, DataRow> rows = new Dictionary<string, DataRow>();
            foreach (DataRow row in table.Rows)
            {
                rows.TryAdd(row[key].ToString(), row);
            }
            return rows;
        }

        private void RemoveIfUnchanged(DataRow row, DataRow lastRow, string key, string[] exclude, TableComparisonResults results)
        {
            foreach (DataColumn column in this.Table.Columns)
            {
                if (column.ColumnName != key && !exclude.Contains(column.ColumnName)
                    && (!lastRow.Table.Columns.Contains(column.ColumnName) || lastRow[column.ColumnName].ToString() != row[column].ToString()))
                {
                    results.ChangedCount++;
                    return;
                }
            }
            this.Table.Rows.Remove(row);
        }
    }
}
