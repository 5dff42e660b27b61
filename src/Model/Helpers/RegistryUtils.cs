/*
 * Reports installed when the registry key it opens under HKEY_LOCAL_MACHINE exists; none of the
 * key's values are read.
 */
using Microsoft.Win32;

namespace MusicShareClient.Model.Helpers
{
    static class RegistryUtils
    {
        public static bool TestIfiTunesIsInstalled()
        {
            using (var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Apple Computer, Inc.\iTunes"))
                return key != null;
        }
    }
}
