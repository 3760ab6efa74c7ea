/*
 * Checks how the connector factory picks and builds a connector from the settings and rules files
 * in the program's own folder. Each test runs inside InAppFolder, which afterwards removes those
 * files and any Output folder the run created.
 */
using System.Data;
using System.IO;

using MqCenCore;
using Xunit;

namespace VNExtConnector.Tests
{
    /// <summary>
    /// These use the program's own folder; they run one at a time and leave it as they found it.
    /// </summary>
    public class FactoryTests
    {
        /// <summary>
        /// The folder holding the assembly with ESA, where these tests put the settings and rules
        /// files the factory reads.
        /// </summary>
        private static readonly string AppFolder = Path.GetDirectoryName(typeof(ESA).Assembly.Location);

        private static void InAppFolder(System.Action test)
        {
            string output = Path.Combine(AppFolder, "Output");
            bool hadOutput = Directory.Exists(output);
            try
            {
                test();
            }
            finally
            {
                // Deleting a file that does not exist does not throw, so cleanup works however far
                // the test got.
                foreach (string file in new[] { "ExtConnectorSettings.xml", "VNExportRules.xml", "MqExportRules.xml" })
                {
                    File.Delete(Path.Combine(AppFolder, file));
                }
                // An Output folder that existed beforehand is left alone; only one created during
                // the test is removed.
                if (!hadOutput && Directory.Exists(output))
                {
                    Directory.Delete(output, true);
                }
            }
        }

        [Fact]
        public void GetDataConnector_ChoosesTheConnectorByTheRulesSource()
        {
            using (TestConnector source = new TestConnector("CREATE TABLE v_GS_INSTALLED_SOFTWARE (ProductName0 TEXT)"))
            {
                InAppFolder(() =>
                {
                    ExtConnectorConfiguration config = new ExtConnectorConfiguration(AppFolder);
                    config.Settings.Source.Location = source.Folder;
                    config.Settings.Source.Name = "source.db";
                    config.SaveToFile();
                    // Only the FROM clause differs between cases: a plain table gives the generic
                    // connector, v_R_System the SCCM one, and NODES with an alias the VecDiscovery
                    // one.
                    foreach ((string from, System.Type type) in new[] { ("Users", typeof(GenericSQLQueryFilesExternalDataConnector)),
                        ("v_R_System", typeof(SCCMConnector)), ("NODES AS N", typeof(VecDiscoveryConnector)) })
                    {
                        TestConnector.Rules("Name AS tSID", from, "out.xml").DataSet.WriteXml(Path.Combine(AppFolder, "VNExportRules.xml"));
                        ISQLQueryFilesExternalDataConnector connector = SQLQueryFilesExternalDataConnectorFactory.GetDataConnector();
                        Assert.IsType(type, connector);
                        // The connector is expected to carry the settings saved above rather than
                        // defaults.
                        Assert.Equal(source.Folder, connector.Configuration.Settings.Source.Location);
                    }

                    // An unreachable source still gets its connector, which then asks for the settings.
                    config.Settings.Source.Name = "missing.db";
                    config.SaveToFile();
                    TestConnector.Rules("Name AS tSID", "v_R_System", "out.xml").DataSet.WriteXml(Path.Combine(AppFolder, "VNExportRules.xml"));
                    Assert.IsType<SCCMConnector>(SQLQueryFilesExternalDataConnectorFactory.GetDataConnector());
                });
            }
        }

        [Fact]
        public void GetDataConnector_ConvertsTheOldRulesFileAndGivesNullWithoutRules()
        {
            InAppFolder(() =>
            {
                // With no rules file under either name, the factory is expected to give null.
                Assert.Null(SQLQueryFilesExternalDataConnectorFactory.GetDataConnector());

                // The older file name is written with its schema, and reading it is expected to
                // produce VNExportRules.xml with the same rows.
                TestConnector.Rules("Name AS tSID", "Users", "out.xml").DataSet.WriteXml(Path.Combine(AppFolder, "MqExportRules.xml"), XmlWriteMode.WriteSchema);
                ISQLQueryFilesExternalDataConnector connector = SQLQueryFilesExternalDataConnectorFactory.GetDataConnector();
                Assert.Equal("Users", connector.QueryRules.Rows[0]["tSQLFrom"]);
                Assert.True(File.Exists(Path.Combine(AppFolder, "VNExportRules.xml")));
            });
        }
    }
}
