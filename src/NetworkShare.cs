/*
 * Describes one shared folder in the zone's list: its network path, an optional local path on this
 * computer, credentials and an online flag. One constructor reads the zone's Share record together
 * with its raw JSON object; the other two build a share from paths supplied directly.
 * ShareInfoJson and ShareInfo turn it back into the zone's form, with "smb:" added in front of
 * NetworkPath.
 */
using System;
using System.DirectoryServices.AccountManagement;
using System.IO;
using System.Linq;
using System.Management;
using System.Security;
using System.Security.Principal;
using log4net;
using MusicShareClient.Model.JSON;
using System.Security.AccessControl;


namespace MusicShareClient
{
    public class NetworkShare : INorlaNorSharable
    {
        private static readonly ILog Logger = LogManager.GetLogger(typeof(NetworkShare));
        #region Properties

        /// <summary>
        /// The raw JSON object that the zone record came from. ShareInfoJson writes the current
        /// values back into it.
        /// </summary>
        public dynamic jsonShare { get; private set; }

        public string LocalPath { get; private set; }
        public string NetworkPath { get; private set; }

        public string Username { get; private set; }
        public SecureString Password { get; private set; }

        /// <summary>
        /// Prefers LocalPath. Otherwise it takes the URI's AbsolutePath with "%20" turned back into
        /// spaces, so "/My%20Music" becomes "/My Music". If the text will not parse as a URI, it
        /// falls back to "/" plus the last segment.
        /// </summary>
        public string Path
        {
            get
            {
                try
                {
                    return LocalPath ?? new Uri(NetworkPath).AbsolutePath.RecoverSpaces();
                }
                catch (UriFormatException)
                {
                    return LocalPath ?? NetworkPath.GetAbsolutePath();
                }
            }
        }

        public bool IsOnline { get; private set; }

        public string Name { get; private set; }

        /// <summary>
        /// The host with only its first letter capitalized, so "FILESERVER" becomes "Fileserver". A
        /// path that will not parse as a URI is split by hand with GetHost.
        /// </summary>
        public string MachineName
        {
            get
            {
                string machineStr = string.Empty;
                try
                {
                    Uri uriMachine = new Uri(NetworkPath);
                    machineStr = uriMachine.Host;

                }
                catch (UriFormatException)
                {
                    machineStr = NetworkPath.GetHost();
                }
                return char.ToUpper(machineStr[0]) + machineStr.Substring(1).ToLower();
            }
        }

        #endregion

        #region Constructors

        /// <summary>
        /// /!\ Attention: Can be slow
        /// </summary>
        public NetworkShare(Share shareInfo, dynamic jsonObj, bool onlineTest = true)
        {
            jsonShare = jsonObj;

            NetworkPath = shareInfo.uri.Replace("smb:", "");
            Name = shareInfo.title;
            Username = shareInfo.userName;
            Password = shareInfo.password.SecureString();
            // When onlineTest is false, LocalPath stays null and IsOnline keeps its default of
            // false.
            if (onlineTest)
            {
                DetermineLocalPath();
                // Counts as online only when the share's host is this computer, compared without
                // regard to case.
                if (Environment.MachineName.ToLower() == MachineName.ToLower())
                {
                    IsOnline = true;
                    return;
                }
                IsOnline = false;
            }
        }


        /// <summary>
        /// Always counts as online. Name is the last folder of localpath and stays null when
        /// localpath is null.
        /// </summary>
        public NetworkShare(string localpath, string networkpath, string machinename, string username, SecureString password)
        {
            LocalPath = localpath;
            NetworkPath = networkpath;
            if (localpath != null)
            {
                var localPathDirectory = new DirectoryInfo(localpath);
                Name = localPathDirectory.Name;
            }
            
            Username = username;
            Password = password;
            IsOnline = true;
        }

        /// <summary>
        /// Name is taken from the last folder of the network path. IsOnline comes from a
        /// directory-exists test run inside a LoginContext built from these credentials.
        /// </summary>
        public NetworkShare(string path, string username, SecureString password)
        {
            LocalPath = null;
            NetworkPath = path;
            if (path != null)
            {
                var localPathDirectory = new DirectoryInfo(path);
                Name = localPathDirectory.Name;
            }

            Username = username;
            Password = password;
            CheckIfOnline();
        }
        #endregion

        /// <summary>
        /// Writes the current values, including the password as plain text, into the stored JSON
        /// object. If any write throws, it returns a new Share from ShareInfo instead.
        /// </summary>
        public dynamic ShareInfoJson()
        {
            try
            {
                jsonShare["uri"] = "smb:" + NetworkPath;
                jsonShare["title"] = Name;
                jsonShare["password"] = Password.ConvertToUnsecureString();
                jsonShare["userName"] = Username;
            }
            catch
            {
                return ShareInfo();
            }
            //not necessary since we are sending a reference
            return jsonShare;
        }

        /// <summary>
        /// Always returns true.
        /// </summary>
        public bool updateJsonShare(dynamic jsonObj)
        {
            try
            {
                jsonShare = jsonObj;
            }
            catch
            { }
            return true;
        }

        public Share ShareInfo()
        {
            return new Share
            {
                uri = "smb:" + NetworkPath,
                title = Name,
                password = Password.ConvertToUnsecureString(),
                userName = Username
            };
        }

        public bool Compare(Share share)
        {
            return share.Compare(this);
        }

        private void CheckIfOnline()
        {
            // The existence test runs while the LoginContext is open, so it uses that context and
            // not the caller's own access.
            using (var context = new Helper.LoginContext(Username, Password))
            {
                var netDir = new DirectoryInfo(NetworkPath);
                //A bit dumb but since we impersonate we can try this
                IsOnline = netDir.Exists;
            }
        }


        private void DetermineLocalPath()
        {
            // Only shares on this computer are looked up through WMI. The Win32_Share whose name
            // is NetworkPath's last segment, in any case, supplies LocalPath; with no match it
            // stays null.
            if (MachineName.ToUpper() == Environment.MachineName)
            {
                using (var allShares = new ManagementObjectSearcher("select * from Win32_Share"))
                using (var shares = allShares.Get())
                {
                    foreach (ManagementObject mo in shares)
                    {
                        if (string.Equals(NetworkPath.Split('/', '\\').Last(), mo["Name"] as string, StringComparison.OrdinalIgnoreCase))
                        {
                            LocalPath = mo["Path"] as string;
                            break;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns null when no Name was set.
        /// </summary>
        public override string ToString()
        {
            return Name;
        }
    }
}
