/*
 * Finds the iTunes media folder by reading the "Music Folder" entry from iTunes Music Library.xml
 * under My Music\iTunes. GetiTunesDirectory returns "" when there is no file or no entry. It
 * returns the media folder when that folder is outside the default iTunes folder, and the default
 * folder otherwise.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Xml;

namespace MusicShareClient.Model.Helpers
{
    static class iTunesHelper
    {
        public static string GetiTunesDirectory()
        {
            var iTunesMediaPath = GetiTunesMediaDirectory();

            if (iTunesMediaPath == "")
                return "";

            // E.g. media in <MyMusic>\iTunes\iTunes Media contains the default path, so the
            // default folder is returned; D:\Media is returned as is.
            if (!iTunesMediaPath.Contains(_iTunesLibraryPath))
                return iTunesMediaPath;

            return _iTunesLibraryPath;
        }

        private static readonly string _iTunesLibraryPath = string.Format("{0}\\iTunes", Environment.GetFolderPath(Environment.SpecialFolder.MyMusic));

        private static string GetiTunesMediaDirectory()
        {
            var location = _iTunesLibraryPath + "\\iTunes Music Library.xml";
            if (!File.Exists(location))
                return "";

            // With no resolver, the library file's DTD is not fetched.
            var xTextReader = new XmlTextReader(location) {XmlResolver = null};
            var isKey = false;
            var isString = false;
            try
            {
                while (xTextReader.Read())
                {
                    switch (xTextReader.NodeType)
                    {
                        case XmlNodeType.Element:
                            // The file lists each key element followed by its value, so the text
                            // of a "Music Folder" key marks the next text outside a key as the
                            // path.
                            if (xTextReader.Name == "key")
                                isKey = true;
                            break;
                        case XmlNodeType.Text:
                            if (isKey)
                            {
                                if (xTextReader.Value == "Music Folder")
                                    isString = true;

                                isKey = false;
                            }
                            else if (isString)
                            {
                                var path = xTextReader.Value;

                                path = path.Replace("file://localhost/", "");
                                path = Uri.UnescapeDataString(path).Replace("/", "\\");

                                if (path[path.Length - 1] == '\\') // Trim extra '\' from end of path
                                    path = path.Substring(0, path.Length - 1);

                                return path;
                            }
                            break;
                    }
                }
            }
                catch(Exception e)
            {
                // Any read or parse error gives "" like a missing entry.
                Trace.WriteLine(e.Message);
                return ("");
            }
            finally
            {
                // Closes the reader on every path, including the early return of a found path.
                xTextReader.Close();
            }
            return ("");
        }
    }
}
