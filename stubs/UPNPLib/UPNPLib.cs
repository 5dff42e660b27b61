// Stand-in for UPNPLib, the interop of Windows' UPnP control-point COM library, which this
// machine does not have. It holds only the members MusicShare calls, and its finder finds one
// device: the stand-in NorlaNor zone in Zone.cs, which lives for the life of the process.
using System.Collections;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace UPNPLib
{
    public interface IUPnPDeviceFinderCallback
    {
        void DeviceAdded(int lFindData, UPnPDevice pDevice);
        void DeviceRemoved(int lFindData, string bstrUDN);
        void SearchComplete(int lFindData);
    }

    public interface IUPnPService
    {
        string ServiceTypeIdentifier { get; }

        /// <summary>
        /// Sets pvOutActionArgs to an object[] of the out values in order; throws COMException
        /// for an unknown action or object.
        /// </summary>
        object InvokeAction(string bstrActionName, object vInActionArgs, ref object pvOutActionArgs);
    }

    public class UPnPDeviceFinder
    {
        private static int _lastFindData;
        private readonly Dictionary<int, KeyValuePair<string, IUPnPDeviceFinderCallback>> _finds =
            new Dictionary<int, KeyValuePair<string, IUPnPDeviceFinderCallback>>();

        public int CreateAsyncFind(string bstrTypeURI, int dwFlags, object punkDeviceFinderCallback)
        {
            lock (_finds)
            {
                var findData = ++_lastFindData;
                _finds[findData] = new KeyValuePair<string, IUPnPDeviceFinderCallback>(bstrTypeURI, (IUPnPDeviceFinderCallback)punkDeviceFinderCallback);
                return findData;
            }
        }

        /// <summary>
        /// Reports each device of the find's type, then the end of the search, from another
        /// thread.
        /// </summary>
        public void StartAsyncFind(int lFindData)
        {
            KeyValuePair<string, IUPnPDeviceFinderCallback> find;
            lock (_finds)
                find = _finds[lFindData];
            Task.Factory.StartNew(() =>
                {
                    if (find.Key == Zone.DeviceType)
                        find.Value.DeviceAdded(lFindData, Zone.Device);
                    find.Value.SearchComplete(lFindData);
                });
        }

        public void CancelAsyncFind(int lFindData)
        {
            lock (_finds)
                _finds.Remove(lFindData);
        }
    }

    public class UPnPDevice
    {
        public string FriendlyName { get; set; }
        public UPnPDevices Children { get; set; }
        public UPnPServices Services { get; set; }
    }

    public class UPnPDevices : IEnumerable
    {
        private readonly List<UPnPDevice> _devices = new List<UPnPDevice>();

        public int Count { get { return _devices.Count; } }

        public IEnumerator GetEnumerator()
        {
            return _devices.GetEnumerator();
        }
    }

    public class UPnPServices : IEnumerable
    {
        private readonly List<IUPnPService> _services;

        public UPnPServices(params IUPnPService[] services)
        {
            _services = new List<IUPnPService>(services);
        }

        public IEnumerator GetEnumerator()
        {
            return _services.GetEnumerator();
        }
    }
}
