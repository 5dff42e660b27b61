/*
 * Reaches the zone as an ordinary client through UPnPHelper, and stores or reads the JSON share
 * list at ShareListManager.DatabasePath through UpdateObject and Browse calls. Loading the class
 * also replaces the AdminHelper singleton with a FakeAdmin, so share creation and removal are
 * recorded in memory. All tests share one zone and one admin, which is why the assembly turns off
 * parallel test runs.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Reflection;
using System.Runtime.Serialization;
using System.Security;
using System.Threading;
using System.Web.Script.Serialization;
using System.Xml;
using MusicShareClient.Model;
using MusicShareClient.Model.Helpers;
using MusicShareClient.Model.JSON;
using MusicShareClient.WCFServer;
using UPnP;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MusicShareClient.Tests
{
    /// <summary>
    /// The zone of the run, reached as any client reaches it, and the admin side of the program.
    /// </summary>
    static class TestZone
    {
        /// <summary>
        /// Static fields start in this order, so first use of TestZone already needs a reachable
        /// zone; Connect asserts that it is.
        /// </summary>
        private static readonly JavaScriptSerializer Serializer = new JavaScriptSerializer();
        private static readonly UPnPHelper Client = Connect();

        public static readonly FakeAdmin Admin = InstallAdmin();

        /// <summary>
        /// Each call makes its own helper, separate from the shared Client.
        /// </summary>
        public static UPnPHelper Connect()
        {
            var helper = new UPnPHelper();
            Assert.True(helper.ConnectToNorlaNorZone());
            return helper;
        }

        /// <summary>
        /// Connects the provider's own helper and manager, as its Connect does.
        /// </summary>
        public static UpnpZoneProvider Connect(UpnpZoneProvider provider)
        {
            ((UPnPHelper)Field(provider, "_uPnPHelper")).ConnectToNorlaNorZone();
            ((ShareListManager)Field(provider, "_zoneManager")).RefreshContent();
            return provider;
        }

        /// <summary>
        /// Wraps the shares as {type, norlanorDatabaseNetworkShares: {shares: [...]}}; with no
        /// arguments it stores an empty list, which resets the zone.
        /// </summary>
        public static void Write(params object[] shares)
        {
            WriteValue(Serializer.Serialize(new { type = "norlanorDatabaseNetworkShares", norlanorDatabaseNetworkShares = new { shares } }));
        }

        public static void WriteValue(string value)
        {
            // Escaping keeps the JSON's quotes, ampersands and angle brackets from breaking the
            // XML fragment the value travels in.
            var update = new UPnPUpdateObject(ShareListManager.DatabasePath, null, "<item><x:x_norlanor_value>" + SecurityElement.Escape(value) + "</x:x_norlanor_value></item>");
            Assert.Equal(UPnPHelper.ActionStatus.Success, Client.InvokeActionOnContentDirectory(update));
        }

        public static List<Share> Read()
        {
            // Metadata browse of the database object; the JSON sits as text in the first
            // x:x_norlanor_value element of the result.
            var browse = new UPnPBrowse(UPnPBrowse.BROWSEMETADATA, ShareListManager.DatabasePath);
            Assert.Equal(UPnPHelper.ActionStatus.Success, Client.InvokeActionOnContentDirectory(browse));
            var result = new XmlDocument();
            result.LoadXml(browse.Result);
            return Serializer.Deserialize<ZoneValue>(result.GetElementsByTagName("x:x_norlanor_value")[0].InnerText).norlanorDatabaseNetworkShares["shares"];
        }

        /// <summary>
        /// Describes only the share list key of the stored JSON, which is all Read needs.
        /// </summary>
        private class ZoneValue
        {
            public Dictionary<string, List<Share>> norlanorDatabaseNetworkShares { get; set; }
        }

        /// <summary>
        /// Every share built here carries the same fixed credentials.
        /// </summary>
        public static Share Share(string uri, string title)
        {
            return new Share { uri = uri, title = title, userName = "guest", password = "secret" };
        }

        /// <summary>
        /// The handler is attached before CommitChanges so an event raised right away is not
        /// missed, and it reacts only once ChangeCommited is true. After up to 30 seconds of
        /// waiting, the provider's Success must match succeeds.
        /// </summary>
        public static void Commit(UpnpZoneProvider provider, bool succeeds = true)
        {
            var done = new ManualResetEventSlim();
            PropertyChangedEventHandler committed = (sender, e) =>
                {
                    if (e.PropertyName == "ChangeCommited" && provider.ChangeCommited)
                        done.Set();
                };
            provider.PropertyChanged += committed;
            provider.CommitChanges();
            Assert.True(done.Wait(TimeSpan.FromSeconds(30)));
            provider.PropertyChanged -= committed;
            Assert.Equal(succeeds, provider.Success);
        }

        /// <summary>
        /// The name must be a non-public instance field declared on the object's runtime type;
        /// otherwise GetField returns null and the call throws.
        /// </summary>
        public static object Field(object owner, string name)
        {
            return owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(owner);
        }

        /// <summary>
        /// AdminHelper's constructor starts the elevated copy; the helper here talks to the test's
        /// own admin side instead.
        /// </summary>
        private static FakeAdmin InstallAdmin()
        {
            var admin = new FakeAdmin();
            // GetUninitializedObject builds the helper without running its constructor; storing it
            // in the static _instance field makes it the instance the program uses.
            var helper = (AdminHelper)FormatterServices.GetUninitializedObject(typeof(AdminHelper));
            helper.AdminInterface = admin;
            typeof(AdminHelper).GetField("_instance", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, helper);
            return admin;
        }
    }

    /// <summary>
    /// Records what the program asks of the admin side: share names handed out, name=path pairs
    /// created, and network paths removed.
    /// </summary>
    class FakeAdmin : IAdminAction
    {
        public readonly List<string> Taken = new List<string>();
        public readonly List<string> Created = new List<string>();
        public readonly List<string> Removed = new List<string>();

        /// <summary>
        /// When set, it is asked first for each path: false refuses the share, and it may throw.
        /// </summary>
        public Func<string, bool> Creating;

        public bool CreateShare(string shareName, string path)
        {
            // A refused path is not recorded, so its share name stays free.
            if (Creating != null && !Creating(path))
                return false;
            Taken.Add(shareName);
            Created.Add(shareName + "=" + path);
            return true;
        }

        public bool IsShareNameAlreadyUsed(string shareName)
        {
            // A name counts as used only after a successful CreateShare on this instance.
            return Taken.Contains(shareName);
        }

        public void RemoveShare(string networkPath)
        {
            Removed.Add(networkPath);
        }

        public bool IsReallyAdmin()
        {
            return true;
        }
    }
}
