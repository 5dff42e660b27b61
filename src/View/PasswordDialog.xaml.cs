using System;
using System.Management;
using System.Windows;

namespace MusicShareClient.View
{
    /// <summary>
    /// Asks the credentials of a network folder. Share is made only on OK, and Successful says
    /// whether the folder could be reached with them.
    /// </summary>
    public partial class PasswordDialog : Window
    {
        private readonly string _networkPath;

        public NetworkShare Share { get; private set; }
        public bool Successful { get; private set; }

        public PasswordDialog(string path)
        {
            InitializeComponent();
            _networkPath = ToNetworkPath(path);
            PathText.Text = path;
        }

        /// <summary>
        /// Gives the //host/share/folder form: a UNC path with '/' for '\', and a mapped drive's
        /// letter replaced by the drive's UNC root. A path already in that form stays.
        /// </summary>
        private static string ToNetworkPath(string path)
        {
            if (!path.StartsWith(@"\\") && !path.StartsWith("//"))
            {
                var drive = path.Substring(0, 2);
                var disks = new ManagementObjectSearcher("select DeviceID, ProviderName from Win32_LogicalDisk");
                foreach (ManagementObject disk in disks.Get())
                {
                    if (string.Equals(disk["DeviceID"] as string, drive, StringComparison.OrdinalIgnoreCase))
                        path = disk["ProviderName"] + path.Substring(2);
                }
            }
            return path.Replace('\\', '/');
        }

        private void OkClick(object sender, RoutedEventArgs e)
        {
            Share = new NetworkShare(_networkPath, UserNameBox.Text, PasswordBox.SecurePassword);
            Successful = Share.IsOnline;
            Close();
        }

        private void CancelClick(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
