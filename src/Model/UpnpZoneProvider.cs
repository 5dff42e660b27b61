/*
 * Keeps the list of shared music folders in step with a zone reached over UPnP, and is used as one
 * shared instance. Connect starts a background thread that retries until the zone answers, then
 * refreshes the share list and blocks in a loop that polls the zone's event queue. The two
 * AddShare overloads and RemoveShare change things in different ways: AddShare only queues work in
 * WorkList, while RemoveShare acts on the zone at once. CommitChanges replays the queue on a
 * background task and reports through ChangeCommited, Success and FailedItem. IsConnected changes
 * only through the callback handed to ShareListManager.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using UPnP;
using log4net;
using MusicShareClient.Model.Helpers;
namespace MusicShareClient.Model
{
    public class UpnpZoneProvider : NotifyPropertyChangedBase, IUPnPZoneProvider
    {
        private static readonly ILog Logger = LogManager.GetLogger(typeof(UpnpZoneProvider));
        /// <summary>
        /// One lock object serves two purposes: it guards creating the instance and it guards the
        /// connected test in Connect.
        /// </summary>
        private static readonly object SyncRoot = new object();
        private const string ConnectionInit = "Connecting to NorlaNor";
        private static volatile UpnpZoneProvider _instance;
        #region singleton
        /// <summary>
        /// Uses a double-checked lock on a volatile field. Only the first caller builds the
        /// instance; later callers skip the lock.
        /// </summary>
        public static UpnpZoneProvider Instance
        {
            get
            {
                if (_instance == null)
                {
                    lock (SyncRoot)
                        if (_instance == null)
                            _instance = new UpnpZoneProvider();
                }
                return _instance;
            }
        }
        /// <summary>
        /// A queued unit of work. Add carries only Path, and AddNetwork and Remove carry only
        /// Share, so which field CommitChanges reads depends on What.
        /// </summary>
        public struct TaskToDo
        {
            public enum Action { Add, AddNetwork, Remove }

            public Action What;
            public string Path;
            public INorlaNorSharable Share;
        }
        #endregion
        /// <summary>
        /// Stays null until the ShareListManager callback first reports a state. Nullable code
        /// reads it with "?? false" or "== true", so null counts as not connected.
        /// </summary>
        private bool? _isConnected;
        private string _connectionStatus;
        private string _appVersion;
        private bool _changeCommited;
        private string _iTunesLocation;
        private bool _isiTunesInstalled;
        private readonly UPnPHelper _uPnPHelper;
        private readonly ShareListManager _zoneManager;
        /// <summary>
        /// Holds the share path that the most recent true result of IsCurrentlyShared matched. A
        /// false result leaves the old value in place.
        /// </summary>
        public string DirectoryDuplicatedFrom;
        /// <summary>
        /// Filled by AddShare and emptied by CommitChanges. Items run in the order they were
        /// queued.
        /// </summary>
        public List<TaskToDo> WorkList = new List<TaskToDo>();
        public UpnpZoneProvider()
        {
            Logger.Info("UpnpZoneProvider ctor");
            var version = Assembly.GetExecutingAssembly().GetName().Version;
            AppVersion = "Version : " + version.Major + "." + version.Minor + "." + version.Build;
            Logger.Info("MSC Version :" + AppVersion);
            Logger.Info("Creating UPnPHelper");
            _uPnPHelper = new UPnPHelper();
            Logger.Info("Creating ShareListManager");
            // This callback is the only code in the class that uses the private IsConnected
            // setter.
            _zoneManager = new ShareListManager(_uPnPHelper, isConnected => IsConnected = isConnected);
            Logger.Info("CTOR done");
        }

        #region properties
        public List<INorlaNorSharable> Content
        {
            get { return _zoneManager.ZoneShareList; }
        }
        public bool ChangeCommited
        {
            get { return _changeCommited; }
            private set { _changeCommited = value; OnPropertyChanged("ChangeCommited"); }
        }


        public List<object> FailedItem { get; set; }
        public bool Success { get; set; }

        public bool? IsConnected
        {
            get { return _isConnected; }
            private set { _isConnected = value; OnPropertyChanged("IsConnected"); }
        }
        public string ConnectionStatus
        {
            get { return _connectionStatus; }
            set { _connectionStatus = value; OnPropertyChanged("ConnectionStatus"); }
        }
        public string AppVersion
        {
            get { return _appVersion; }
            set
            {
                _appVersion = value;
                OnPropertyChanged("AppVersion");
            }
        }
        public string ItunesLocation
        {
            // Reads the directory once and caches it. A null result is not cached, so the next
            // read asks again.
            get { return _iTunesLocation ?? (_iTunesLocation = iTunesHelper.GetiTunesDirectory()); }
        }
        public bool IsiTunesInstalled
        {
            get { return _isiTunesInstalled; }
        }
        public bool UpnpProblem
        {
            get { return _uPnPHelper.UPnPProblem; }
            set { _uPnPHelper.UPnPProblem = value; }
        }
        #endregion

        #region public methods

        /// <summary>
        /// True only when DirectoryInfo has no parent. For example, "C:\" is a root folder and
        /// "C:\Music" is not.
        /// </summary>
        public static bool IsRootFolder(string path)
        {
            var di = new DirectoryInfo(path);
            return di.Parent == null;
        }

        /// <summary>
        /// Returns true with nothing queued when the path is a root folder or is already covered by
        /// a share. Otherwise it queues an Add, then a Remove for every local share inside the new
        /// folder, and returns true only if at least one Remove was queued.
        /// </summary>
        public bool AddShare(string path)
        {
            bool removalQueued = false;
            if (path == null) throw new ArgumentNullException("path");
            if (IsRootFolder(path) || IsCurrentlyShared(path)) return true;
            WorkList.Add(new TaskToDo() { What = TaskToDo.Action.Add, Path = path });
            var newShareDi = new DirectoryInfo(path);
            Logger.Info("adding path: " + newShareDi.FullName);
            foreach (var contentShare in Content.Where(s => s.LocalPath != null))
            {
                // Example: adding C:\Music while C:\Music\Rock is shared gives "C:\Music\Rock\",
                // which contains "C:\Music\", so Rock is queued for removal. C:\Music2 is not,
                // because "C:\Music2\" does not contain "C:\Music\".
                var contentShareDi = new DirectoryInfo(contentShare.LocalPath);
                Logger.Info("Content Directory: " + contentShareDi.FullName);
                // compare like this to not have false positive. Adding a with b, will also liste the content within "b"
                if ((contentShareDi.FullName + @"\").Contains(newShareDi.FullName + @"\"))
                {
                    WorkList.Add(new TaskToDo() { What = TaskToDo.Action.Remove, Share = contentShare });
                    removalQueued = true;
                }
            }
            return removalQueued;
        }

        /// <summary>
        /// The same pattern as the local overload, applied to network shares. Each path is reduced
        /// to its AbsoluteUri with exactly one trailing slash before the containment test.
        /// </summary>
        public bool AddShare(NetworkShare shareToAdd)
        {
            bool removalQueued = false;
            if (shareToAdd == null) throw new ArgumentNullException("shareToAdd");
            if (IsCurrentlyShared(shareToAdd)) return true;
            WorkList.Add(new TaskToDo() { What = TaskToDo.Action.AddNetwork, Share = shareToAdd });
            Uri newShareUri = new Uri(shareToAdd.NetworkPath);
            foreach (var contentShare in Content.Where(s => s.NetworkPath != null))
            {
                Uri contentShareUri = new Uri(contentShare.NetworkPath);
                // With the added trailing slash, ".../music/rock/" contains ".../music/" but
                // ".../musicbox/" does not.
                if ((contentShareUri.AbsoluteUri.TrimEnd('/') + "/").Contains(newShareUri.AbsoluteUri.TrimEnd('/') + "/"))
                {
                    WorkList.Add(new TaskToDo() { What = TaskToDo.Action.Remove, Share = contentShare });
                    removalQueued = true;
                }
            }
            return removalQueued;
        }

        
        /// <summary>
        /// Returns at once if already connected. Otherwise a pool thread retries until the zone
        /// connects. A false result from ConnectToNorlaNorZone retries immediately; only an
        /// exception pauses.
        /// </summary>
        public void Connect()
        {
            lock (SyncRoot)
            {
                if (IsConnected == true)
                    return;
                ThreadPool.QueueUserWorkItem(state =>
                    {
                        var connected = false;
                        while (!connected)
                        {
                            try
                            {
                                ConnectionStatus = ConnectionInit;
                                Logger.Info("Connect: Test If iTunes is installed");
                                 // The installation check runs again on every retry.
                                 _isiTunesInstalled = RegistryUtils.TestIfiTunesIsInstalled();
                                if (IsiTunesInstalled)
                                {
                                    Logger.Info("Connect: Yes: search for the media directory");
                                    // Reading ItunesLocation here fills its cache before the zone
                                    // work starts.
                                    var s = ItunesLocation;
                                }
                                Logger.Info("Connect: Attempt to connect to the Zone");
                                // SubscribeForContentDirectoryShare blocks until its polling loop
                                // ends, so this thread stays inside it for as long as the
                                // subscription lasts.
                                if (_uPnPHelper.ConnectToNorlaNorZone())
                                {
                                    Logger.Info("Zone Connected, now Refreshing the content");
                                    _zoneManager.RefreshContent();
                                    Logger.Info("Content refreshed, now subscribing to ContentDirectoryShare");
                                    SubscribeForContentDirectoryShare();
                                    Logger.Info("Subscribe to ContentDirectoryShare Terminated");
                                    // Set only after the subscription loop has returned, so the
                                    // retry loop ends as soon as one connection has been made and
                                    // its subscription has finished.
                                    connected = true;

                                }
                            }

                            catch
                            {
                                // The message box blocks this worker thread until the user
                                // dismisses it. The 5-second pause starts only after that.
                                System.Windows.MessageBox.Show("Unable to create UPnP Device Finder. Please make sure that the SSDP Discovery Service is enabled. Instructions can be found at http://support.example/troubleshooting/player .", "NorlaNor Music Share", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Hand);
                                Thread.Sleep(5000);
                            }
                        }
                    });
            }
        }
        /// <summary>
        /// Passes true, as RemoveShare does. CommitChanges passes false for queued removals.
        /// </summary>
        public void RemoveShareFromZone(INorlaNorSharable share)
        {
            _zoneManager.RemoveShareFromZone(share, true);
        }

        /// <summary>
        /// Creates an event queue, subscribes it to "/norlanor/shares", then polls it without pause.
        /// It returns only when a read reports ConnectionProblem, an earlier step fails, or
        /// something throws; a throw also reports the zone disconnected.
        /// </summary>
        public void SubscribeForContentDirectoryShare()
        {
            Trace.WriteLine("Subscribed for listening network share changes");
            try
            {
                UPnPCreateSubscribeQueue createQueue = new UPnPCreateSubscribeQueue();
                if (_uPnPHelper.InvokeActionOnContentDirectory(createQueue) == UPnPHelper.ActionStatus.Success)
                {
                    // The queue ID comes from the create action's reply, so the subscribe step can
                    // run only after the create step has succeeded.
                    UPnPSubscribe subscribe = new UPnPSubscribe(createQueue.QueueID, ShareListManager.DatabasePath);
                    if (_uPnPHelper.InvokeActionOnContentDirectory(subscribe) == UPnPHelper.ActionStatus.Success)
                    {
                        UPnPReadSubscribeQueue readQueue = new UPnPReadSubscribeQueue(createQueue.QueueID);
                        // Results other than Success and ConnectionProblem are ignored, and
                        // polling simply goes on.
                        while (true)
                        {
                            var result = _uPnPHelper.InvokeActionOnContentDirectory(readQueue);
                            if (result == UPnPHelper.ActionStatus.Success)
                            {
                                if (!string.IsNullOrEmpty(readQueue.Events))
                                {
                                    // Brackets are stripped and whitespace trimmed, so "[]" or "[
                                    // ]" means no change. Any other content, such as "[x]",
                                    // refreshes the list and raises "SharesChanged".
                                    string events = readQueue.Events.Replace("[", string.Empty).Replace("]", string.Empty).Trim();
                                    if (!events.Equals(string.Empty))
                                    {
                                        Logger.Info("Content change.");
                                        _zoneManager.Refresh();
                                        OnPropertyChanged("SharesChanged");
                                    }
                                }
                            }
                            else if (result == UPnPHelper.ActionStatus.ConnectionProblem)
                            {
                                // Disconnection is reported only if the zone was known to be
                                // connected; a null state is not reported. The loop stops in both
                                // cases.
                                if (IsConnected ?? false)
                                {
                                    _zoneManager.IsConnected = false;
                                    Logger.Info("Failed to read subscribe queue");
                                }
                                break;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex.Message);
                Logger.Error("Exception: " + System.Reflection.MethodBase.GetCurrentMethod() + ": " + ex.Message);
                // Reached on any exception, including one thrown by a refresh or a
                // property-changed handler inside the loop.
                _zoneManager.IsConnected = false;
            }
        }

        #endregion
        public void RemoveShare(INorlaNorSharable share)
        {
            if (share == null)
                throw new ArgumentNullException("share");
            _zoneManager.RemoveShareFromZone(share, true);
        }
        /// <summary>
        /// Runs the queued tasks in order on a background task. ChangeCommited goes false at the
        /// start and true when the task finishes, even if a task throws.
        /// </summary>
        public void CommitChanges()
        {
            ChangeCommited = false;
            // FailedItem is replaced here on the caller's thread, before the task starts, so a
            // listener sees an empty list while the task is running.
            FailedItem = new List<object>();
            // The queue is taken and dropped here, whatever the outcome. Work that AddShare queues
            // while the task runs stays in WorkList for the next commit.
            var workList = WorkList.ToList();
            WorkList.Clear();
            Task.Factory.StartNew(() =>
                {
                    var failedAdds = new List<object>();
                    try
                    {
                        foreach (var item in workList)
                        {
                            switch (item.What)
                            {
                                case TaskToDo.Action.Add:
                                    // Every Add and AddNetwork item is recorded before it runs. If
                                    // UpdateZone succeeds, only the adds whose share could not be
                                    // created stay listed; otherwise the list holds all queued adds
                                    // up to the end or the exception, and no removals.
                                    FailedItem.Add(item.Path);
                                    if (!AddShareWork(item.Path))
                                        failedAdds.Add(item.Path);
                                    break;
                                case TaskToDo.Action.AddNetwork:
                                    FailedItem.Add(item.Share);
                                    // The result of AddShareToZone is not checked here, so a
                                    // network add never lands in failedAdds.
                                    _zoneManager.AddShareToZone(item.Share as NetworkShare, false);
                                    break;
                                case TaskToDo.Action.Remove:
                                    _zoneManager.RemoveShareFromZone(item.Share, false);
                                    break;
                            }
                        }
                        // The zone update runs once, after every queued item has been applied.
                        Success = _zoneManager.UpdateZone();
                        if(Success)
                            FailedItem = failedAdds;
                        // Example: UpdateZone returns true and one local add failed. FailedItem
                        // then holds that one path, and Success ends up false.
                        Success &= failedAdds.Count == 0;
                    }
                    catch (Exception ex)
                    {
                        Logger.Error("Exception: " + System.Reflection.MethodBase.GetCurrentMethod() + ": " + ex.Message);
                        Success = false;
                    }
                    // Success is set before this line, so it should be read only after
                    // ChangeCommited has become true.
                    ChangeCommited = true;
                });
        }
        /// <summary>
        /// Returns true when the candidate equals an existing network share or sits inside one.
        /// Shares without a NetworkPath are skipped, and the first match sets
        /// DirectoryDuplicatedFrom.
        /// </summary>
        private bool IsCurrentlyShared(NetworkShare s)
        {
            foreach (var share in Content)
            {
                if (share.NetworkPath != null)
                {
                    if (s.NetworkPath == share.NetworkPath)
                    {
                        DirectoryDuplicatedFrom = share.NetworkPath;
                        return true;
                    }
                    //check if the network Uri is a subset of an already existing share
                    var uriContent = new Uri(share.NetworkPath);
                    var uriQueued = new Uri(s.NetworkPath);
                    // The direction is the reverse of AddShare: here the candidate's URI must
                    // contain the existing share's URI.
                    if ((uriQueued.AbsoluteUri.TrimEnd('/') + "/").Contains(uriContent.AbsoluteUri.TrimEnd('/') + "/"))
                    {
                        DirectoryDuplicatedFrom = share.NetworkPath;
                        return true;
                    }
                }
            }
            return false;
        }
        /// <summary>
        /// Null returns false. An exact string match is tested first, then a match on the full
        /// folder path with a trailing backslash.
        /// </summary>
        public bool IsCurrentlyShared(string path)
        {
            if (path == null) return false;
            foreach (var sharePath in Content.Select(i => i.LocalPath).Where(sharePath => sharePath != null))
            {
                if (path == sharePath)
                {
                    DirectoryDuplicatedFrom = sharePath;
                    return true;
                }
                var shareDi = new DirectoryInfo(sharePath);
                var pathDi = new DirectoryInfo(path);
                // Example: with D:\Media shared, D:\Media\Jazz gives "D:\Media\Jazz\", which
                // contains "D:\Media\", so it counts as already shared.
                if ((pathDi.FullName + @"\").Contains(shareDi.FullName + @"\"))
                {
                    DirectoryDuplicatedFrom = sharePath;
                    return true;//found directory is child of another
                }
            }
            return false;
        }

        /// <summary>
        /// Returns false when AdminHelper returns no share or when the zone rejects the share. In
        /// both cases CommitChanges puts the path in failedAdds.
        /// </summary>
        public bool AddShareWork(string path)
        {
            var share = AdminHelper.Instance.AddShareToWindows(path);
            if (share == null)
            {
                return false;
            }
            if (_zoneManager.AddShareToZone(share, false))
            {
                Logger.Info("Added Share to zone");
                return true;
            }
            Logger.Error("Failed to add share to zone");
            return false;
        }
    }
}
