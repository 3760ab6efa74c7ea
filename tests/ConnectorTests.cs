/*
 * Checks the connectors that choose or build their own queries: the SCCM connector switching to
 * the add/remove-programs rules, and the VecDiscovery connector's appended columns and private
 * database repair steps. Each test builds a throwaway SQLite source through TestConnector, loads a
 * rule through the connector and runs that rule's SQL against the connector's own Source. The
 * asserts therefore see the same rows an export would read.
 */
using System;
using System.Data;
using System.IO;
using System.Linq;
using System.Reflection;

using MqCenCore;
using Xunit;

namespace VNExtConnector.Tests
{
    public class ConnectorTests
    {
        /// <summary>
        /// The installed-software view gets 19 rows from the recursive CTE, one short of 20, so the
        /// connector is expected to replace the given rules with those in VNExportRulesARP.xml. The
        /// add/remove view holds a duplicate name to show that the ARP query returns each name
        /// once.
        /// </summary>
        [Fact]
        public void SCCMConnector_TakesTheARPRulesWhileInstalledSoftwareHasFewerThan20Rows()
        {
            using (TestConnector source = new TestConnector("CREATE TABLE v_GS_INSTALLED_SOFTWARE (ProductName0 TEXT)",
                "CREATE TABLE v_Add_Remove_Programs (ProductName0 TEXT)",
                "WITH RECURSIVE n(i) AS (SELECT 1 UNION ALL SELECT i + 1 FROM n WHERE i < 19) INSERT INTO v_GS_INSTALLED_SOFTWARE SELECT 'App ' || i FROM n",
                "INSERT INTO v_Add_Remove_Programs VALUES ('Visio'), ('Project'), ('Visio')"))
            {
                // The ARP rules file is read from the source folder, so it is copied there from
                // the test output folder before the connector is built.
                File.Copy(Path.Combine(AppContext.BaseDirectory, "VNExportRulesARP.xml"), Path.Combine(source.Folder, "VNExportRulesARP.xml"));
                DataTable given = TestConnector.Rules("ResourceID AS tSID", "v_R_System", "systems.xml");

                SCCMConnector connector = new SCCMConnector(source.Config, given);
                ExtSystemQueryRule rule = source.Rule(connector, connector.QueryRules.Rows[0]);
                Assert.StartsWith(SCCMConnector.BASE_FILE_NAME_SW_INSTALLATIONS, rule.OutputBaseFile);
                DataTable result = connector.Source.ExecuteQuery(rule.SQLQuery.GetSQL()).Tables[0];
                Assert.Equal(new[] { "Project", "Visio" }, result.Rows.Cast<DataRow>().Select(row => (string)row["tSID"]).OrderBy(name => name));

                // A 20th row reaches the threshold, and a new connector then keeps the very
                // DataTable it was given.
                source.Execute("INSERT INTO v_GS_INSTALLED_SOFTWARE VALUES ('App 20')");
                Assert.Same(given, new SCCMConnector(source.Config, given).QueryRules);
            }
        }

        [Fact]
        public void VecDiscovery_SelectAppend_TakesTheOrganizationFromFKLOCATIONS()
        {
            using (TestConnector source = new TestConnector("CREATE TABLE NODES (NODENAME TEXT, FKLOCATIONS INTEGER)", "INSERT INTO NODES VALUES ('PC1', 7)"))
            {
                VecDiscoveryConnector connector = new VecDiscoveryConnector(source.Config, null);
                ExtSystemQueryRule rule = source.Rule(connector, TestConnector.Rules("NODENAME AS tSID", "NODES", "nodes.xml").Rows[0]);

                DataRow row = (DataRow)Assert.Single(connector.Source.ExecuteQuery(rule.SQLQuery.GetSQL()).Tables[0].Rows);
                // SQLite hands back INTEGER 7 as a long, hence 7L, while Location has no source
                // column and is expected as an empty string.
                Assert.Equal(7L, row["Organization"]);
                Assert.Equal("", row["Location"]);
            }
        }

        /// <summary>
        /// Calls a non-public instance method by name, passing a fresh session and the connector's
        /// Source, so the target must take exactly those two arguments in that order.
        /// </summary>
        private static void Invoke(VecDiscoveryConnector connector, string method)
        {
            typeof(VecDiscoveryConnector).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(connector, new object[] { new MqCensusSessionCore(), connector.Source });
        }

        [Fact]
        public void VecDiscovery_FixComputerUniqueness_KeepsTheNewestComputerOfASerialNumber()
        {
            // Three computers share one serial number, and only the one with the newest HWDATE
            // should survive. The single-computer serial and both blank serials are left alone.
            // NODES mirrors HWMAIN so the test can see that removed computers leave both tables.
            using (TestConnector source = new TestConnector("CREATE TABLE HWMAIN (NODENAME TEXT, FKNODES INTEGER, PCSERIALNUM TEXT, HWDATE TEXT)",
                "CREATE TABLE NODES (NODENAME TEXT)",
                "INSERT INTO HWMAIN VALUES ('OLD', 1, 'SN1', '2020-01-01'), ('NEW', 2, 'SN1', '2024-01-01'), ('OLDER', 3, 'SN1', '2019-01-01'), "
                    + "('OTHER', 4, 'SN2', '2018-01-01'), ('BLANK1', 5, '', '2018-01-01'), ('BLANK2', 6, '', '2019-01-01')",
                "INSERT INTO NODES SELECT NODENAME FROM HWMAIN"))
            {
                VecDiscoveryConnector connector = new VecDiscoveryConnector(source.Config, null);
                Invoke(connector, "FixComputerUniqueness");

                // Listed alphabetically because the query below orders by NODENAME.
                string[] kept = { "BLANK1", "BLANK2", "NEW", "OTHER" };
                foreach (string table in new[] { "HWMAIN", "NODES" })
                {
                    DataTable rows = connector.Source.ExecuteQuery("SELECT NODENAME FROM " + table + " ORDER BY NODENAME").Tables[0];
                    Assert.Equal(kept, rows.Rows.Cast<DataRow>().Select(row => (string)row["NODENAME"]));
                }
            }
        }

        [Fact]
        public void VecDiscovery_SetupVecDiscoverydb_AddsISPATCH()
        {
            using (TestConnector source = new TestConnector("CREATE TABLE PKGRPTDB (PKGNAME TEXT)"))
            {
                VecDiscoveryConnector connector = new VecDiscoveryConnector(source.Config, null);
                Invoke(connector, "SetupVecDiscoverydb");
                // Throws, and so fails the test, if the setup step did not add the ISPATCH column.
                source.Execute("SELECT ISPATCH FROM PKGRPTDB");
            }
        }
    }
}
