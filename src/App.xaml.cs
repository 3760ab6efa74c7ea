/*
 * On startup it runs one ESA query-and-transfer pass and then shuts down with the Succeeded result
 * code; the Exit handler does nothing.
 */
using System.Windows;

using MqUtilsNET;
using VNDBUtils;


namespace VNExtConnector
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        private void App_OnStartup(object sender, StartupEventArgs e)
        {
            ESA esa = new ESA();
            esa.QueryAndTransfer();

            Shutdown((int)Result.Succeeded);
        }

        void Application_Exit(object sender, ExitEventArgs e)
        {
        }

    }

}
