/*
 * Describes one scanned folder in a list of results the user can select. The constructor walks the
 * whole folder tree right away and adds up the count and byte size of every file whose extension
 * is in the supported list. Selected raises a change notification so bound views and listeners can
 * react when an item is ticked. Info formats the totals with SizeConvertion, which other code also
 * calls for its own totals.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace MusicShareClient
{
    public class ScanResult : NotifyPropertyChangedBase
    {
        private bool _selected;

        /// <summary>
        /// The setter raises the notification on every assignment, even when the value does not
        /// change.
        /// </summary>
        public bool Selected
        {
            get { return _selected; }
            set
            {
                _selected = value;
                OnPropertyChanged("Selected");
            }
        }
        public bool Enabled { get; set; }
        public string Folder { get; set; }
        /// <summary>
        /// Reads as, for example, "12 songs, 1.5 KB". It is computed on each get, and no change
        /// notification is raised for it.
        /// </summary>
        public string Info { get { return string.Format("{0} songs, {1}",FileCount,SizeConvertion(Size)); } }
        public string Path { get; set; }
        public long Size { get; set; }
        public long FileCount { get; set; }

        /// <summary>
        /// Entries are compared against lower-cased extensions, so they must stay lower case and
        /// keep the leading dot.
        /// </summary>
        private readonly List<string> _extensionSupported = new List<string>
                                                                {
                                                                    ".mp3",
                                                                    ".m4a",
                                                                    ".m4b",
                                                                    ".m4p",
                                                                    ".m4v",
                                                                    ".m4r",
                                                                    ".3gp",
                                                                    ".mp4",
                                                                    ".aac",
                                                                    ".wma",
                                                                    ".ogg",
                                                                    ".oga",
                                                                    ".flac",
                                                                    ".wav"
                                                                };


        public ScanResult  (string folder, string path, bool selected = false)
        {
            Folder = folder;
            Path = path;
            Selected = selected;
            // Runs the whole recursive scan synchronously, so building a ScanResult over a large
            // tree blocks its caller until the walk ends.
            CalculateStats(Path);
        }

        /// <summary>
        /// Adds into Size and FileCount of this same instance at every level of recursion, so the
        /// totals cover the folder and all of its readable subfolders.
        /// </summary>
        private void CalculateStats(string directory)
        {
            var directoryInfo = new DirectoryInfo(directory);

            try
            {
                // The inner catch lets a folder whose file list cannot be read still go on to its
                // subfolders. The outer catch skips a folder whose subfolders cannot be listed.
                try
                {
                    var files = Directory.GetFiles(directory);
                    foreach (var file in files)
                    {
                        var extension = System.IO.Path.GetExtension(file).ToLower();
                        foreach (var ext in _extensionSupported)
                        {
                            if (extension == ext)
                            {
                                var info = new FileInfo(file);
                                Size += info.Length;
                                FileCount += 1;
                            }
                        }
                    }
                }
                catch
                {
                    // Ignore
                }


                var directories = Directory.GetDirectories(directory);
                foreach (var dir in directories)
                {
                    CalculateStats(dir);
                }
            }
            catch
            {
                // Ignore
            }
        }

        /// <summary>
        /// Divides by 1024 until the value is under 1024 and shows at most one decimal. For
        /// example, 1536 becomes 1.5 with n = 1, giving "1.5 KB", while 500 stays "500 B".
        /// </summary>
        public static string SizeConvertion(long value)
        {
            var SizeSuffixes = new[] {"B", "KB", "MB", "GB", "TB", "PB", "EB", "ZB", "YB"};
            double i = value;
            var n = 0;
            while (i >= 1024)
            {
                i /= 1024;
                n++;
            }

            return string.Format("{0:0.#} {1}", i, SizeSuffixes[n]);
        }
    }
}
