/*
 * Queues devices reported by a UPnP asynchronous find and sets Event on each device and at search
 * end. Search end queues a null marker, and Dev removes one item, or gives null when the queue is
 * empty. Event must be assigned before the search starts.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using UPNPLib;

namespace MusicShareClient.Model.Helpers
{
    internal class DiscoveryCallback : IUPnPDeviceFinderCallback
    {
        private readonly Queue<UPnPDevice> _devices = new Queue<UPnPDevice>();

        public AutoResetEvent Event;

        public UPnPDevice Dev
        {
            get
            {
                Trace.WriteLine("_devices.Count: " + _devices.Count);

                return _devices.Count == 0 ? null : _devices.Dequeue();
            }
        }

        public void DeviceAdded(int lFindData, UPnPDevice pDevice)
        {
            Trace.WriteLine("Device Added: " + pDevice.FriendlyName);
            _devices.Enqueue(pDevice);
            Event.Set();
        }

        public void DeviceRemoved(int lFindData, string bstrUDN)
        {
        }

        public void SearchComplete(int lFindData)
        {
            Trace.WriteLine("search completed");
            _devices.Enqueue(null);
            Event.Set();
        }

    }
}
