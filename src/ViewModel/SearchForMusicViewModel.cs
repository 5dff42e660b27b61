/*
 * Drives the search-for-music screen. The constructor starts a MusicScanner over the user profile
 * and every logical drive, and each folder the scanner reports is passed to the UI dispatcher and
 * appended to ResultList. Ticking a result recomputes the selected totals and the Add command's
 * enabled state. Add offers each selected, not-yet-shared folder to the zone provider, asks for a
 * password on mapped drives, and shows duplicate popups that let the user cancel; afterwards
 * AddDone signals whether the provider's WorkList holds tasks. Both handlers lock on this object,
 * so their bodies never run at the same time.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Windows.Input;
using System.IO;
using System.Windows;
using MusicShareClient.Model;
using MusicShareClient.View;

namespace MusicShareClient.ViewModel
{
    class SearchForMusicViewModel : ViewModelBase
    {
        private readonly MusicScanner _musicScanner;
        private readonly UpnpZoneProvider _zoneInstance;
        private string _informationText;

        private System.Collections.ObjectModel.ObservableCollection<ScanResult> _resultList;
        private string _scanning;
        private string _resultsPresent;
        DelegateCommand _addCmd;

        private string _addDone;

        public SearchForMusicViewModel()
        {
            DisplayName = "Search for Music";
            // Visibility is kept as the strings "Visible" and "Hidden" for binding, and
            // ResultsPresent starts hidden.
            Scanning = "Visible";
            ResultsPresent = "Hidden";
            InformationText = "Nothing Selected";

            ResultList = new System.Collections.ObjectModel.ObservableCollection<ScanResult>();
            
            _musicScanner = new MusicScanner();
            _zoneInstance = UpnpZoneProvider.Instance;

            // The handler is attached before ScanFolder starts, so notifications raised by the
            // scan are not missed.
            _musicScanner.PropertyChanged += MusicScannerPropertyChanged;
            _musicScanner.ScanFolder(ConstructSearchList(),ConstructTopHitList());
        }

        public string InformationText
        {
            get { return _informationText; }
            private set
            {
                _informationText = value;
                OnPropertyChanged("InformationText");
            }
        }

        #region View Model Interface

        public System.Collections.ObjectModel.ObservableCollection<ScanResult> ResultList
        {
            get { return _resultList; }
            private set
            {
                _resultList = value;
                OnPropertyChanged("ResultList");
            }
        }

        public string Scanning
        {
            get { return _scanning; }
            private set
            {
                _scanning = value;
                OnPropertyChanged("Scanning");
            }
        }

        public string ResultsPresent
        {
            get { return _resultsPresent; }
            private set
            {
                _resultsPresent = value;
                OnPropertyChanged("ResultsPresent");
            }
        }

        public ICommand AddCmd { get { return _addCmd ?? (_addCmd = new DelegateCommand(AddCmdExecute, AddCmdCanExecute)); } }

        private bool AddCmdCanExecute(object a)
        {
            // True when at least one result is both ticked and enabled. Folders that are already
            // shared are disabled, so they never count.
            return ResultList.Any(item => (item.Enabled && item.Selected == true));
        }

        private void AddCmdExecute(object a)
        {
            lock (this)
            {
                foreach (var item in ResultList)
                {
                    if (item.Enabled && item.Selected == true)
                    {
                        // Mapped drives need credentials, so the password dialog supplies the
                        // share to add. If the dialog is not successful, the loop simply moves on
                        // to the next item.
                        if (AdminHelper.IsAMappedDrive(item.Path))
                        {
                            var passwordDialog = new PasswordDialog(item.Path) { Owner = Application.Current.MainWindow };
                            passwordDialog.ShowDialog();
                            if (passwordDialog.Successful)
                            {
                                if (_zoneInstance.AddShare(passwordDialog.Share))
                                {
                                    // OpenPopUp returns true only when the user declines the
                                    // removal list, which ends the whole Add without setting
                                    // AddDone.
                                    if (OpenPopUp(item.Path))
                                    {
                                        return;
                                    }
                                }
                            }
                        }
                        else
                        {
                            if (_zoneInstance.AddShare(item.Path))
                            {
                                if (OpenPopUp(item.Path))
                                {
                                    return;
                                }
                            }
                        }
                    }
                }

                // A non-empty WorkList means tasks are queued, so AddDone is set to "AddLocation"
                // for the view; otherwise it is null.
                AddDone = _zoneInstance.WorkList.Count != 0 ? "AddLocation" : null;
            }
        }

        public string AddDone
        {
            get { return _addDone; }
            set
            {
                _addDone = value;
                OnPropertyChanged("AddDone");
            }
        }

        #endregion

        public void StopScanning()
        {
            _musicScanner.Running = false;
        }

        private void MusicScannerPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            lock (this)
            {
                if (e.PropertyName == "FolderFound")
                {
                    // FolderFound is read here, outside the dispatched lambda, so the captured
                    // local keeps this result even if the property changes before the lambda runs.
                    var fileFound = _musicScanner.FolderFound;

                    Application.Current.Dispatcher.BeginInvoke(new ThreadStart(() =>
                    {
                        //Check if we are currently sharing this location
                        fileFound.Selected = _zoneInstance.IsCurrentlyShared(fileFound.Path);
                        // Folders that are already shared appear ticked but disabled, which keeps
                        // them out of the totals and out of Add.
                        fileFound.Enabled = !fileFound.Selected;

                        // The handler is hooked after Selected is set, so the initial assignment
                        // does not trigger a recount.
                        fileFound.PropertyChanged += FileFoundPropertyChanged;

                        _resultList.Add(fileFound);
                    }));
                }
                else if (e.PropertyName == "Running")
                {
                    Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        Scanning = _musicScanner.Running ? "Visible" : "Hidden";

                        // ResultsPresent becomes "Visible" only when a finished scan found
                        // nothing, so it acts as the message for an empty result.
                        if ((!_musicScanner.Running) && (ResultList.Count == 0))
                        {
                            ResultsPresent = "Visible";
                        }
                    }));
                }
            }
        }

        /// <summary>
        /// Returns true only when the user rejects the removal list, after clearing WorkList; every
        /// other path returns false.
        /// </summary>
        private bool OpenPopUp(string path)
        {
            // An empty WorkList after AddShare returned true is treated as the folder already
            // being covered by DirectoryDuplicatedFrom, so only an informational popup is shown.
            if (_zoneInstance.WorkList.Count == 0)
            {
                //I have no duplicate folders - just duplicate files
                var popUp = new Popup
                {
                    Purpose = "Duplicate Share",
                    Message = string.Format("\"{0}\" is already shared by \"{1}\". There is no need to share this folder.",new DirectoryInfo(path).Name,_zoneInstance.DirectoryDuplicatedFrom),
                    Owner = Application.Current.MainWindow
                };

                popUp.ShowDialog();
            }
            else
            {
                var dir = new DirectoryInfo(path);

                //Yes - Directory contains items that are already being shared
                var message = string.Format("\"{0}\" contains items that are already being shared. The following shared folders will be removed to prevent duplicates in your library.", dir.Name);

                //Build string containing list of all files that will be removed
                var folders = "";
                // n counts the Remove tasks listed so far; when a fourth one is reached, a summary
                // line replaces it and the loop ends.
                var n = 0;
                foreach (var task in _zoneInstance.WorkList)
                {
                    if (task.What == UpnpZoneProvider.TaskToDo.Action.Remove)
                    {
                        if (n != 0)
                            folders += "\r\n";   //Line feed

                        // Example: one add plus five removes makes a WorkList of 6, so three
                        // folders are listed, followed by "...plus 2 more folders" (6 - 1 - 3).
                        if (n == 3)
                        {
                            //To many folders to display - just display the amount going to be removed
                            folders += string.Format("...plus {0} more folders", _zoneInstance.WorkList.Count - 1 - 3);//-1 For shares
                            break;
                        }


                        //Remove Share URI; a share on another computer has only its network path
                        var folder = new DirectoryInfo(task.Share.LocalPath ?? new Uri(task.Share.NetworkPath).LocalPath).FullName;

                        //Now remove the the path where child and the new folder path are the same
                        if (folder.StartsWith(dir.FullName))
                        {
                            //Remove only the children of the new parent folder, but not the parent folder
                            folder = folder.Substring(dir.FullName.Length - dir.Name.Length);
                        }

                        // Each path comes from LocalPath, or else from the network path's Uri. For
                        // a new folder C:\Music and a removed share C:\Music\Rock, the prefix test
                        // passes and Substring(8 - 5) leaves "Music\Rock", so the entry is shown
                        // relative to the new folder's parent.
                        folders += folder;
                        n++;
                    }
                }

                var duplicatePopup = new DuplicatePopup
                {
                    Message = message,
                    Folders = folders,
                    Owner = Application.Current.MainWindow
                };
                // ShowDialog returns a nullable bool, so only an explicit false cancels. Clearing
                // WorkList drops the queued removals before the caller is told to stop.
                if (duplicatePopup.ShowDialog() == false)
                {
                    _zoneInstance.WorkList.Clear();
                    return true;
                }
            }
            return false;
        }


        /// <summary>
        /// Recomputes the totals over the whole list rather than adjusting for the changed item, so
        /// repeated notifications from the same item cannot skew them.
        /// </summary>
        private void FileFoundPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            long fileCount = 0;
            long size = 0;
            foreach (var item in ResultList)
            {
                if (item.Enabled && item.Selected)
                {
                    fileCount += item.FileCount;
                    size += item.Size;
                }
            }

            InformationText = fileCount == 0 ? "Nothing Selected" : string.Format("{0} songs, {1}", fileCount, ScanResult.SizeConvertion(size));
            
            // Makes the bound Add button query AddCmdCanExecute again after a tick changes.
            _addCmd.RaiseCanExecuteChanged();
        }

        /// <summary>
        /// The profile folder comes first, followed by each drive root such as "C:\".
        /// </summary>
        List<string> ConstructSearchList()
        {
            //Create user profile folder
            var topHits = new List<string>
                              {
                                  Environment.ExpandEnvironmentVariables(@"%HOMEDRIVE%%HOMEPATH%")
                              };
            var logicalDrives = Directory.GetLogicalDrives();
            topHits.AddRange(logicalDrives);

            return topHits;
        }

        /// <summary>
        /// When the My Music path contains the Documents path, Documents is scanned instead. For
        /// example, a layout of Documents\My Music yields Documents.
        /// </summary>
        List<string> ConstructTopHitList()
        {
            //Create library location for My Music - could be My Docs or default my music
            var topHits = new List<string>
                              {
                                  Environment.GetFolderPath(Environment.SpecialFolder.MyMusic).Contains(
                                      Environment.GetFolderPath(Environment.SpecialFolder.Personal))
                                      ? Environment.GetFolderPath(Environment.SpecialFolder.Personal)
                                      : Environment.GetFolderPath(Environment.SpecialFolder.MyMusic)
                              };

            return topHits;
        }
    }
}
