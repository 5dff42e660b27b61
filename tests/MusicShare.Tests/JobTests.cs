/*
 * Drives the client's share jobs end to end against the in-process zone and a recorded admin side.
 * The jobs covered are connecting and listing, change notification between two clients, sharing
 * local and network folders, failed and interleaved commits, reading the iTunes library, scanning
 * for music folders, and removal. Tests that touch the zone's share list reset it with
 * TestZone.Write() in a finally block. Several of them use the shared UpnpZoneProvider.Instance
 * rather than a fresh provider.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using MusicShareClient.Model;
using MusicShareClient.Model.Helpers;
using MusicShareClient.ViewModel;
using Xunit;

namespace MusicShareClient.Tests
{
    /// <summary>
    /// One test a job, through the code as the program joins it.
    /// </summary>
    public class JobTests
    {
        [Fact]
        public void ConnectFindsTheZoneAndListsItsShares()
        {
            // The zone is seeded before connecting, so the listing must come from what the zone
            // already holds.
            TestZone.Write(TestZone.Share(@"smb:\\mediapc\music", "Music"));
            try
            {
                bool? connected = null;
                var manager = new ShareListManager(TestZone.Connect(), isConnected => connected = isConnected);
                manager.RefreshContent();

                // The zone entry's smb:\\mediapc\music uri is exposed as the UNC path
                // \\mediapc\music, with the scheme dropped.
                var share = (NetworkShare)Assert.Single(manager.ZoneShareList);
                Assert.Equal(@"\\mediapc\music", share.NetworkPath);
                Assert.Equal("Music", share.Name);
                Assert.Equal("guest", share.Username);
                Assert.Equal("secret", share.Password.ConvertToUnsecureString());
                // The connection callback must have been called with true by the time
                // RefreshContent returns; a null here would mean it never ran.
                Assert.True(connected);
            }
            finally
            {
                TestZone.Write();
            }
        }

        [Fact]
        public void AChangeThatAnotherClientWritesReachesTheProvider()
        {
            // A fresh provider keeps this subscription and its PropertyChanged handler apart from
            // the shared instance.
            var provider = TestZone.Connect(new UpnpZoneProvider());
            var changed = new ManualResetEventSlim();
            provider.PropertyChanged += (sender, e) =>
                {
                    if (e.PropertyName == "SharesChanged")
                        changed.Set();
                };
            // The subscription runs on its own long-running task, which the test does not await or
            // cancel.
            Task.Factory.StartNew(provider.SubscribeForContentDirectoryShare, TaskCreationOptions.LongRunning);
            try
            {
                // A second manager, given no connection callback, plays the other client that
                // writes to the zone.
                var other = new ShareListManager(TestZone.Connect(), null);
                var share = new NetworkShare(TestZone.Share(@"smb:\\nas\jazz", "jazz"), null, false);
                // Written until the provider's queue, subscribed on its own thread, reports it.
                Assert.True(SpinWait.SpinUntil(() => other.AddShareToZone(share, true) && changed.Wait(1000), TimeSpan.FromSeconds(30)));

                // Content must now hold the written share in UNC form, so the provider has reread
                // the zone's list after the event.
                Assert.Contains(provider.Content, s => s.NetworkPath == @"\\nas\jazz");
            }
            finally
            {
                TestZone.Write();
            }
        }

        [Fact]
        public void SharingALocalFolderCreatesTheWindowsShareAndListsItOnTheZone()
        {
            var provider = TestZone.Connect(UpnpZoneProvider.Instance);
            // A random temporary parent keeps the folder's own name Music, from which the share
            // name is built.
            var folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "Music")).FullName;
            // With Music already taken on the Windows side, the test expects the suffixed share
            // name Music_0, while the zone title stays Music.
            TestZone.Admin.Taken.Add("Music");
            try
            {
                Assert.Equal(AddSelectionViewModel.AddPathReason.Success, new AddSelectionViewModel().AddPath(folder));
                TestZone.Commit(provider);

                Assert.Contains("Music_0=" + folder, TestZone.Admin.Created);
                Assert.Contains(TestZone.Read(), s => s.uri == "smb://" + Environment.MachineName + "/Music_0" && s.title == "Music");
            }
            finally
            {
                TestZone.Write();
                Directory.Delete(Path.GetDirectoryName(folder), true);
            }
        }

        [Fact]
        public void AFolderWhoseShareFailsIsReportedAndOneQueuedMeanwhileWaitsForTheNextCommit()
        {
            var provider = TestZone.Connect(UpnpZoneProvider.Instance);
            var root = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;
            var refused = Directory.CreateDirectory(Path.Combine(root, "Refused")).FullName;
            var broken = Directory.CreateDirectory(Path.Combine(root, "Broken")).FullName;
            var first = Directory.CreateDirectory(Path.Combine(root, "First")).FullName;
            var later = Directory.CreateDirectory(Path.Combine(root, "Later")).FullName;
            try
            {
                // The Creating hook decides each creation by path; only Refused gets false here,
                // and FailedItem must then hold just that path.
                TestZone.Admin.Creating = path => path != refused;
                provider.AddShare(refused);
                TestZone.Commit(provider, false);
                Assert.Equal(new object[] { refused }, provider.FailedItem);

                // A creation that throws, and not only one that returns false, must also leave the
                // folder in FailedItem.
                TestZone.Admin.Creating = path => { throw new TimeoutException(); };
                provider.AddShare(broken);
                TestZone.Commit(provider, false);
                Assert.Equal(new object[] { broken }, provider.FailedItem);

                // The user adds another folder while the commit runs.
                TestZone.Admin.Creating = path => path != first || !provider.AddShare(later);
                // For First, the hook calls AddShare(later) in the middle of the commit; Later
                // must stay alone in the work list until the next commit, which lists First and
                // then Later.
                provider.AddShare(first);
                TestZone.Commit(provider);
                Assert.Equal(later, Assert.Single(provider.WorkList).Path);
                TestZone.Commit(provider);
                Assert.Equal(new[] { "First", "Later" }, TestZone.Read().Select(s => s.title));
            }
            finally
            {
                TestZone.Admin.Creating = null;
                TestZone.Write();
                Directory.Delete(root, true);
            }
        }

        [Fact]
        public void TheITunesFolderIsReadFromTheLibrary()
        {
            // This is the per-user library file under My Music. Any existing file is saved as
            // bytes and written back afterwards, so a real library is left as it was found.
            var library = Environment.GetFolderPath(Environment.SpecialFolder.MyMusic) + @"\iTunes\iTunes Music Library.xml";
            Directory.CreateDirectory(Path.GetDirectoryName(library));
            var existing = File.Exists(library) ? File.ReadAllBytes(library) : null;
            File.WriteAllText(library, "<?xml version=\"1.0\"?><plist version=\"1.0\"><dict><key>Version</key><string>1</string>"
                                       + "<key>Music Folder</key><string>file://localhost/D:/Media/My%20Songs/</string></dict></plist>");
            try
            {
                Assert.Equal(@"D:\Media\My Songs", iTunesHelper.GetiTunesDirectory());
            }
            finally
            {
                if (existing != null)
                    File.WriteAllBytes(library, existing);
                else
                    File.Delete(library);
            }
        }

        [Fact]
        public void SharingANetworkFolderListsItWithItsCredentials()
        {
            var provider = TestZone.Connect(UpnpZoneProvider.Instance);
            var share = new NetworkShare(TestZone.Share(@"smb:\\nas\music\rock", "rock"), null, false);
            try
            {
                Assert.Equal(AddSelectionViewModel.AddPathReason.Success, new AddSelectionViewModel().AddPath(share));
                // AddPath only queues the job: the work list holds one AddNetwork task until
                // Commit writes it to the zone.
                Assert.Equal(UpnpZoneProvider.TaskToDo.Action.AddNetwork, Assert.Single(provider.WorkList).What);
                TestZone.Commit(provider);

                var listed = Assert.Single(TestZone.Read());
                // The listed uri keeps its smb:\\ backslash form, and the user name and password
                // are stored in the same zone entry.
                Assert.Equal(@"smb:\\nas\music\rock", listed.uri);
                Assert.Equal("guest", listed.userName);
                Assert.Equal("secret", listed.password);
            }
            finally
            {
                TestZone.Write();
            }
        }

        [Fact]
        public void TheSearchReportsFoldersHoldingMoreThanFiftySongs()
        {
            var root = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;
            // The folders hold 51, 60, 50 and 51 ten-byte .mp3 files. Few has exactly 50 and must
            // not be reported, so the limit is strictly more than fifty. Program Files is excluded
            // even with 51 files, and cover.jpg is not counted.
            var top = Songs(Path.Combine(root, "Top"), 51);
            var album = Songs(Path.Combine(root, "Album"), 60);
            Songs(Path.Combine(root, "Few"), 50);
            Songs(Path.Combine(root, "Program Files"), 51);
            File.WriteAllText(Path.Combine(album, "cover.jpg"), "not a song");
            try
            {
                var scanner = new MusicScanner();
                // Top is also given in the second list and must still be reported, ahead of Album.
                scanner.ScanFolder(new List<string> { root }, new List<string> { top });
                // The scan runs in the background; Results are read only after Running turns
                // false, within 30 seconds.
                Assert.True(SpinWait.SpinUntil(() => !scanner.Running, TimeSpan.FromSeconds(30)));

                Assert.Equal(new[] { top, album }, scanner.Results.Select(r => r.Path));
                Assert.Equal(60, scanner.Results[1].FileCount);
                // Size sums the songs' bytes: 60 files of 10 bytes each make 600, and cover.jpg's
                // 10 bytes are not added.
                Assert.Equal(600, scanner.Results[1].Size);
            }
            finally
            {
                Directory.Delete(root, true);
            }
        }

        [Fact]
        public void RemovingAShareTakesItOffTheZone()
        {
            TestZone.Write(TestZone.Share(@"smb:\\mediapc\music", "Music"), TestZone.Share(@"smb:\\nas\rock", "rock"));
            try
            {
                var provider = TestZone.Connect(UpnpZoneProvider.Instance);
                // The nas entry is found by its UNC path and removed; only the mediapc entry may
                // remain on the zone.
                provider.RemoveShare(provider.Content.Single(s => s.NetworkPath == @"\\nas\rock"));

                Assert.Equal(new[] { @"smb:\\mediapc\music" }, TestZone.Read().Select(s => s.uri));
                // The Windows side removes only this machine's shares.
                Assert.Empty(TestZone.Admin.Removed);
            }
            finally
            {
                TestZone.Write();
            }
        }

        /// <summary>
        /// Creates count files named 0.mp3, 1.mp3 and so on, each holding ten bytes, and returns
        /// the folder path.
        /// </summary>
        private static string Songs(string folder, int count)
        {
            Directory.CreateDirectory(folder);
            for (var i = 0; i < count; i++)
                File.WriteAllText(Path.Combine(folder, i + ".mp3"), "0123456789");
            return folder;
        }
    }
}
