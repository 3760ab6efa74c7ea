/*
 * Exercises the generic SQL-query connector end to end: filtering while a rule loads, writing a
 * CSV into a local upload folder, sending per-range XML files and later only per-entity
 * differences to an import server, and clearing saved last data. Rules come from
 * TestConnector.Rules and uploads go to an ImportServer on loopback. Each test then reads results
 * back from the source, the file system or the server's Received list.
 */
using System.Data;
using System.IO;
using System.Linq;

using Xunit;

namespace VNExtConnector.Tests
{
    public class ExportTests
    {
        [Fact]
        public void Load_LicensedApplicationsFilter_LeavesOutComponentsAndKeepsTheRulesWhere()
        {
            // Of the four rows, the WHERE clause drops the one with a NULL publisher, and special
            // filter 1 on ProductName0 is expected to drop the runtime and the setup helper,
            // leaving one application.
            using (TestConnector source = new TestConnector("CREATE TABLE Software (ProductName0 TEXT, Publisher TEXT)",
                "INSERT INTO Software VALUES ('Microsoft .NET Runtime', 'Microsoft'), ('Visio Professional', 'Microsoft'), ('Setup Helper', 'Acme'), ('Unknown Tool', NULL)"))
            {
                source.Config.Settings.OrganizationID = "ORG1";
                source.Config.Settings.LocationID = "LOC1";
                GenericSQLQueryFilesExternalDataConnector connector = new GenericSQLQueryFilesExternalDataConnector(source.Config, null);
                DataTable rules = TestConnector.Rules("ProductName0 AS tSID", "Software", "sw.xml", where: "Publisher IS NOT NULL", specialFilter: 1, filterField: "ProductName0");
                ExtSystemQueryRule rule = source.Rule(connector, rules.Rows[0]);

                DataRow row = (DataRow)Assert.Single(connector.Source.ExecuteQuery(rule.SQLQuery.GetSQL()).Tables[0].Rows);
                Assert.Equal("Visio Professional", row["tSID"]);
                // Organization and Location are not in the SELECT; they are expected to come from
                // the settings set above.
                Assert.Equal("ORG1", row["Organization"]);
                Assert.Equal("LOC1", row["Location"]);
            }
        }

        [Fact]
        public void OneFile_CsvRule_CopiesIntoTheUploadFolderAndKeepsTheOldFile()
        {
            using (TestConnector source = new TestConnector("CREATE TABLE Users (Name TEXT, Mail TEXT)",
                "INSERT INTO Users VALUES ('Ann', 'ann@example.org'), ('Bob, Jr.', 'bob@example.org')"))
            {
                // This folder is passed as the rule's tImportRuleFolder, the fourth argument of
                // Rules.
                string upload = Directory.CreateDirectory(Path.Combine(source.Folder, "upload")).FullName;
                File.WriteAllText(Path.Combine(upload, "users.csv"), "old");
                GenericSQLQueryFilesExternalDataConnector connector = new GenericSQLQueryFilesExternalDataConnector(source.Config, null);
                ExtSystemQueryRule rule = source.Rule(connector, TestConnector.Rules("Name AS tSID, Mail", "Users", "users.csv", upload).Rows[0]);

                string log;
                new ESA_EntGrpQuery_OneFile(source.Config.OutputPath, source.Config.Settings)
                    .QueryAndTransfer(rule, connector.Source, new ExtSystemFileTx(source.Config.Settings, source.Config.OutputPath), out log);

                // The header uses the aliased column name, and a value containing a comma is
                // quoted while plain values are not.
                Assert.Equal(new[] { "tSID,Mail", "Ann,ann@example.org", "\"Bob, Jr.\",bob@example.org" }, File.ReadAllLines(Path.Combine(upload, "users.csv")));
                // The file already in the upload folder is kept as a .bak copy instead of being
                // overwritten.
                Assert.Equal("old", File.ReadAllText(Path.Combine(upload, "users.csv.bak")));
                // Once copied to the upload folder, nothing is left behind in the output folder.
                Assert.False(File.Exists(Path.Combine(source.Config.OutputPath, "users.csv")));

                // A refused upload keeps the file in the output folder.
                using (ImportServer server = new ImportServer { Status = 500 })
                {
                    source.Config.Settings.VIZORURL = server.Url;
                    // With a server folder and a server URL set, the file goes to the import
                    // server instead, which here answers 500.
                    rule.UploadServerFolder = "Import Users";
                    new ESA_EntGrpQuery_OneFile(source.Config.OutputPath, source.Config.Settings)
                        .QueryAndTransfer(rule, connector.Source, new ExtSystemFileTx(source.Config.Settings, source.Config.OutputPath), out log);
                    Assert.True(File.Exists(Path.Combine(source.Config.OutputPath, "users.csv")));
                }
            }
        }

        [Fact]
        public void DiffPerEntity_SecondRunUploadsOnlyTheChangedEntity()
        {
            using (ImportServer server = new ImportServer())
            using (TestConnector source = new TestConnector("CREATE TABLE Items (Id INTEGER, Name TEXT)",
                "WITH RECURSIVE n(i) AS (SELECT 1 UNION ALL SELECT i + 1 FROM n WHERE i < 150) INSERT INTO Items SELECT 151 - i, 'Item ' || (151 - i) FROM n"))
            {
                source.Config.Settings.OrganizationID = "ORG1";
                source.Config.Settings.VIZORURL = server.Url;
                GenericSQLQueryFilesExternalDataConnector connector = new GenericSQLQueryFilesExternalDataConnector(source.Config, null);
                ExtSystemQueryRule rule = source.Rule(connector, TestConnector.Rules("Id AS tSID, Name", "Items", "items.xml").Rows[0]);
                ESA_EntGrpQuery_DiffPerEntity_VarFiles exporter = new ESA_EntGrpQuery_DiffPerEntity_VarFiles(source.Config.OutputPath, source.Config.Settings);
                ExtSystemFileTx fileTx = new ExtSystemFileTx(source.Config.Settings, source.Config.OutputPath);

                // A refused upload leaves no last data, so the next run sends the whole ranges again.
                string log;
                // The server reads Status per request, so switching it between calls changes only
                // the answers to the next run's uploads.
                server.Status = 500;
                exporter.QueryAndTransfer(rule, connector.Source, fileTx, out log);
                server.Status = 200;
                server.Received.Clear();
                exporter.QueryAndTransfer(rule, connector.Source, fileTx, out log);
                // Each range file is named from the rule's target plus the range and .range.xml;
                // with 150 entities the second range is only partly filled.
                Assert.Equal(new[] { "items.xml_1-100.range.xml", "items.xml_101-200.range.xml" }, server.Received.Select(upload => upload.FN));
                // An accepted upload keeps a copy under last, which the next run compares against.
                Assert.True(File.Exists(Path.Combine(source.Config.OutputPath, "last", "items.xml_101-200.range.xml")));

                // Id 5 changes; with Id 50 gone, the unchanged Id 101 moves into the first range.
                server.Received.Clear();
                source.Execute("UPDATE Items SET Name = 'Renamed' WHERE Id = 5", "DELETE FROM Items WHERE Id = 50");
                exporter.QueryAndTransfer(rule, connector.Source, fileTx, out log);

                // Only the first range changed, so one diff file is sent, and the deletion of Id
                // 50 does not show up as a row of its own.
                var diff = Assert.Single(server.Received);
                Assert.Equal("items.xml_1-100.diff.xml", diff.FN);
                DataSet uploaded = new DataSet();
                uploaded.ReadXml(new StringReader(diff.Body));
                DataRow row = (DataRow)Assert.Single(uploaded.Tables[0].Rows);
                // The uploaded tSID carries the organization ID after an underscore: Id 5 with
                // ORG1 gives 5_ORG1.
                Assert.Equal("5_ORG1", row["tSID"]);
                Assert.Equal("Renamed", row["Name"]);
                Assert.Contains("Changed entities:1", log);
            }
        }

        [Fact]
        public void DeleteFiles_LastFolderFilter_RemovesEveryLastDataFile()
        {
            using (TestConnector folder = new TestConnector())
            {
                string output = folder.Config.OutputPath;
                string last = Directory.CreateDirectory(Path.Combine(output, "last")).FullName;
                File.WriteAllText(Path.Combine(last, "a.xml_1-100.range.xml"), "");
                File.WriteAllText(Path.Combine(last, "b.xml_101-200.range.xml"), "");
                File.WriteAllText(Path.Combine(output, "c.xml"), "");

                // Only files matching the last-folder filter are removed; c.xml in the output
                // folder stays.
                LastData.DeleteFiles(output, LastData.LastFolderFilter);

                Assert.Empty(Directory.GetFiles(last));
                Assert.True(File.Exists(Path.Combine(output, "c.xml")));
            }
        }
    }
}
