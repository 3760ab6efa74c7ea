/*
 * Connector for Vector Discovery sources whose rules read from NODES. After the base checks it
 * opens a trusted session from the service logon info file. When the session opens, it removes
 * older duplicate computers that share a serial number, adds missing fields, and fills in each
 * unassigned computer's organization from an offline-ID prefix, then an AD OU, then its domain.
 * Each step only fills NODES rows whose FKLOCATIONS is still NULL, so the order sets the priority.
 * The base result is returned unchanged.
 */
using System;
using System.Data;
using System.IO;

using MqCenCore;
using MqUtilsNET;
using VNDBUtils;


namespace VNExtConnector
{
    class VecDiscoveryConnector : GenericSQLQueryFilesExternalDataConnector
    {
        /// <summary>
        /// Number of leading characters of the $OfflineId property value that are compared with an
        /// organization's abbreviation.
        /// </summary>
        const int OFFLINE_PREFIX_LENGTH = 4;
        const string PROP_OFFLINE_ID = "$OfflineId";

        public VecDiscoveryConnector(ExtConnectorConfiguration config, DataTable dtQueryRules) : base(config, dtQueryRules)
        {
        }

        public static bool IsConnectorOfType(DataTable dtExportRules)
        {
            bool isOfType = false;
            foreach (DataRow row in dtExportRules.Rows)
            {
                string tSQLFrom = row.Get(ExtSystemQueryRule.FLD_FROM);

                if (tSQLFrom.Contains("NODES"))
                {
                    isOfType = true;
                    break;
                }
            }
            return isOfType;
        }

        public override bool OnBeforeQueryData(ExtSystemFileTx fileTx)
        {
            // The session work below runs whether or not the base checks succeeded; only their
            // result is returned.
            bool result = base.OnBeforeQueryData(fileTx);

            string serviceLogonInfoFile = VNLogonInfoFile.GetServiceLogonInfoFile();
            // Without a logon info file no session is opened and computers keep their current
            // organization; the warning is the only effect.
            if (!string.IsNullOrEmpty(serviceLogonInfoFile) && File.Exists(serviceLogonInfoFile))
            {
                // 1.- Open a session with the server.
                MqCensusSessionCore session = new MqCensusSessionCore();
                VNLogonInfoFile logon = new VNLogonInfoFile(serviceLogonInfoFile);
                if (session.OpenTrustedSession(logon.User, logon.CenSessionFile, "<TRUSTED_SESSION_KEY>"))
                {
                    // Duplicates are handled before any organization is assigned.
                    FixComputerUniqueness(session, this.Source);

                    SetComputerOrganization(session, Source);
                }

                // Called after both outcomes of the open attempt.
                session.CloseSession();

            }
            else
            {
                MqEventLog.LogInformation("The Vector Discovery connector can only set the Organization ID if it's local to the VIZOR server. " +
                    "Missing logon info file " + serviceLogonInfoFile, MqEventLog.EventLogLevel.Warning);
            }

            return result;
        }

        private void SetComputerOrganization(MqCensusSessionCore session, VNDataStore dsSource)
        {
            // We will set organization based on domain and configured identifier.
            Setup(session, dsSource);

            // The prefix match runs first and claims its rows; the OU and domain updates then only
            // see rows still without FKLOCATIONS.
            SetComputerOrganizationFromPrefix(dsSource, session);

            SetComputerOrganizationFromADDomain(dsSource, session);
        }

        /// <summary>
        /// Super-nasty-super-annoying patch for missing fields in 6.3 customer requirements for agent/vector discovery interfaceing.
        /// </summary>
        private void Setup(MqCensusSessionCore session, VNDataStore source)
        {
            // A failure here is logged and swallowed, so the organization updates that follow
            // still run.
            try
            {
                UsersSetup setup = new UsersSetup(session.Projects.GetUsersProject());
                setup.Setup_Fields();

                SetupVecDiscoverydb(session, source);
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }

        private void SetupVecDiscoverydb(MqCensusSessionCore session, VNDataStore source)
        {
            try { 
                SQLTable sqlTable = source.GetTable("PKGRPTDB");
                // The column is added only when it is missing, so repeated runs leave the table
                // unchanged.
                if (!sqlTable.FieldExists("ISPATCH"))
                {
                    string sql = "ALTER TABLE [PKGRPTDB] " + "ADD " + "ISPATCH nvarchar(10)";
                    source.ExecuteNonQuery(sql);
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
		}

        private void FixComputerUniqueness(MqCensusSessionCore session, VNDataStore source)
        {
            try
            {
                // Vector Discovery needs to fix/control duplicated computers that are reporting with different computer names
                SQLStatementBuilder sql = new SQLStatementBuilder();
                // Each returned row supplies one PCSERIALNUM, which is handled separately below.
                sql.SelectDuplicates("HWMAIN", new string[] { "PCSERIALNUM" });

                VNDataRowCollection dtDupes = source.ExecuteQuery_GetRows(sql);
                if (dtDupes != null)
                {
                    foreach (VNDataRow dupe in dtDupes)
                    {
                        RemoveDuplicatesOfSerialNumber(session, source, dupe.Get("PCSERIALNUM"));
                    }
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }

        private void RemoveDuplicatesOfSerialNumber(MqCensusSessionCore session, VNDataStore source, string sn)
        {
            try
            {
                // Blank serial numbers are skipped, so computers without a serial are never merged
                // together.
                if (!string.IsNullOrWhiteSpace(sn))
                {
                    string msg = "Removing old duplicates of the computer with serial number: " + sn;
                    SQLStatementBuilder sql = new SQLStatementBuilder();
                    sql.Select("HWMAIN", new string[] { "NODENAME", "FKNODES" });
                    sql.AddEqualCondition("PCSERIALNUM", sn);
                    // Newest HWDATE comes first, so the first row's NODENAME is kept. Example:
                    // rows PC-B (newest), PC-A, PC-B keep PC-B, remove PC-A once, and leave the
                    // later PC-B row alone.
                    sql.Sort("HWDATE", OrderDirection.Descending);
                    VNDataRowCollection rows = source.ExecuteQuery_GetRows(sql);

                    string computerToKeep = "";
                    foreach (VNDataRow row in rows)
                    {
                        if (string.IsNullOrEmpty(computerToKeep))
                        {
                            // This is the last computer. We will leave it.
                            computerToKeep = row.Get("NODENAME");
                            msg += "\nWe will keep the computer with the name: " + computerToKeep;
                        }
                        else if (computerToKeep != row.Get("NODENAME"))
                        {
                            // This one is an old copy, lets remove it....
                            VecDiscoveryComputer pc = new VecDiscoveryComputer(row.Get("NODENAME"), source);
                            // The removal needs the FKNODES identity as well as the name, and both
                            // are read from the same row.
                            pc.ID = row.GetL("FKNODES");
                            pc.RemoveBecauseDuplicateSerialNumber(session);
                            msg += "\nWe will remove the computer with the name: " + pc.ComputerName + " and Vector Discovery ID (tSID): " + pc.ID;
                        }
                    }
                    MqEventLog.LogInformation(msg, MqEventLog.EventLogLevel.Information);
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }

        private void SetComputerOrganizationFromPrefix(VNDataStore dsSource, MqCensusSessionCore session)
        {
            try
            {
                SetComputerOrganizationFromPrefix_RunSQL(dsSource, session.GetUsersDataStore());
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }

        private void SetComputerOrganizationFromPrefix_RunSQL(VNDataStore dsSource, VNDataStore dsUsers)
        {
            try
            {
                // Example: with the 4-character prefix, an $OfflineId of ABCD-0012 matches the
                // organization whose abbreviation is ABCD, and that NODES row gets the
                // organization's ID. Only organization-type users with an abbreviation are
                // matched.
                string strSQL = "UPDATE NODES SET FKLOCATIONS = U." + UserAccount.DtsFields.ID.Name +
                    " FROM NODES AS N " +
                    " LEFT JOIN NODEPROP AS NP ON N.NODENAME = NP.NODENAME" +
                    " LEFT JOIN " + QuoteIdentifier(dsUsers.DatabaseName) + ".dbo.tblUser AS U ON U." + UserAccount.DtsFields.Abbreviation.Name + " = SUBSTRING(NP.PROPVALUE, 1," + OFFLINE_PREFIX_LENGTH + ") " +
                    " WHERE FKLOCATIONS IS NULL " +
                    " AND NP.PROPNAME = '" + PROP_OFFLINE_ID + "' " +
                    " AND U." + UserAccount.DtsFields.Security_Type.Name + " = " + (int)UserSecurityType.Organization +
                    " AND U." + UserAccount.DtsFields.Abbreviation.Name + " IS NOT NULL ";
                // The users database is reached as [name].dbo.tblUser, so both databases must be
                // on the same server.
                dsSource.ExecuteNonQuery(strSQL);
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }

        private void SetComputerOrganizationFromADDomain(VNDataStore dsSource, MqCensusSessionCore session)
        {
            // This is what happens for all the computers that didn't have the OFFLINEID identifier.
            try
            {
                SetComputerOrganizationFromADOU_RunSQL(dsSource, session.GetUsersDataStore());
                SetComputerOrganizationFromDomain_RunSQL(dsSource, session.GetUsersDataStore());
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }

        private void SetComputerOrganizationFromADOU_RunSQL(VNDataStore dsSource, VNDataStore dsUsers)
        {
            try
            {
                // The domain is the OU name up to the first backslash, or the whole name when
                // there is none: CORP\Sales gives CORP, and CORP gives CORP.
                string strSQL = "UPDATE NODES SET FKLOCATIONS = U." + UserAccount.DtsFields.ID.Name +
                    " FROM NODES AS N " +
                    " LEFT JOIN ADOUMEMBERS AS AM ON N.NODENAME = AM.NODENAME" +
                    " LEFT JOIN ADOUNAMES AS AN ON AM.OUID = AN.OUID " +
                    " LEFT JOIN " + QuoteIdentifier(dsUsers.DatabaseName) + ".dbo.tblUser AS U ON U." + UserAccount.DtsFields.Network_Domain.Name + " = SUBSTRING(AN.OUNAME, 1, IIF(CHARINDEX('\\', AN.OUNAME, 1 )<1, LEN(AN.OUNAME), CHARINDEX( '\\', AN.OUNAME, 1 )-1 ) ) " +
                    " WHERE FKLOCATIONS IS NULL " + 
                    " AND U." + UserAccount.DtsFields.Security_Type.Name + " = " + (int)UserSecurityType.Organization +
                    " AND U." + UserAccount.DtsFields.Network_Domain.Name + " IS NOT NULL ";
                dsSource.ExecuteNonQuery(strSQL);
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }

        private void SetComputerOrganizationFromDomain_RunSQL(VNDataStore dsSource, VNDataStore dsUsers)
        {
            try
            {
                // Last fallback: NODES.DOMAINNAME is matched directly against an organization's
                // network domain.
                string strSQL = "UPDATE NODES SET FKLOCATIONS = U." + UserAccount.DtsFields.ID.Name +
                    " FROM NODES AS N " +
                    " LEFT JOIN " + QuoteIdentifier(dsUsers.DatabaseName) + ".dbo.tblUser AS U ON U." + UserAccount.DtsFields.Network_Domain.Name + " = N.DOMAINNAME " +
                    " WHERE FKLOCATIONS IS NULL " +
                    " AND U." + UserAccount.DtsFields.Security_Type.Name + " = " + (int)UserSecurityType.Organization +
                    " AND U." + UserAccount.DtsFields.Network_Domain.Name + " IS NOT NULL ";
                dsSource.ExecuteNonQuery(strSQL);
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }

        private static string QuoteIdentifier(string name)
        {
            // Brackets a database name and doubles any "]" inside it, so a]b becomes [a]]b]; null
            // gives [].
            return "[" + (name ?? "").Replace("]", "]]") + "]";
        }

        public override string GetSelectAppend()
        {

            // If an OrganizationID has been set, the we will use that as the default organization coming from the export.
            string organization = "";
            // Unlike the base version, Organization is always added: the configured ID as a
            // constant, or otherwise each row's FKLOCATIONS.
            if (!string.IsNullOrEmpty(Configuration.Settings.OrganizationID))
            {
                organization = ", " + Configuration.Settings.OrganizationID.SurroundSingleQuote();
            }
            else
            {
                // This exports the organization that the updates in OnBeforeQueryData wrote into
                // NODES.
                organization = ", FKLOCATIONS";
            }
            organization = organization + " AS " + "Organization".BracketString();

            // Location is added without the empty check the base version makes.
            return organization + ", " + Configuration.Settings.LocationID.SurroundSingleQuote() + " AS " + "Location".BracketString();
        }
    }
}
