/*
 * Searches folders on a background task for directories that hold more than 50 files, as counted
 * by ScanResult.FileCount, and reports each one through FolderFound. ScanFolder first checks the
 * given top-hit folders directly. It then looks one level below each path, so only immediate
 * subfolders are tested and the search does not recurse. Running is set true at the start and
 * false at the end. Setting it false from outside stops any path whose search has not started yet.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace MusicShareClient
{
    public class MusicScanner : NotifyPropertyChangedBase
    {

        #region Properties

        private List<string> _extensionSupported = new List<string>{".mp3",".m4a",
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
                                                                   ".wav"};
        /// <summary>
        /// The drive root from %HOMEDRIVE% with a backslash appended, for example "C:\".
        /// </summary>
        private readonly string _homeDriveLetter = Environment.ExpandEnvironmentVariables("%HOMEDRIVE%\\");
        //The folder we won't search into
        private readonly List<string> _excludedDirectories = new List<string>{ "Windows", 
                                                                               "Windows.old", 
                                                                               "Program Files",
                                                                               "Program Files (x86)",
                                                                               "$Recycle.Bin",
                                                                               "Documents and Settings"};
        private const int MinimumFileSize = 300000;
        /// <summary>
        /// Written under lock(this), and read under the same lock in SearchDirectories.
        /// </summary>
        private bool _running;
        private ScanResult _folderFound;

        public bool Running
        {
            get { return _running; }
            set
            {
                lock (this)
                {
                    _running = value;
                    OnPropertyChanged("Running");
                }
            }
        }

        public List<ScanResult> Results { get; private set; }

        /// <summary>
        /// Each assignment appends the result to Results before raising the change, so Results
        /// holds every folder ever reported.
        /// </summary>
        public ScanResult FolderFound
        {
            get { return _folderFound; }
            set { Results.Add(value); _folderFound = value; OnPropertyChanged("FolderFound"); }
        }

        #endregion

        public MusicScanner()
        {
            Results = new List<ScanResult>();
        }

        /// <summary>
        /// Top hits that are already in Results are skipped. A folder with exactly 50 files is not
        /// reported; one with 51 is.
        /// </summary>
        public void ScanFolder(List<string> path, List<string> tophit)
        {
            Running = true;
            Task.Factory.StartNew(() =>
                {
                    foreach (var hits in tophit)
                    {
                        var di = new DirectoryInfo(hits);
                        if (Results.Any(alreadyFound => di.FullName == alreadyFound.Path))
                            continue;
                        var dir = new ScanResult(di.Name, di.FullName, false);
                        if (dir.FileCount > 50)
                        {
                            FolderFound = dir;
                        }
                    }
                    foreach (var p in path)
                    {
                        // Each path is searched in order; a single path is never searched on
                        // several threads at once.
                        SearchDirectories(p);
                    }
                    Running = false;
                });
        }


        private void SearchDirectories(string directory)
        {

            lock (this)
            {
                // Checked once per path, so clearing Running stops the scan between paths and not
                // part way through one.
                if (!Running) return;
            }
            //Skip already found folders
            if (Results.Any(alreadyFound => directory == alreadyFound.Path))
                return;
            // An exception, such as access denied, while listing this directory silently ends its
            // search; one while testing a subdirectory skips only that subdirectory.
            try
            {
                var subDirectory = Directory.GetDirectories(directory);
                foreach (var subdir in subDirectory)
                {
                    try
                    {
                        var dirInfo = new DirectoryInfo(subdir);
                        // Case-insensitive test on the folder's own name, so "D:\My Windows
                        // Stuff\Music" is searched but "C:\Windows" is not.
                        var isExcluded = _excludedDirectories.Any(d => string.Equals(dirInfo.Name, d, StringComparison.OrdinalIgnoreCase));
                        // Besides the exact excluded names, any folder whose name starts with
                        // "Users" or "." is skipped, and so is any hidden folder.
                        if (!isExcluded && !dirInfo.Name.StartsWith("Users") && !dirInfo.Name.StartsWith(".") && !dirInfo.Attributes.HasFlag(FileAttributes.Hidden))
                        {
                            // The match is on the exact path string, so a folder already reported
                            // is not added again.
                            var notAdded = !Results.Any(AlreadyFound => subdir == AlreadyFound.Path);
                            if (notAdded)
                            {
                                var newDir = new ScanResult(dirInfo.Name, dirInfo.FullName, false);
                                if (newDir.FileCount > 50)
                                {
                                    FolderFound = newDir;
                                }
                            }
                        }
                    }
                    catch
                    {

                    }
                }
            }
            catch
            {

            }
        }
    }
}
