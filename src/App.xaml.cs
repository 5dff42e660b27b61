using System;
using System.Diagnostics;
using System.Security.Principal;
using System.ServiceModel;
using System.Windows;
using MusicShareClient.Model;
using MusicShareClient.View;
using MusicShareClient.WCFServer;

namespace MusicShareClient
{
    /// <summary>
    /// Started as "server &lt;pid&gt;", as AdminHelper starts the elevated copy, the program hosts
    /// the admin service for process pid and shows no window. Otherwise it connects to the zone
    /// and shows the share list.
    /// </summary>
    public partial class App : Application
    {
        private ServiceHost _adminServer;

        public static bool IsAdministrator()
        {
            return new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator);
        }

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            if (e.Args.Length == 2 && e.Args[0] == "server")
            {
                StartAdminServer(int.Parse(e.Args[1]));
                return;
            }

            UpnpZoneProvider.Instance.Connect();
            MainWindow = new MainWindow();
            MainWindow.Show();
        }

        /// <summary>
        /// The client idles between calls for as long as it is open, so the session never times
        /// out on the server's side. The server shuts down when the client's process exits.
        /// </summary>
        private void StartAdminServer(int clientId)
        {
            var binding = new NetNamedPipeBinding { ReceiveTimeout = TimeSpan.MaxValue };
            _adminServer = new ServiceHost(typeof(AdminAction));
            _adminServer.AddServiceEndpoint(typeof(IAdminAction), binding, "net.pipe://localhost/" + clientId + "/MSCServer");
            _adminServer.Open();

            try
            {
                var client = Process.GetProcessById(clientId);
                client.Exited += (sender, args) => Dispatcher.BeginInvoke((Action)Shutdown);
                client.EnableRaisingEvents = true;
            }
            catch (ArgumentException)
            {
                // The client is already gone.
                Shutdown();
            }
        }
    }
}
