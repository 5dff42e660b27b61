// Stand-in for the NorlaNor zone, the audio device that MusicShare talks to over UPnP. One zone
// lives for the life of the process: its zone service answers who it is, and its content
// directory keeps the /norlanor/shares value in memory and tells subscribed queues of changes.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security;
using System.Threading;
using System.Xml;

namespace UPNPLib
{
    internal static class Zone
    {
        public const string DeviceType = "urn:schemas-dalranix-com:device:Zone:1";

        public static readonly UPnPDevice Device = new UPnPDevice
            {
                FriendlyName = "NorlaNor Zone (stand-in)",
                Children = new UPnPDevices(),
                Services = new UPnPServices(new ZoneService(), new ContentDirectoryService())
            };
    }

    internal class ZoneService : IUPnPService
    {
        private readonly string _systemId = Guid.NewGuid().ToString();

        public string ServiceTypeIdentifier { get { return "urn:schemas-dalranix-com:service:Zone:1"; } }

        public object InvokeAction(string bstrActionName, object vInActionArgs, ref object pvOutActionArgs)
        {
            switch (bstrActionName)
            {
                case "GetSystemID":
                    pvOutActionArgs = new object[] { _systemId };
                    break;
                case "GetActive":
                    pvOutActionArgs = new object[] { true };
                    break;
                default:
                    throw new COMException("Unknown action: " + bstrActionName);
            }
            return null;
        }
    }

    internal class ContentDirectoryService : IUPnPService
    {
        private const string SharesObject = "/norlanor/shares";
        private const string ValueNamespace = "urn:schemas-dalranix-com:metadata-1-0/x/";
        /// <summary>
        /// How long a read of an empty queue waits for an event before it answers "[]".
        /// </summary>
        private static readonly TimeSpan ReadWait = TimeSpan.FromSeconds(3);

        private readonly object _lock = new object();
        private string _shares = "{\"type\":\"norlanorDatabaseNetworkShares\",\"norlanorDatabaseNetworkShares\":{\"shares\":[]}}";
        private uint _updateId;
        private uint _lastQueueId;
        private readonly Dictionary<uint, HashSet<string>> _subscriptions = new Dictionary<uint, HashSet<string>>();
        private readonly Dictionary<uint, List<string>> _events = new Dictionary<uint, List<string>>();

        public string ServiceTypeIdentifier { get { return "urn:schemas-upnp-org:service:ContentDirectory:1"; } }

        public object InvokeAction(string bstrActionName, object vInActionArgs, ref object pvOutActionArgs)
        {
            var inArgs = (object[])vInActionArgs;
            lock (_lock)
            {
                switch (bstrActionName)
                {
                    // A UPnP ContentDirectory Browse also takes BrowseFlag, Filter, StartingIndex,
                    // RequestedCount and SortCriteria; this stub reads only the object ID and
                    // always answers with one item, with NumberReturned and TotalMatches both 1.
                    case "Browse":
                        CheckObject(inArgs[0]);
                        var result = "<DIDL-Lite xmlns=\"urn:schemas-upnp-org:metadata-1-0/DIDL-Lite/\" xmlns:x=\"" + ValueNamespace + "\">"
                                     + "<item id=\"" + SharesObject + "\" restricted=\"0\"><x:x_norlanor_value>"
                                     + SecurityElement.Escape(_shares) + "</x:x_norlanor_value></item></DIDL-Lite>";
                        pvOutActionArgs = new object[] { result, 1u, 1u, _updateId };
                        break;
                    case "UpdateObject":
                        // The standard UpdateObject fails when CurrentTagValue does not match the
                        // object's present value; this stub ignores inArgs[1] and replaces the
                        // value without that check.
                        CheckObject(inArgs[0]);
                        _shares = TagValue((string)inArgs[2]);
                        _updateId++;
                        foreach (var queue in _subscriptions.Where(s => s.Value.Contains(SharesObject)))
                            _events[queue.Key].Add(SharesObject);
                        Monitor.PulseAll(_lock);
                        pvOutActionArgs = new object[0];
                        break;
                    case "X_NORLANOR_CreateSubscribeQueue":
                        var queueId = ++_lastQueueId;
                        _subscriptions[queueId] = new HashSet<string>();
                        _events[queueId] = new List<string>();
                        pvOutActionArgs = new object[] { queueId };
                        break;
                    case "X_NORLANOR_Subscribe":
                        CheckObject(inArgs[1]);
                        Queue(inArgs[0]).Add((string)inArgs[1]);
                        pvOutActionArgs = new object[0];
                        break;
                    case "X_NORLANOR_ReadSubscribeQueue":
                        Queue(inArgs[0]);
                        var events = _events[(uint)inArgs[0]];
                        if (events.Count == 0)
                            Monitor.Wait(_lock, ReadWait);
                        pvOutActionArgs = new object[] { "[" + string.Join(",", events.Distinct().Select(e => "\"" + e + "\"")) + "]" };
                        events.Clear();
                        break;
                    default:
                        throw new COMException("Unknown action: " + bstrActionName);
                }
            }
            return null;
        }

        private static void CheckObject(object objectId)
        {
            if ((string)objectId != SharesObject)
                throw new COMException("No such object: " + objectId);
        }

        private HashSet<string> Queue(object queueId)
        {
            HashSet<string> queue;
            if (!_subscriptions.TryGetValue((uint)queueId, out queue))
                throw new COMException("No such queue: " + queueId);
            return queue;
        }

        /// <summary>
        /// The text of the x:x_norlanor_value element in an UpdateObject tag value.
        /// </summary>
        private static string TagValue(string tagValue)
        {
            var doc = new XmlDocument();
            try
            {
                doc.LoadXml("<tag xmlns:x=\"" + ValueNamespace + "\">" + tagValue + "</tag>");
            }
            catch (XmlException e)
            {
                throw new COMException("Invalid tag value: " + e.Message);
            }
            var value = doc.GetElementsByTagName("x:x_norlanor_value");
            if (value.Count == 0)
                throw new COMException("No value in tag value");
            return value[0].InnerText;
        }
    }
}
