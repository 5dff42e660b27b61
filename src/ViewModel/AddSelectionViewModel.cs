/*
 * Backs the share-source chooser: four mutually exclusive radio properties, their enablement and
 * help text, and the step that queues a new share on the shared UpnpZoneProvider. NextCmdExecute
 * queues the default music folder or ItunesLocation directly, while AddPath does the same for a
 * folder or network share picked by the view. Whenever AddShare returns true, an OpenPopUp
 * overload explains the outcome. If WorkList is empty, that means a duplicate or root-drive
 * refusal. Otherwise it is a confirmation listing the Remove tasks queued to avoid duplicates, and
 * declining it empties WorkList. Whatever is left in WorkList then decides both the AddPathReason
 * and GoToAddLocation.
 */
namespace MusicShareClient.ViewModel
{
    using System;
    using System.IO;
    using System.Linq;
    using System.Linq.Expressions;
    using System.Windows;
    using System.Windows.Input;
    using Model;
    using log4net;
    using MusicShareClient.View;

    internal class AddSelectionViewModel : ViewModelBase
    {
        #region Fields

        private const string MyMusicHelpText = "Choose this option to share the default music location in Windows, or if you use Windows Media Player to access your music.";
        private const string iTunesHelpText = "Choose this option if you use iTunes to access your music.";
        private const string SpecificFolderHelpText = "Choose this option if you know exactly where your music is located.";
        private const string SearchHelpText = "Choose this option to automatically find your music.";
        private readonly UpnpZoneProvider _zoneInstance;
        private string _helpText;
        private bool _myMusicRdioBtn;
        private bool _iTunesRdioBtn;
        private bool _specificFolderRdioBtn;
        private bool _searchForMusicRdioBtn;
        private DelegateCommand _nextCmd;

        #endregion

        /// <summary>
        /// Success means work is queued; FailRootDrive asks the view to reopen its folder picker;
        /// Fail means nothing is queued.
        /// </summary>
        public enum AddPathReason
        {
            Success,
            FailRootDrive,
            Fail
        }

        #region Properties

        public string HelpText
        {
            get { return _helpText; }
            set
            {
                _helpText = value;
                OnPropertyChanged("HelpText");
            }
        }
        /// <summary>
        /// Setting true clears the other three through their setters, each of which writes its own
        /// help text. This setter writes HelpText last, so its text wins. Setting false does not
        /// cascade, which keeps these mutual updates from looping.
        /// </summary>
        public bool MyMusicRdioBtn
        {
            get { return _myMusicRdioBtn; }
            set
            {
                if (value)
                {
                    iTunesRdioBtn = false;
                    SpecificFolderRdioBtn = false;
                    SearchForMusicRdioBtn = false;
                }

                _myMusicRdioBtn = value;
                HelpText = MyMusicHelpText;
                OnPropertyChanged("MyMusicRdioBtn");
            }
        }
        /// <summary>
        /// Disabled when the Windows My Music folder is already shared.
        /// </summary>
        public bool MyMusicRdioBtnEnable { get { return !_zoneInstance.IsCurrentlyShared(Environment.GetFolderPath(Environment.SpecialFolder.MyMusic)); } }

        public bool iTunesRdioBtn
        {
            get { return _iTunesRdioBtn; }
            set
            {
                if (value)
                {
                    MyMusicRdioBtn = false;
                    SpecificFolderRdioBtn = false;
                    SearchForMusicRdioBtn = false;
                }

                _iTunesRdioBtn = value;
                HelpText = iTunesHelpText;
                OnPropertyChanged("iTunesRdioBtn");
            }
        }

        /// <summary>
        /// Returns a Visibility name as a string, so a binding can hide the option when the
        /// provider reports no installation.
        /// </summary>
        public string IsiTunesInstalled { get { return _zoneInstance.IsiTunesInstalled ? "Visible" : "Collapsed"; } }

        /// <summary>
        /// Enabled only when the provider reports an installation and its location is non-empty,
        /// not already shared and present on disk.
        /// </summary>
        public bool iTunesRdioBtnEnable
        {
            get
            {
                return _zoneInstance.IsiTunesInstalled && _zoneInstance.ItunesLocation != ""
                       && !_zoneInstance.IsCurrentlyShared(_zoneInstance.ItunesLocation)
                       && Directory.Exists(_zoneInstance.ItunesLocation);
            }
        }
        public bool SpecificFolderRdioBtn
        {
            get { return _specificFolderRdioBtn; }
            set
            {
                if (value)
                {
                    MyMusicRdioBtn = false;
                    iTunesRdioBtn = false;
                    SearchForMusicRdioBtn = false;
                }

                _specificFolderRdioBtn = value;
                HelpText = SpecificFolderHelpText;
                OnPropertyChanged("SpecificFolderRdioBtn");
            }
        }
        public bool SearchForMusicRdioBtn
        {
            get { return _searchForMusicRdioBtn; }
            set
            {
                if (value)
                {
                    MyMusicRdioBtn = false;
                    iTunesRdioBtn = false;
                    SpecificFolderRdioBtn = false;
                }

                _searchForMusicRdioBtn = value;
                HelpText = SearchHelpText;
                OnPropertyChanged("SearchForMusicRdioBtn");
            }
        }
        /// <summary>
        /// Created lazily once and reused afterwards.
        /// </summary>
        public ICommand NextCmd { get { return _nextCmd ?? (_nextCmd = new DelegateCommand(NextCmdExecute)); } }
        /// <summary>
        /// The getter reflects pending WorkList entries and ignores whatever was assigned; the
        /// setter only raises the notification the view listens for.
        /// </summary>
        public bool GoToAddLocation
        {
            get { return _zoneInstance.WorkList.Count != 0; }
            set { OnPropertyChanged("GoToAddLocation"); }
        }

        #endregion

        #region Constructor

        public AddSelectionViewModel()
        {
            DisplayName = "AddSelection";

            _zoneInstance = UpnpZoneProvider.Instance;

            // The default selection prefers My Music, then ItunesLocation, and falls back to a
            // specific folder when both are disabled.
            if (MyMusicRdioBtnEnable) MyMusicRdioBtn = true;
            else if (iTunesRdioBtnEnable) iTunesRdioBtn = true;
            else SpecificFolderRdioBtn = true;
        }

        #endregion

        #region Methods

        /// <summary>
        /// Using traditional logging as opposed to trace logging because this class is extensive and 
        /// we have alternative, more verbose traceable code in place.
        /// </summary>
        private static readonly ILog Logger = LogManager.GetLogger(typeof(AddSelectionViewModel));

        /// <summary>
        /// Only the My Music and ItunesLocation choices queue a share here; the other two only log
        /// and leave the work to the view. Assigning GoToAddLocation makes the view close, with
        /// Result set only if WorkList is non-empty.
        /// </summary>
        public void NextCmdExecute(object i)
        {
            Logger.Info("NextCmdExecute");

            if (MyMusicRdioBtn)
            {
                Logger.Info("My Music selected");

                var mypath = Environment.GetFolderPath(Environment.SpecialFolder.MyMusic);
                if (_zoneInstance.AddShare(mypath)) OpenPopUp(mypath);

                GoToAddLocation = true;
            }
            else if (iTunesRdioBtn)
            {
                Logger.Info("iTunes selected");

                if (_zoneInstance.AddShare(_zoneInstance.ItunesLocation)) OpenPopUp(_zoneInstance.ItunesLocation);

                GoToAddLocation = true;
            }
            else if (SpecificFolderRdioBtn) Logger.Info("Specific folder selected");
            else if (SearchForMusicRdioBtn) Logger.Info("SearchForMusic selected");
        }
        
        /// <summary>
        /// Add Specified Path
        /// </summary>
        public AddPathReason AddPath(string path)
        {
            // A false AddShare skips the popup and leaves Success, so the outcome rests on
            // WorkList alone. For example, a duplicate non-root folder shows its popup and returns
            // Success, then becomes Fail here because WorkList is empty. A declined removal prompt
            // clears WorkList and likewise ends as Fail.
            var addPathRes = AddPathReason.Success;
            if (_zoneInstance.AddShare(path)) addPathRes = OpenPopUp(path);
            if(addPathRes == AddPathReason.Success)
                addPathRes = _zoneInstance.WorkList.Count != 0 ? AddPathReason.Success : AddPathReason.Fail;
            return addPathRes;
        }

        public AddPathReason AddPath(NetworkShare share)
        {
            // Same decision as the path overload, except that a duplicate network share comes back
            // as FailRootDrive and so reopens the view's picker.
            var addPathRes = AddPathReason.Success;
            if (_zoneInstance.AddShare(share)) addPathRes = OpenPopUp(share);
            if (addPathRes == AddPathReason.Success)
                addPathRes = _zoneInstance.WorkList.Count != 0 ? AddPathReason.Success : AddPathReason.Fail;
            return addPathRes;
        }

        #region POPUPs
        /// <summary>
        /// An empty WorkList after AddShare is treated as an existing share that already covers
        /// this one; DirectoryDuplicatedFrom names it.
        /// </summary>
        private AddPathReason OpenPopUp(NetworkShare share)
        {
            if (_zoneInstance.WorkList.Count == 0)
            {
                var info = new Popup
                {
                    Purpose = "Duplicate Share",
                    Message = string.Format("\"{0}\" is already shared by \"{1}\". There is no need to share this folder.",
                                            share.NetworkPath, _zoneInstance.DirectoryDuplicatedFrom),
                    Owner = Application.Current.MainWindow
                };

                info.ShowDialog();
                return AddPathReason.FailRootDrive;
            }
                                
            var uri = new Uri(share.NetworkPath);
            var msg = String.Format(
                "\"{0}\" contains items that are already being shared. The following shared folders will be removed to prevent duplicates in your library.",
                uri.LocalPath);
            var duplicate = "";

            int i = 0;
            // Lists at most three Remove tasks, one per line, as the local paths of their network
            // paths; on reaching a fourth, a summary line is appended instead. The remainder is
            // WorkList.Count less one less the three shown, so six entries report 2 more.
            foreach (var s in _zoneInstance.WorkList.Where(s => s.What == UpnpZoneProvider.TaskToDo.Action.Remove))
            {
                if (i != 0) duplicate += "\r\n";

                if (i == 3)
                {
                    duplicate += String.Format("...plus {0} more folders", _zoneInstance.WorkList.Count - 1 - 3);
                    break;
                }

                var folder = new Uri(s.Share.NetworkPath).LocalPath;
                duplicate += folder;
                i++;
            }

            var popup = new DuplicatePopup
            {
                Message = msg,
                Folders = duplicate,
                Owner = Application.Current.MainWindow
            };

            // Declining clears all queued work, including the add itself, but still returns
            // Success, which AddPath turns into Fail.
            if (popup.ShowDialog() == false) { _zoneInstance.WorkList.Clear(); }

            return AddPathReason.Success;
        }

        private AddPathReason OpenPopUp(string path)
        {
            // With nothing queued, a root folder is refused with FailRootDrive. Any other folder
            // is reported as a duplicate and returns Success, which AddPath turns into Fail.
            if (_zoneInstance.WorkList.Count == 0)
            {
                if (!UpnpZoneProvider.IsRootFolder(path))
                {
                    var info = new Popup
                    {
                        Purpose = "Duplicate Share",
                        Message = String.Format("\"{0}\" is already shared by \"{1}\". There is no need to share this folder.",
                                                new DirectoryInfo(path).Name, _zoneInstance.DirectoryDuplicatedFrom),
                        Owner = Application.Current.MainWindow
                    };

                    info.ShowDialog();
                    return AddPathReason.Success;
                }
                                
                MessageBox.Show("Sharing the entire hard disk is not allowed.  Please select another folder that contains music.",
                                "Not Allowed", MessageBoxButton.OK, MessageBoxImage.Warning);

                return AddPathReason.FailRootDrive;
            }

            var userFolder = new DirectoryInfo(path);
            var msg = String.Format(
                "\"{0}\" contains items that are already being shared. The following shared folders will be removed to prevent duplicates in your library.",
                userFolder.Name);
            var duplicate = "";

            int i = 0;

            foreach (var s in _zoneInstance.WorkList)
            {
                // Add tasks are skipped and do not count toward the three listed folders.
                if (s.What != UpnpZoneProvider.TaskToDo.Action.Remove) continue;

                if (i != 0) duplicate += "\r\n";
                
                if (i == 3)
                {
                    duplicate += String.Format("...plus {0} more folders", _zoneInstance.WorkList.Count - 1 - 3);
                    break;
                }

                var shr = new DirectoryInfo(s.Share.LocalPath).FullName;
                // Folders inside the chosen one are shown relative to its parent. For C:\Music, a
                // FullName length of 8 minus a Name length of 5 gives 3, so C:\Music\Rock is shown
                // as Music\Rock.
                if(shr.StartsWith(userFolder.FullName))
                {
                    shr = shr.Substring(userFolder.FullName.Length - userFolder.Name.Length);
                }
                duplicate += shr;
                i++;
            }

            var popup = new DuplicatePopup
            {
                Message = msg,
                Folders = duplicate,
                Owner = Application.Current.MainWindow
            };

            // Declining clears WorkList; the Success returned here then becomes Fail in AddPath.
            if (popup.ShowDialog() == false) { _zoneInstance.WorkList.Clear(); }
            return AddPathReason.Success;
        }
        #endregion // POPUPs

        #endregion
    }
}
