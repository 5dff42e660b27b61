/*
 * Performs the elevated Windows share work through WMI. CreateShare calls Win32_Share.Create as a
 * disk-drive share and reads its return code. The name check and removal both search every
 * Win32_Share instance for a name match that ignores case. A name that matches no share makes
 * removal do nothing.
 */
using System;
using System.Linq;
using System.Management;

namespace MusicShareClient.WCFServer
{
    /// <summary>
    /// The service that the elevated server hosts: creates and removes Windows shares through
    /// WMI's Win32_Share.
    /// </summary>
    public class AdminAction : IAdminAction
    {
        private const uint DiskDrive = 0;

        public bool CreateShare(string shareName, string path)
        {
            using (var shareClass = new ManagementClass("Win32_Share"))
            using (var inParams = shareClass.GetMethodParameters("Create"))
            {
                inParams["Path"] = path;
                inParams["Name"] = shareName;
                inParams["Type"] = DiskDrive;
                // Win32_Share.Create returns 0 on success and a nonzero code otherwise, for
                // example 2 for access denied or 22 for a duplicate name; every nonzero code
                // becomes false.
                using (var outParams = shareClass.InvokeMethod("Create", inParams, null))
                    return Convert.ToUInt32(outParams["ReturnValue"]) == 0;
            }
        }

        public bool IsShareNameAlreadyUsed(string shareName)
        {
            return FindShare(shareName) != null;
        }

        /// <summary>
        /// The share is the one that the network path's last segment names.
        /// </summary>
        public void RemoveShare(string networkPath)
        {
            var share = FindShare(networkPath.GetFolderName());
            if (share != null)
                share.InvokeMethod("Delete", null);
        }

        public bool IsReallyAdmin()
        {
            // Checks the role of the server process itself, not of the client that calls it.
            return App.IsAdministrator();
        }

        private static ManagementObject FindShare(string shareName)
        {
            var allShares = new ManagementObjectSearcher("select * from Win32_Share");
            return allShares.Get().Cast<ManagementObject>()
                            .FirstOrDefault(mo => string.Equals(mo["Name"] as string, shareName, StringComparison.OrdinalIgnoreCase));
        }
    }
}
