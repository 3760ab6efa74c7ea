// Working replacement of the maker's library MqCenCore, written for this machine: only the members
// that the connector calls. The server session is a plain stand-in for a server that is not here.
using System;
using System.IO;
using System.Xml.Linq;
using System.Xml.Serialization;

using VNDBUtils;

namespace MqCenCore
{
    public class ExtConnectorSettings
    {
        public string OrganizationID { get; set; }
        public string LocationID { get; set; }
        public string VIZORURL { get; set; }
        public SourceDS Source { get; set; } = new SourceDS();
    }

    /// <summary>
    /// The connector's folder: its settings file ExtConnectorSettings.xml and its Output folder.
    /// </summary>
    public class ExtConnectorConfiguration
    {
        private const string FILE_SETTINGS = "ExtConnectorSettings.xml";

        public ExtConnectorConfiguration(string connectorPath)
        {
            this.ConnectorPath = connectorPath;
            this.Settings = new ExtConnectorSettings();
            string file = Path.Combine(connectorPath, FILE_SETTINGS);
            if (File.Exists(file))
            {
                using (FileStream stream = File.OpenRead(file))
                {
                    this.Settings = (ExtConnectorSettings)new XmlSerializer(typeof(ExtConnectorSettings)).Deserialize(stream);
                }
            }
            this.OutputPath = Path.Combine(connectorPath, "Output");
            Directory.CreateDirectory(this.OutputPath);
        }

        public string ConnectorPath { get; }
        public ExtConnectorSettings Settings { get; }
        public string OutputPath { get; }

        public VNDataStore GetSourceDS()
        {
            return new VNDataStore(this.Settings.Source);
        }

        public void SaveToFile()
        {
            using (FileStream stream = File.Create(Path.Combine(this.ConnectorPath, FILE_SETTINGS)))
            {
                new XmlSerializer(typeof(ExtConnectorSettings)).Serialize(stream, this.Settings);
            }
        }
    }

    public static class MqCenUtils
    {
        public static string URLEncode(string text)
        {
            return Uri.EscapeDataString(text ?? "");
        }
    }

    // Stand-in for the server session: there is no server here. The session file holds the path of
    // the users' SQLite database.

    public class VNLogonInfoFile
    {
        public VNLogonInfoFile(string file)
        {
            XElement root = XDocument.Load(file).Root;
            this.User = (string)root.Element("User");
            this.CenSessionFile = (string)root.Element("CenSessionFile");
        }

        public string User { get; }
        public string CenSessionFile { get; }

        public static string GetServiceLogonInfoFile()
        {
            return Path.Combine(AppContext.BaseDirectory, "ServiceLogon.xml");
        }
    }

    public class MqCensusSessionCore
    {
        private string _usersDatabase;

        public Projects Projects { get; private set; }

        public bool OpenTrustedSession(string user, string sessionFile, string key)
        {
            if (string.IsNullOrEmpty(user) || !File.Exists(sessionFile))
                return false;
            this._usersDatabase = File.ReadAllText(sessionFile).Trim();
            this.Projects = new Projects(this.GetUsersDataStore());
            return true;
        }

        public VNDataStore GetUsersDataStore()
        {
            return new VNDataStore(new SourceDS { Location = Path.GetDirectoryName(this._usersDatabase), Name = Path.GetFileName(this._usersDatabase) });
        }

        public void CloseSession()
        {
            this._usersDatabase = null;
            this.Projects = null;
        }
    }

    public class Projects
    {
        private VNDataStore _users;

        public Projects(VNDataStore users)
        {
            this._users = users;
        }

        public VNDataStore GetUsersProject()
        {
            return this._users;
        }
    }

    public class UsersSetup
    {
        private VNDataStore _users;

        public UsersSetup(VNDataStore usersProject)
        {
            this._users = usersProject;
        }

        /// <summary>
        /// Adds to tblUser the fields of UserAccount.DtsFields that it lacks.
        /// </summary>
        public void Setup_Fields()
        {
            SQLTable table = this._users.GetTable("tblUser");
            foreach (UserAccount.DtsField field in new[] { UserAccount.DtsFields.ID, UserAccount.DtsFields.Abbreviation, UserAccount.DtsFields.Security_Type, UserAccount.DtsFields.Network_Domain })
            {
                if (!table.FieldExists(field.Name))
                    this._users.ExecuteNonQuery("ALTER TABLE tblUser ADD " + field.Name);
            }
        }
    }

    public class UserAccount
    {
        public class DtsField
        {
            public string Name { get; set; }
        }

        public static class DtsFields
        {
            public static readonly DtsField ID = new DtsField { Name = "ID" };
            public static readonly DtsField Abbreviation = new DtsField { Name = "Abbreviation" };
            public static readonly DtsField Security_Type = new DtsField { Name = "Security_Type" };
            public static readonly DtsField Network_Domain = new DtsField { Name = "Network_Domain" };
        }
    }

    public enum UserSecurityType
    {
        Organization = 1
    }
}
