/*
 * Provides the fixtures the tests share. TestConnector makes a temporary folder, a connector
 * configuration rooted there and a SQLite file source.db filled by the given SQL, and builds rules
 * tables and loaded rules. ImportServer is a loopback HTTP listener that records each upload and
 * answers with a settable status. Tests wrap both in using blocks so the folder is deleted and the
 * listener closed.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;

using MqCenCore;
using Xunit;

namespace VNExtConnector.Tests
{
    /// <summary>
    /// A temporary connector folder whose settings point at a SQLite source made by the test.
    /// </summary>
    sealed class TestConnector : IDisposable
    {
        public TestConnector(params string[] sourceSql)
        {
            // A new uniquely named temp subdirectory per instance keeps instances from sharing
            // files.
            this.Folder = Directory.CreateTempSubdirectory("vnext").FullName;
            this.Config = new ExtConnectorConfiguration(this.Folder);
            this.Config.Settings.Source.Location = this.Folder;
            this.Config.Settings.Source.Name = "source.db";
            this.Execute(sourceSql);
        }

        public string Folder { get; }
        public ExtConnectorConfiguration Config { get; }

        public void Execute(params string[] sql)
        {
            // Pooling=False lets the file handle close with the connection, so Dispose can delete
            // the folder and the code under test can open the same file.
            using (SqliteConnection connection = new SqliteConnection("Data Source=" + Path.Combine(this.Folder, "source.db") + ";Pooling=False"))
            {
                connection.Open();
                foreach (string statement in sql)
                {
                    // Each statement runs on its own, so one that throws stops the rest and fails
                    // the test.
                    new SqliteCommand(statement, connection).ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Loads the rule through the connector, as ESA does.
        /// </summary>
        public ExtSystemQueryRule Rule(ISQLQueryFilesExternalDataConnector connector, DataRow row)
        {
            ExtSystemQueryRule rule = new ExtSystemQueryRule(connector);
            // Load returning false means the row was refused, which fails the test here instead of
            // later.
            Assert.True(rule.Load(row));
            return rule;
        }

        public void Dispose()
        {
            Directory.Delete(this.Folder, true);
        }

        /// <summary>
        /// A rules table with the columns of VNExportRules.xml and one row.
        /// </summary>
        public static DataTable Rules(string select, string from, string target, string folder = "ImportFolder", string where = null, int specialFilter = 0, string filterField = null)
        {
            DataTable table = new DataSet().Tables.Add("Table");
            // The order of these names must match the order of the values passed to Rows.Add
            // below.
            foreach (string column in new[] { "nDSID", "tSQLSelect", "tSQLFrom", "tSQLWhere", "tSQLOrderBy", "tSQLGroupBy", "tTargetPath", "tImportRuleFolder", "nSpecialFilter", "tFilterField" })
            {
                table.Columns.Add(column);
            }
            table.Rows.Add(1, select, from, where, null, null, target, folder, specialFilter, filterField);
            return table;
        }
    }

    /// <summary>
    /// The import server behind VIZORURL, on 127.0.0.1: keeps what each upload posts and answers
    /// with Status.
    /// </summary>
    sealed class ImportServer : IDisposable
    {
        private HttpListener _listener = new HttpListener();

        public ImportServer()
        {
            // Binding to port 0 lets the system pick a free port, which is read and released
            // before HttpListener takes it.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            this.Url = "http://127.0.0.1:" + port + "/import/";
            this._listener.Prefixes.Add(this.Url);
            this._listener.Start();
            Task.Run(this.Serve);
        }

        public string Url { get; }
        public int Status { get; set; } = 200;
        public List<(string ImpID, string FN, string Body)> Received { get; } = new List<(string, string, string)>();

        private async Task Serve()
        {
            // Every request, refused or not, is recorded, so Received also holds uploads answered
            // with an error status.
            while (this._listener.IsListening)
            {
                HttpListenerContext context = await this._listener.GetContextAsync();
                string body = new StreamReader(context.Request.InputStream).ReadToEnd();
                lock (this.Received)
                {
                    // ImpID and FN come from the query string, the body from the request stream.
                    this.Received.Add((context.Request.QueryString["ImpID"], context.Request.QueryString["FN"], body));
                }
                context.Response.StatusCode = this.Status;
                context.Response.Close();
            }
        }

        public void Dispose()
        {
            this._listener.Close();
        }
    }
}
