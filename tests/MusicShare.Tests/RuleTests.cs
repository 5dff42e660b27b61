/*
 * xUnit facts that pin down the share rules. They cover how UpnpZoneProvider queues work when a
 * folder overlaps existing shares, and how ShareListManager reloads, rolls back and reports the
 * connection. They also cover the status a failed content directory action gives, how NetworkShare
 * splits its network path, and how ScanResult formats sizes. The zone tests go through TestZone:
 * they store a share list in the zone, drive the manager, and write an empty list in finally so
 * later tests start from an empty zone.
 */
using System.IO;
using System.Linq;
using MusicShareClient.Model;
using MusicShareClient.Model.Helpers;
using UPnP;
using Xunit;
using Action = MusicShareClient.Model.UpnpZoneProvider.TaskToDo.Action;

namespace MusicShareClient.Tests
{
    /// <summary>
    /// The rules that the jobs rest on.
    /// </summary>
    public class RuleTests
    {
        /// <summary>
        /// Music2 starts with the same letters as Music but is not inside it, so only Music\Rock is
        /// expected to get a Remove.
        /// </summary>
        [Fact]
        public void AddingAFolderReplacesTheSharesInsideItAndSkipsWhatIsAlreadyCovered()
        {
            var provider = new UpnpZoneProvider();
            var rock = Local(@"Music\Rock");
            provider.Content.Add(rock);
            provider.Content.Add(Local("Music2"));

            Assert.True(provider.AddShare("Music"));
            // The Add for the new folder is expected ahead of the Remove for the share it
            // swallows.
            Assert.Equal(new[] { Action.Add, Action.Remove }, provider.WorkList.Select(t => t.What).ToArray());
            Assert.Same(rock, provider.WorkList[1].Share);

            provider.WorkList.Clear();
            // Music2\Live lies inside the existing Music2 share, so the call still succeeds but
            // names the covering share instead of queueing a task.
            Assert.True(provider.AddShare(@"Music2\Live"));
            Assert.Equal("Music2", provider.DirectoryDuplicatedFrom);
            // The drive root of the temp folder is also expected to succeed without adding
            // anything to the work list.
            Assert.True(provider.AddShare(Path.GetPathRoot(Path.GetTempPath())));
            Assert.Empty(provider.WorkList);
        }

        /// <summary>
        /// The network form of the first test, where the queued task is AddNetwork rather than Add.
        /// </summary>
        [Fact]
        public void AddingANetworkFolderReplacesTheSharesInsideItAndSkipsWhatIsAlreadyCovered()
        {
            var provider = new UpnpZoneProvider();
            var rock = Remote(@"\\nas\music\rock");
            provider.Content.Add(rock);
            provider.Content.Add(Remote(@"\\nas\music2"));

            Assert.True(provider.AddShare(Remote(@"\\nas\music")));
            Assert.Equal(new[] { Action.AddNetwork, Action.Remove }, provider.WorkList.Select(t => t.What).ToArray());
            Assert.Same(rock, provider.WorkList[1].Share);

            provider.WorkList.Clear();
            Assert.True(provider.AddShare(Remote(@"\\nas\music2\live")));
            Assert.Equal(@"\\nas\music2", provider.DirectoryDuplicatedFrom);
            Assert.Empty(provider.WorkList);
        }

        [Fact]
        public void RefreshKeepsMatchingSharesAddsNewOnesAndDropsThoseGoneFromTheZone()
        {
            // The zone first holds jazz and rock, and is then rewritten to jazz and pop before
            // Refresh runs.
            TestZone.Write(TestZone.Share(@"smb:\\nas\jazz", "jazz"), TestZone.Share(@"smb:\\nas\rock", "rock"));
            try
            {
                var manager = new ShareListManager(TestZone.Connect(), null);
                manager.RefreshContent();
                var jazz = manager.ZoneShareList[0];
                TestZone.Write(TestZone.Share(@"smb:\\nas\jazz", "jazz"), TestZone.Share(@"smb:\\nas\pop", "pop"));

                Assert.True(manager.Refresh());
                // A share whose entry is unchanged keeps the same object across Refresh, not a
                // rebuilt copy.
                Assert.Same(jazz, manager.ZoneShareList[0]);
                // NetworkPath is expected without the smb: prefix the zone stores.
                Assert.Equal(new[] { @"\\nas\jazz", @"\\nas\pop" }, manager.ZoneShareList.Select(s => s.NetworkPath));
            }
            finally
            {
                TestZone.Write();
            }
        }

        [Fact]
        public void AFailedZoneWriteRollsTheListBackAndAFailedRefreshReportsNotConnected()
        {
            bool? connected = null;
            // This helper was never connected, so every zone write fails; the callback records the
            // last connection state reported.
            var manager = new ShareListManager(new UPnPHelper(), isConnected => connected = isConnected);
            var share = Remote(@"\\nas\jazz");
            manager.ZoneShareList.Add(share);

            // The unsent share is taken back out of the list when the write fails.
            Assert.False(manager.UpdateZone());
            Assert.Empty(manager.ZoneShareList);

            Assert.False(manager.AddShareToZone(share));
            Assert.False(connected);
            Assert.Empty(manager.ZoneShareList);
        }

        [Fact]
        public void TheSharesAreReadOutOfTheBrowseResultEachWithItsOwnFields()
        {
            // The zone entries here are anonymous objects, so an extra order field can be stored
            // next to the usual ones, and null credentials can be given.
            TestZone.Write(new { uri = @"smb:\\nas\jazz", title = "jazz", userName = "guest", password = "secret", order = 1 },
                           new { uri = @"smb:\\nas\rock", title = "rock", userName = (string)null, password = (string)null, order = 2 });
            try
            {
                var manager = new ShareListManager(TestZone.Connect(), null);
                manager.RefreshContent();

                var rock = (NetworkShare)manager.ZoneShareList[1];
                // Fields the share type does not model stay in jsonShare and come back out through
                // ContentToJson.
                Assert.Equal(2, rock.jsonShare["order"]);
                Assert.Null(rock.Password);
                Assert.Contains("\"order\":2", manager.ContentToJson(manager.ZoneShareList));

                // A value with the type key but no share list is expected to make Refresh return
                // false.
                TestZone.WriteValue("{\"type\":\"norlanorDatabaseNetworkShares\"}");
                Assert.False(manager.Refresh());
            }
            finally
            {
                TestZone.Write();
            }
        }

        [Fact]
        public void AFailedActionReportsAConnectionProblem()
        {
            // An action name the service does not know counts as a connection problem and leaves
            // Success false.
            var unknown = new UPnPServiceAction("NoSuchAction", 0);
            Assert.Equal(UPnPHelper.ActionStatus.ConnectionProblem, TestZone.Connect().InvokeActionOnContentDirectory(unknown));
            Assert.False(unknown.Success);

            // An unconnected helper gives the same status for a valid action.
            Assert.Equal(UPnPHelper.ActionStatus.ConnectionProblem, new UPnPHelper().InvokeActionOnContentDirectory(new UPnPGetActive()));
        }

        [Fact]
        public void AShareTakesItsMachineAndPathFromItsNetworkPath()
        {
            var share = Remote(@"\\MEDIAPC\My Music");
            // The machine name comes back with only its first letter upper case, and the path
            // after it uses forward slashes.
            Assert.Equal("Mediapc", share.MachineName);
            Assert.Equal("/My Music", share.Path);
            Assert.Equal("/Music", Remote("::/Music").Path);
            Assert.Equal(@"Music\Rock", Local(@"Music\Rock").Path);
        }

        [Fact]
        public void SizesAreShownInTheLargestUnitUnder1024()
        {
            Assert.Equal("0 B", ScanResult.SizeConvertion(0));
            // 1536 / 1024 = 1.5, built with the same "0.#" format so the decimal separator matches
            // the current culture.
            Assert.Equal(1.5.ToString("0.#") + " KB", ScanResult.SizeConvertion(1536));
            // 1048576 is 1024 × 1024, so it reaches MB with no fraction.
            Assert.Equal("1 MB", ScanResult.SizeConvertion(1048576));
        }

        /// <summary>
        /// A share with a local folder, published under the pc machine.
        /// </summary>
        private static NetworkShare Local(string path)
        {
            return new NetworkShare(path, @"\\pc\" + path, "pc", "guest", null);
        }

        /// <summary>
        /// A share that has only a network path, on the nas machine.
        /// </summary>
        private static NetworkShare Remote(string networkPath)
        {
            return new NetworkShare(null, networkPath, "nas", "guest", null);
        }
    }
}
