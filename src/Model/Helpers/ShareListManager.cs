/*
 * Keeps the zone's list of network shares in step with a JSON document stored at DatabasePath on
 * the zone's UPnP content directory. Refresh and RefreshContent browse that entry, pull the JSON
 * array out of the returned XML, merge it into ZoneShareList and copy the result into
 * ZonePreModificationShareList. Adds and removals are either staged (now = false) and pushed by
 * UpdateZone, or pushed immediately (now = true). A push sends the snapshot as the current value
 * and ZoneShareList as the new value; on failure ZoneShareList is put back to the snapshot.
 * Windows shares are removed only after a push succeeds.
 */
using log4net;
using MusicShareClient.Model.JSON;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using System.Xml;
using UPnP;

namespace MusicShareClient.Model.Helpers
{
    class ShareListManager
    {
        private static readonly ILog Logger = LogManager.GetLogger(typeof(ShareListManager));

        public const string DatabasePath = "/norlanor/shares";

        private readonly UPnPHelper _uPnPHelper;
        private readonly Action<bool> _isConnectedChangedCallback;

        public List<INorlaNorSharable> ZoneShareList { get; set; }

        private bool _isConnected;
        public bool IsConnected
        {
            get
            {
                return _isConnected;
            }
            set
            {
                _isConnected = value;
                if (_isConnectedChangedCallback != null)
                    _isConnectedChangedCallback(value);
            }
        }

        /// <summary>
        /// Last state read from the server: the current value in each update and the target of
        /// every rollback.
        /// </summary>
        private List<INorlaNorSharable> ZonePreModificationShareList = new List<INorlaNorSharable>();

        /// <summary>
        /// Shares removed while staged; their Windows shares are removed only after UpdateZone
        /// succeeds.
        /// </summary>
        private List<INorlaNorSharable> ShareToRemoveFromWindows = new List<INorlaNorSharable>();
        /// <summary>
        /// Raw objects in the same order as the list GetServerDb returns, read by index in Refresh
        /// and RefreshContent.
        /// </summary>
        public List<dynamic> JsonObjList = new List<dynamic>();

        private readonly object _lock = new object();
        /// <summary>
        /// Makes the first staged add after construction or after UpdateZone refresh from the
        /// server first.
        /// </summary>
        private bool _firstAdd;

        public ShareListManager(UPnPHelper uPnPHelper, Action<bool> isConnectedChangedCallback)
        {
            _uPnPHelper = uPnPHelper;
            _isConnectedChangedCallback = isConnectedChangedCallback;
            ZoneShareList = new List<INorlaNorSharable>();
            _firstAdd = true;
        }

        public bool AddShareToZone(INorlaNorSharable share, bool now = false)
        {
            // An immediate add always refreshes and leaves _firstAdd alone; a staged add refreshes
            // only when it is the first one.
            if (now || _firstAdd)
            {
                if (!now)
                    _firstAdd = false;

                if (!Refresh())
                {
                    IsConnected = false;
                    return false;
                }
            }

            // Adding a share already in the list changes nothing.
            if (!ZoneShareList.Contains(share))
                ZoneShareList.Add(share);

            // A failed push restores the snapshot, dropping this share; unlike a removal,
            // IsConnected is left unchanged here.
            if (now && UpdateContentDb() != UPnPHelper.ActionStatus.Success)
            {
                ZoneShareList = ZonePreModificationShareList;
                return false;
            }
            return true;
        }

        public void RemoveShareFromZone(INorlaNorSharable share, bool now = false)
        {
            if (now)
            {
                if (!Refresh())
                {
                    IsConnected = false;
                    return;
                }
            }
            if (ZoneShareList.Contains(share))
                ZoneShareList.Remove(share);

            if (now)
            {
                // On success the Windows share goes at once; on failure the list is restored, the
                // zone is marked disconnected and the Windows share stays.
                if (UpdateContentDb() != UPnPHelper.ActionStatus.Success)
                {
                    Logger.Error("UpdateContentDb failed in RemoveShareFromZone");
                    ZoneShareList = ZonePreModificationShareList;
                    IsConnected = false;
                }
                else
                    AdminHelper.Instance.RemoveShareFromWindows(share);
            }
            else
                ShareToRemoveFromWindows.Add(share);
        }

        /// <summary>
        /// Pushes all staged changes in one update; on failure the staged Windows removals remain
        /// queued for the next call.
        /// </summary>
        public bool UpdateZone()
        {
            _firstAdd = true;
            if (UpdateContentDb() != UPnPHelper.ActionStatus.Success) {
                Logger.Error("UpdateContentDb failed");
                ZoneShareList = ZonePreModificationShareList;
                return false;
            }
            Logger.Info("UpdateContentDb successful");
            // Each call skips shares from other machines and may start the admin server if it is
            // not running yet.
            ShareToRemoveFromWindows.ForEach(AdminHelper.Instance.RemoveShareFromWindows);
            ShareToRemoveFromWindows.Clear();
            return true;
        }

        /// <summary>
        /// Wraps each list's JSON in an item/x:x_norlanor_value element and sends one UpdateObject
        /// with the snapshot as the old value and ZoneShareList as the new one.
        /// </summary>
        private UPnPHelper.ActionStatus UpdateContentDb()
        {
            Logger.Info("UpdateContentDb: new count: " + ZoneShareList.Count + " current count: " + ZonePreModificationShareList.Count);
            string currentValue = null;
            if (ZonePreModificationShareList != null)
                currentValue = "<item><x:x_norlanor_value>" + ContentToJson(ZonePreModificationShareList) + "</x:x_norlanor_value></item>";
            var newValue = "<item><x:x_norlanor_value>" + ContentToJson(ZoneShareList) + "</x:x_norlanor_value></item>";
            Logger.Info("UpdateContentDb: DatabasePath: " + DatabasePath);
            var action = new UPnPUpdateObject(DatabasePath, currentValue, newValue);
            return _uPnPHelper.InvokeActionOnContentDirectory(action);
        }



        /// <summary>
        /// Output shape:
        /// {"type":"norlanorDatabaseNetworkShares","norlanorDatabaseNetworkShares":{"shares":[...]}}.
        /// An empty list gives "shares":[].
        /// </summary>
        public string ContentToJson(List<INorlaNorSharable> content)
        {
            // Each share contributes its own ShareInfoJson object, serialized as one array.
            var jsonObjList = content.Select(share => share.ShareInfoJson()).ToList();

            var serializer = new JavaScriptSerializer();
            return " { \"type\": \"norlanorDatabaseNetworkShares\", "
                           + "\"norlanorDatabaseNetworkShares\" : { "
                               + "\"shares\" :" + serializer.Serialize(jsonObjList)
                                              + " } } ";
        }

        /// <summary>
        /// Returns null when the browse fails or no value element holds a bracketed span;
        /// JsonObjList changes only on success.
        /// </summary>
        private List<Share> GetServerDb()
        {
            var soap = new XmlDocument();
            var action = new UPnPBrowse(UPnPBrowse.BROWSEMETADATA, DatabasePath);

            if (_uPnPHelper.InvokeActionOnContentDirectory(action) == UPnPHelper.ActionStatus.Success)
            {
                Console.WriteLine("The server granted this to US.");
                Logger.Info("UPnP Browse result received");
                soap.LoadXml(action.Result);
                foreach (XmlNode n in soap.GetElementsByTagName("x:x_norlanor_value"))
                {
                    // Greedy, so the match runs from the first '[' to the last ']' on one line;
                    // e.g. …{"shares":[{"uri":"a"},{"uri":"b"}]}} yields
                    // [{"uri":"a"},{"uri":"b"}].
                    var match = Regex.Match(n.InnerText, @"(\[.*\])");
                    if (match.Success)
                    {
                        var jsonShareList = match.Groups[0].Value;
                        Logger.Info("jsonShareList found");
                        var serializer = new JavaScriptSerializer();
                        var lst = serializer.Deserialize<List<Share>>(jsonShareList);
                        // Each match runs from a '{' to the next '}', so entries line up by index
                        // with lst only while share objects hold no nested braces.
                        var objects = Regex.Matches(jsonShareList, "\\{.*?\\}").Cast<Match>().Select(x => x.Groups[0].Value).ToList();
                        JsonObjList.Clear();
                        foreach (var o in objects)
                        {
                            JsonObjList.Add(serializer.Deserialize<dynamic>(o));
                        }
                        return lst;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Merges under the lock: each server entry updates the local share with equal fields or is
        /// appended, then local shares matching no server entry are dropped. E.g. local [A, B] and
        /// server [A, C] give [A, B, C], then [A, C]. A failed fetch leaves the list untouched.
        /// </summary>
        public bool Refresh()
        {
            List<Share> lst;
            lock (_lock)
            {
                lst = GetServerDb();
                if (lst == null)
                    return false;
                var found = false;
                var j = 0;
                foreach (var zoneShare in lst)
                {
                    found = false;
                    var i = 0;
                    foreach (var sharable in ZoneShareList)
                    {
                        if (sharable.Compare(zoneShare))
                        {
                            found = true;
                            break;
                        }
                        i++;
                    }
                    // i is the matched entry's position. JsonObjList[j] is the raw object parsed
                    // at the same position as zoneShare.
                    if (found)
                        ZoneShareList[i].updateJsonShare(JsonObjList[j]);
                    else
                        ZoneShareList.Add(new NetworkShare(zoneShare, JsonObjList[j]));

                    j++;
                }
                foreach (var sharableShare in ZoneShareList.ToList())
                {
                    found = lst.Any(s => s.Compare(sharableShare));
                    if (!found)
                        ZoneShareList.Remove(sharableShare);
                }
            }
            // The snapshot is a copy, so later edits to ZoneShareList do not change it.
            ZonePreModificationShareList = ZoneShareList.ToList();
            return true;
        }

        /// <summary>
        /// Unlike Refresh, it rebuilds the list from scratch, so local objects are replaced.
        /// </summary>
        public void RefreshContent()
        {
            lock (_lock)
            {
                ZoneShareList.Clear();
                var lst = GetServerDb();
                // A failed fetch leaves the list empty, with IsConnected and the snapshot
                // unchanged.
                if (lst == null)
                    return;
                var j = 0;
                foreach (var zoneShare in lst)
                {
                    ZoneShareList.Add(new NetworkShare(zoneShare, JsonObjList[j]));
                    j++;
                }
            }
            // The connected state is raised only after a successful fetch, which fires the
            // callback.
            IsConnected = true;
            ZonePreModificationShareList = ZoneShareList.ToList();
        }
    }

    
}
