/*
 * Settings dialog shown when the source test connection fails. Save reloads the configuration from
 * the executable's folder, then overwrites the source server, database, login and encrypted
 * password, plus the VIZOR URL and the organization and location IDs. It fixes the provider to SQL
 * Server, writes the file and hides the window.
 */
using System;
using System.IO;
using System.Windows;
using System.Reflection;

using MqCenCore;
using MqUtilsNET;
using VNDBUtils;


namespace VNExtConnector
{
    /// <summary>
    /// Interaction logic for SourceDS.xaml
    /// </summary>
    public partial class SourceDSForm : Window
    {
        public SourceDSForm()
        {
            InitializeComponent();
        }

        private void cmdSave_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                string appFolder = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                ExtConnectorConfiguration config = new ExtConnectorConfiguration(appFolder);
                config.Settings.Source.Location = txtSQLServer.Text;
                config.Settings.Source.Name = txtDatabaseName.Text;
                // A null IsChecked counts as unchecked.
                config.Settings.Source.WindowsAuthentication = chkWindowsAuthentication.IsChecked ?? false;
                config.Settings.Source.Username = txtLogon.Text;

                config.Settings.Source.Password = Crypto.Encrypt(txtPwd.Password, "<ENCRYPTION_KEY>");
                config.Settings.Source.Crypt = "<CRYPT_ID>";
                
                config.Settings.Source.Provider = (int)SourceType.SQLServer;
                config.Settings.Source.DSType = (int)SourceDSType.DataStore;

                config.Settings.VIZORURL = txtVZURL.Text; 
                config.Settings.OrganizationID = txtOrganizationID.Text;
                config.Settings.LocationID = txtLocationID.Text;

                config.SaveToFile();
                this.Hide();
            }
            catch (Exception ex)
            {
                // Errors are shown to the user rather than logged, and the window stays open so
                // the values can be corrected.
                MessageBox.Show("An error occured. Please view the Application Event Log for more information.\n" + ex);
            }
        }

    }
}
