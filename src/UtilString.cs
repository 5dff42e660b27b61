/*
 * Extension helpers for share paths written with forward slashes, and for converting between
 * string and SecureString. GetHost and GetFolderName split the path on '/' by hand, for cases
 * where Uri parsing fails.
 */
using System;
using System.Runtime.InteropServices;

namespace MusicShareClient
{
    public static class UtilString
    {
        public static string RecoverSpaces(this string str)
        {
            // Only "%20" is decoded; other percent escapes are left as they are.
            return str.Replace("%20", " ");
        }

        /// <summary>
        /// Example: "//host:445/music" splits into "", "", "host:445", "music". The third part
        /// loses its port at ':', which gives "host".
        /// </summary>
        public static string GetHost(this string networkPath)
        {
            var host = string.Empty;
            string[] tmp = networkPath.Split('/');
            if (!string.IsNullOrEmpty(tmp[2]))
                tmp = tmp[2].Split(':');
            if (!string.IsNullOrEmpty(tmp[0]))
                host = tmp[0];
            return host;
        }

        /// <summary>
        /// Returns the text after the last '/'. The result is empty when the path ends in '/', so
        /// "//host/music/" gives "".
        /// </summary>
        public static string GetFolderName(this string networkPath)
        {
            var Fname = string.Empty;
            string[] tmp = networkPath.Split('/');
            if (!string.IsNullOrEmpty(tmp[tmp.Length - 1]))
                Fname = tmp[tmp.Length - 1];
            return Fname;
        }

        public static string GetAbsolutePath(this string networkPath)
        {
            return "/" + networkPath.GetFolderName();
        }

        /// <summary>
        /// Null gives null, so a share without a password keeps none.
        /// </summary>
        public static System.Security.SecureString SecureString(this string str)
        {
            if (str == null)
                return null;
            var secure = new System.Security.SecureString();
            foreach (var c in str)
                secure.AppendChar(c);
            // Made read-only so that later code cannot change the password.
            secure.MakeReadOnly();
            return secure;
        }

        /// <summary>
        /// Null gives null.
        /// </summary>
        public static string ConvertToUnsecureString(this System.Security.SecureString secure)
        {
            if (secure == null)
                return null;
            var unmanaged = Marshal.SecureStringToGlobalAllocUnicode(secure);
            try
            {
                return Marshal.PtrToStringUni(unmanaged);
            }
            finally
            {
                // In finally, so the unmanaged copy is zeroed and freed even if the string
                // conversion throws.
                Marshal.ZeroFreeGlobalAllocUnicode(unmanaged);
            }
        }
    }
}
