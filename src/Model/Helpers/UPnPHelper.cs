/*
 * Finds a zone device over UPnP, locates its content directory and zone services in the device
 * tree, and invokes actions on them, turning failures into ActionStatus values.
 * ConnectToNorlaNorZone repeats searches until a found device has both services and its zone
 * service reports a non-empty system id and an active state. It can only return true and blocks
 * until such a device appears. InvokeAction hands the output array to the action through SetResult
 * only on success.
 */
using log4net;
using System;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using UPNPLib;
using UPnP;

namespace MusicShareClient.Model.Helpers
{
    public class UPnPHelper
    {
        private static readonly ILog Logger = LogManager.GetLogger(typeof(UPnPHelper));

        private IUPnPService ContentDirectoryService { get; set; }

        private IUPnPService ZoneService { get; set; }

        //returns true if actions on zone successfull
        public bool ConnectToNorlaNorZone()
        {
            Logger.Info("UPnPHelper.ConnectToZone");
            // Cleared so that a content directory from an earlier connection is not used while
            // searching.
            ContentDirectoryService = null;

           
            var autoResetEvent = new AutoResetEvent(false);
            Logger.Info("Create UPnPDeviceFinder");
            // With Windows' interop assembly this creates the UPnPDeviceFinder COM class.
            var finder = new UPnPDeviceFinder();
            Logger.Info("Create UPnPDeviceDiscoveryCallBack");
            // One callback serves every pass, so its queue and event carry over and a pass may
            // read an item queued by an earlier one.
            var callback = new DiscoveryCallback {Event = autoResetEvent};
            while (true)
            {
                Logger.Info("Trying to connect to a zone.");
                var progress = finder.CreateAsyncFind("urn:schemas-dalranix-com:device:Zone:1", 0, callback);
                finder.StartAsyncFind(progress);

                // Waits at most 30 seconds for a device or the search end, then cancels this pass's
                // search. On timeout, Dev is null and a new search starts.
                autoResetEvent.WaitOne(TimeSpan.FromSeconds(30));
                finder.CancelAsyncFind(progress);
                // Takes just one queued item per pass: a device, the search-end null or nothing.
                var dev = callback.Dev;
                if (dev != null)
                {
                    Logger.Info("dev found. FriendlyName: " + dev.FriendlyName);
                    // Both services are searched for in the same device's tree, each by a
                    // depth-first walk.
                    ContentDirectoryService = FindInUPnPTree(dev, FindContentDirectory);
                    ZoneService = FindInUPnPTree(dev, FindZoneService);
                    var systemIdAction = new UPnPGetSystemID();
                    var activeAction = new UPnPGetActive();

                    // The loop ends only when both actions succeed, the system id is non-empty,
                    // the zone is active and both services were found; otherwise another search
                    // starts.
                    if (InvokeAction(ZoneService, systemIdAction) == ActionStatus.Success)
                    {
                        if (InvokeAction(ZoneService, activeAction) == ActionStatus.Success)
                        {
                            if (systemIdAction.SystemID != "")
                            {
                                if (activeAction.Active)
                                {
                                    if (ContentDirectoryService != null && ZoneService != null)
                                        break;
                                }
                            }
                        }
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Returns the first service found among the devices in order, searching each one's subtree
        /// before the next sibling.
        /// </summary>
        private IUPnPService FindInUPnPTree(UPnPDevices devlist, Func<UPnPDevice, IUPnPService> finder)
        {
            foreach (UPnPDevice dev in devlist)
            {
                Logger.Info("dev FriendlyName: " + dev.FriendlyName);
                var service = FindInUPnPTree(dev, finder);
                if (service != null)
                    return service;
            }
            return null;
        }

        /// <summary>
        /// Tests the device itself before its children.
        /// </summary>
        private IUPnPService FindInUPnPTree(UPnPDevice dev, Func<UPnPDevice, IUPnPService> finder)
        {
            var service = finder(dev);
            if (service != null)
                return service;
            if (dev.Children.Count > 0)
                return FindInUPnPTree(dev.Children, finder);

            return null;
        }

        private IUPnPService FindContentDirectory(UPnPDevice dev)
        {

            try
            {
                Logger.Info("Looking for services in dev " + dev.FriendlyName);
                foreach (UPNPLib.IUPnPService service in dev.Services)
                {
                    Logger.Info(MethodBase.GetCurrentMethod() + ": " + service.ServiceTypeIdentifier);
                    if (service.ServiceTypeIdentifier == "urn:schemas-upnp-org:service:ContentDirectory:1")
                    {
                        return service;
                    }
                }
            }
            catch 
            {
                // Errors while enumerating are logged and treated as not found.
                Logger.Error("Exception while looking for Content Directory service");
            }
            return null;
        }

        private IUPnPService FindZoneService(UPnPDevice dev)
        {

            try
            {
                foreach (UPNPLib.IUPnPService service in dev.Services)
                {
                    Logger.Info(MethodBase.GetCurrentMethod() + ": " + service.ServiceTypeIdentifier);
                    if (service.ServiceTypeIdentifier == "urn:schemas-dalranix-com:service:Zone:1")
                    {
                        return service;
                    }
                }
            }
            catch
            { }
            // Here errors are swallowed without logging and also mean not found.
            return null;
        }

        public enum ActionStatus
        {
            Success,
            ConnectionProblem,
            UpnpProblem
        }

        public bool UPnPProblem { get; set; }
        private const string UpdateObjectActionName = "UpdateObject";
        private const int UpdateObjectUPnPErrorCode = -2147220984;

        public ActionStatus InvokeActionOnContentDirectory(UPnPServiceAction action)
        {
            return InvokeAction(ContentDirectoryService, action);
        }

        public ActionStatus InvokeAction(IUPnPService service, UPnPServiceAction action)
        {
            // Passed by reference; on success it holds the output array that SetResult casts to
            // object[].
            var outArray = new object();
            try
            {
                service.InvokeAction(action.ActionName, action.InParameters, ref outArray);
                action.Success = true;
            }
            catch (COMException e)
            {
                Trace.WriteLine("FAILED: " + action.ActionName + " " + e);
                Logger.Error("FAILED: " + action.ActionName + " " + e);
                action.Success = false;
                // Only UpdateObject failing with this one COM error code gives UpnpProblem and
                // sets UPnPProblem, which nothing here resets; any other COM error gives
                // ConnectionProblem.
                if (action.ActionName == UpdateObjectActionName && e.ErrorCode == UpdateObjectUPnPErrorCode)
                {
                    UPnPProblem = true;
                    return ActionStatus.UpnpProblem;
                }
                return ActionStatus.ConnectionProblem;
            }
            catch (Exception e)
            {
                // Failures that are not COM errors, such as the NullReferenceException when no
                // service was found, also count as ConnectionProblem.
                Trace.WriteLine("FAILED: " + e);
                action.Success = false;
                return ActionStatus.ConnectionProblem;
            }
            action.SetResult(outArray);
            return ActionStatus.Success;
        }
    }
}
