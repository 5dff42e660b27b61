/*
 * Runs share administration in a separate process: the constructor starts the entry executable
 * again with the argument "server" and this process id, elevated through the "runas" verb, waits
 * three seconds, then opens an IAdminAction channel over a named pipe whose address holds the same
 * id. The single instance is created lazily under a lock. A failed start throws to the caller and
 * leaves no instance. Creating shares, removing them and the admin check all go through that
 * channel, and AddShareToWindows first picks a free share name.
 */
using log4net;
using MusicShareClient.WCFServer;
using System;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Reflection;
using System.ServiceModel;

namespace MusicShareClient.Model
{
    internal class AdminHelper
    {
        private static readonly ILog Logger = LogManager.GetLogger(typeof(AdminHelper));
        /// <summary>
        /// Credentials attached to each NetworkShare that AddShareToWindows returns.
        /// </summary>
        private const string NorlaNorUsername = "NorlaNor";
        private const string NorlaNorPassword = "<share-password>";

        /// <summary>
        /// Volatile so that the unlocked first check in Instance never reads a half-published
        /// object.
        /// </summary>
        private static volatile AdminHelper _instance;

        public static AdminHelper Instance
        {
            get
            {
                if (_instance == null)
                {
                    lock (SyncRoot)
                    {
                        // The second check inside the lock stops two threads that both saw null
                        // from each starting a server process.
                        if (_instance == null) _instance = new AdminHelper();
                    }
                }

                return _instance;
            }
        }

        /// <summary>
        /// Performs the same creation as Instance without returning the object, so the process
        /// start and its three-second wait can be made to happen at a chosen moment.
        /// </summary>
        public static void CreateInstance()
        {
            lock (SyncRoot)
            {
                if (_instance == null) _instance = new AdminHelper();
            }
        }

        private Process _wcfServer;

        [SuppressMessage("ReSharper", "LocalizableElement")]
        public AdminHelper()
        {
            var startInfo = new ProcessStartInfo();
            var assembly = Assembly.GetEntryAssembly();
            startInfo.FileName = assembly.Location;
            startInfo.Arguments = "server " + Process.GetCurrentProcess().Id;

            var osInfo = Environment.OSVersion;
            // On Windows 5.1, elevation is requested only when this process is not already an
            // administrator; on every other version it is always requested.
            if (osInfo.Platform == PlatformID.Win32NT &&
                osInfo.Version.Major == 5 &&
                osInfo.Version.Minor == 1)
            {
                if (!App.IsAdministrator())
                    startInfo.Verb = "runas";
            }
            else
            {
                startInfo.Verb = "runas";
            }

            Logger.Info("adminServer.Verb: " + startInfo.Verb);
            try
            {
                _wcfServer = Process.Start(startInfo);
                System.Threading.Thread.Sleep(3000);
                var factory = new ChannelFactory<IAdminAction>(new NetNamedPipeBinding(), new EndpointAddress("net.pipe://localhost/" + Process.GetCurrentProcess().Id + "/MSCServer"));
                AdminInterface = factory.CreateChannel();
                ((IContextChannel)AdminInterface).OperationTimeout = TimeSpan.FromHours(1);
            }
            catch (Exception e)
            {
                // If the start fails, for example because elevation was declined, the exception
                // (a Win32Exception) reaches the caller and the next use tries again.
                Logger.Error("Exception CreateChannel: " + e.Message);
                throw;
            }
        }

        public IAdminAction AdminInterface
        {
            get;
            set;
        }

        private static readonly object SyncRoot = new object();

        public NetworkShare AddShareToWindows(string path)
        {
            if (path == null)
                throw new ArgumentNullException("path");

            var shareName = GenerateShareName(path);
            // For machine PC1 and share name Music this gives //PC1/Music; the share object is
            // built before the server call and discarded if CreateShare fails.
            var networkPath = string.Format("//{0}/{1}", Environment.MachineName, shareName);

            var share = new NetworkShare(path, networkPath, Environment.MachineName, NorlaNorUsername, NorlaNorPassword.SecureString());
            if (!AdminInterface.CreateShare(shareName, path))
                return null;
            return share;
        }

        /// <summary>
        /// Tries the folder's own name, then appends _0, _1 and so on until the server reports the
        /// name free; e.g. with "Music" and "Music_0" taken it returns "Music_1". Each try costs
        /// one call over the pipe.
        /// </summary>
        private string GenerateShareName(string path)
        {
            var directoryInfo = new System.IO.DirectoryInfo(path);
            var i = 0;
            var shareName = directoryInfo.Name;
            while (AdminInterface.IsShareNameAlreadyUsed(shareName))
            {
                Logger.Info("ShareName: " + shareName + " is already used");
                shareName = directoryInfo.Name + "_" + i;
                i++;
            }
            return shareName;
        }

        public void RemoveShareFromWindows(INorlaNorSharable share)
        {
            if (share == null)
                throw new ArgumentNullException("share");
            // Only shares on this machine are removed; shares from other machines return silently.
            if (share.MachineName.ToUpper() != Environment.MachineName)
                return;
            AdminInterface.RemoveShare(share.NetworkPath);
        }

        public static bool IsAMappedDrive(string path)
        {
            var driveInfo = new System.IO.DriveInfo(path);
            return driveInfo.DriveType == System.IO.DriveType.Network;
        }

        public bool IsReallyAdmin()
        {
            // Asks the elevated server process rather than checking this process.
            return AdminInterface.IsReallyAdmin();
        }
    }
}
