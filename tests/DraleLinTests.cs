/*
 * Checks DNSBLLookup and the tracker classes against fixed lists that a local Mirror serves.
 * TrackerLists publishes the six lists, points MIRROR_URL at the mirror so downloads go there, and
 * initializes the shared DNSBLLookup.Instance once for the whole class. The tests cover combined
 * lookups, resynchronizing, list parsing, failed downloads, timed refresh and each CheckIpAddress
 * form. Since the instance, the mirror and MIRROR_URL are shared, a test that changes a served
 * list or the variable restores it in a finally block.
 */
using System;
using System.Linq;
using System.Net;
using System.Threading;
using DraleLin;
using DraleLin.Implementations.PalevoTracker;
using DraleLin.Implementations.SpyEyeTracker;
using DraleLin.Implementations.ZeusTracker;
using DraleLin.Interfaces;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Serves the three trackers' lists and initializes DNSBLLookup.Instance once against them.
    /// </summary>
    public sealed class TrackerLists : IDisposable
    {
        public const string ZeusDomains = "zeustracker.abuse.ch/blocklist.php?download=domainblocklist";
        public const string ZeusIps = "zeustracker.abuse.ch/blocklist.php?download=ipblocklist";
        public const string SpyEyeDomains = "www.abuse.ch/spyeyetracker/blocklist.php?download=domainblocklist";
        public const string SpyEyeIps = "www.abuse.ch/spyeyetracker/blocklist.php?download=ipblocklist";
        public const string PalevoDomains = "palevotracker.abuse.ch/blocklists.php?download=domainblocklist";
        public const string PalevoIps = "palevotracker.abuse.ch/blocklists.php?download=ipblocklist";

        public Mirror Mirror { get; } = new Mirror();
        public bool InitCompleted { get; private set; }

        public TrackerLists()
        {
            Mirror.Serve(ZeusDomains, "zeus.example\n");
            Mirror.Serve(ZeusIps, "10.0.0.1\n");
            Mirror.Serve(SpyEyeDomains, "spyeye.example\n");
            Mirror.Serve(SpyEyeIps, "10.0.0.2\n");
            // Comment lines, a '#' inside a line, CR, LF and CRLF line ends and a repeated line.
            Mirror.Serve(PalevoDomains, "# Palevo domains\r\npalevo.example\rcr.example\nlf.example\r\nx#y.example\npalevo.example\n");
            Mirror.Serve(PalevoIps, "192.0.2.7\n192.0.2.7\n");
            // Set after the lists are served and before Init; Resolve reads the variable on each
            // call, so every later download goes to the mirror.
            Environment.SetEnvironmentVariable("MIRROR_URL", Mirror.Url);

            var done = new ManualResetEventSlim();
            DNSBLLookup.Instance.InitCompleted += (sender, e) => { InitCompleted = e.Completed; done.Set(); };
            DNSBLLookup.Instance.Init();
            // The 30-second bound makes a missing InitCompleted fail the fixture instead of
            // hanging the run.
            Assert.True(done.Wait(TimeSpan.FromSeconds(30)));
        }

        public void Dispose()
        {
            DNSBLLookup.Instance.Close();
            Environment.SetEnvironmentVariable("MIRROR_URL", null);
            Mirror.Dispose();
        }
    }

    /// <summary>
    /// xUnit builds one TrackerLists before the first test of this class and disposes it after the
    /// last, so Init runs once.
    /// </summary>
    public class DraleLinTests : IClassFixture<TrackerLists>
    {
        private readonly TrackerLists lists;

        public DraleLinTests(TrackerLists lists)
        {
            this.lists = lists;
        }

        private static string[] Listed(System.Collections.Generic.List<IDNSBLResult> results)
        {
            return results.Where(r => r.IsBlackListed).Select(r => r.DNSBLCheckerUsed.Name + " " + r.LookupValue).ToArray();
        }

        [Fact]
        public void InitLoadsEachTrackerAndLookupsTellWhichListsHoldAValue()
        {
            Assert.True(lists.InitCompleted);
            Assert.True(DNSBLLookup.Instance.IsInitialized);

            var name = DNSBLLookup.Instance.LookupDomainName("zeus.example");
            // One result per checker; the names are sorted so the assertion does not depend on the
            // order DNSBLLookup returns them in.
            Assert.Equal(new[] { "PalevoDNSBL", "SpyEyeDNSBL", "ZeusDNSBL" }, name.Select(r => r.DNSBLCheckerUsed.Name).OrderBy(n => n));
            Assert.Equal(new[] { "ZeusDNSBL zeus.example" }, Listed(name));
            Assert.All(name, r => Assert.True(r.DomainNameLookup && !r.IPLookup));
            Assert.Empty(Listed(DNSBLLookup.Instance.LookupDomainName("clean.example")));

            var ip = DNSBLLookup.Instance.LookupIpAddress("10.0.0.2");
            Assert.Equal(3, ip.Count);
            Assert.Equal(new[] { "SpyEyeDNSBL 10.0.0.2" }, Listed(ip));
            Assert.All(ip, r => Assert.True(r.IPLookup && !r.DomainNameLookup));
            Assert.Empty(Listed(DNSBLLookup.Instance.LookupIpAddress("10.9.9.9")));

            var names = DNSBLLookup.Instance.LookupDomainName(new[] { "spyeye.example", "clean.example", "palevo.example" });
            // Three names times three checkers gives nine results.
            Assert.Equal(9, names.Count);
            Assert.Equal(new[] { "PalevoDNSBL palevo.example", "SpyEyeDNSBL spyeye.example" }, Listed(names).OrderBy(s => s));
            var ips = DNSBLLookup.Instance.LookupIpAddress(new[] { "10.0.0.1", "192.0.2.7" });
            Assert.Equal(new[] { "PalevoDNSBL 192.0.2.7", "ZeusDNSBL 10.0.0.1" }, Listed(ips).OrderBy(s => s));
        }

        [Fact]
        public void SynchronizeListsPicksUpAChangedListAndRaisesSyncCompleted()
        {
            bool synced = false;
            EventHandler<DNSBLSyncCompletedEventArgs> handler = (sender, e) => synced = e.Completed;
            DNSBLLookup.Instance.SyncCompleted += handler;
            try
            {
                lists.Mirror.Serve(TrackerLists.SpyEyeDomains, "spyeye.example\nadded.example\n");
                // The changed list stays unseen until SynchronizeLists, and SyncCompleted is
                // expected to have fired by the time that call returns.
                Assert.Empty(Listed(DNSBLLookup.Instance.LookupDomainName("added.example")));
                DNSBLLookup.Instance.SynchronizeLists();
                Assert.True(synced);
                Assert.Equal(new[] { "SpyEyeDNSBL added.example" }, Listed(DNSBLLookup.Instance.LookupDomainName("added.example")));
            }
            finally
            {
                DNSBLLookup.Instance.SyncCompleted -= handler;
            }
        }

        [Fact]
        public void ListParsingSkipsCommentLinesAndSplitsEveryLineEnd()
        {
            var palevo = new PalevoDNSBL();
            palevo.UpdateList();
            // In the Palevo body, palevo.example follows a CRLF, cr.example a lone CR and
            // lf.example a LF, and all three are expected to be listed; x#y.example is expected to
            // be dropped for holding a '#'.
            var results = palevo.CheckName(new[] { "palevo.example", "cr.example", "lf.example", "x#y.example", "# Palevo domains" });
            Assert.Equal(new[] { true, true, true, false, false }, results.Select(r => r.IsBlackListed));
            Assert.True(palevo.CheckIpAddress("192.0.2.7").IsBlackListed);
        }

        [Fact]
        public void AFailedDownloadThrowsAndTheNextLookupTriesAgain()
        {
            var spyEye = new SpyEyeDNSBL();
            lists.Mirror.Remove(TrackerLists.SpyEyeIps);
            try
            {
                // Without the IP list the download is expected to throw, leaving the lists unset,
                // so the following CheckName downloads again and throws too.
                Assert.IsType<WebException>(Record.Exception(() => spyEye.UpdateList()));
                Assert.IsType<WebException>(Record.Exception(() => spyEye.CheckName("spyeye.example")));
            }
            finally
            {
                lists.Mirror.Serve(TrackerLists.SpyEyeIps, "10.0.0.2\n");
            }
            Assert.True(spyEye.CheckIpAddress("10.0.0.2").IsBlackListed);

            // Nothing is expected to listen on port 1, so each Zeus download fails.
            Environment.SetEnvironmentVariable("MIRROR_URL", "http://127.0.0.1:1");
            try
            {
                var zeus = new ZeusDNSBL();
                Assert.IsType<WebException>(Record.Exception(() => zeus.UpdateList()));
                Assert.IsType<WebException>(Record.Exception(() => zeus.CheckIpAddress("10.0.0.1")));
            }
            finally
            {
                Environment.SetEnvironmentVariable("MIRROR_URL", lists.Mirror.Url);
            }
        }

        [Fact]
        public void AutoUpdateRefreshesOnItsIntervalUntilStopped()
        {
            var palevo = new PalevoDNSBL { AutoUpdate = true };
            Assert.True(palevo.CheckName("palevo.example").IsBlackListed);
            palevo.Stop();

            var zeus = new ZeusDNSBL();
            zeus.UpdateList();
            // UpdateList comes first because it does nothing once autoUpdate is true, and
            // UpdateInterval is set before AutoUpdate because StartTimer copies it into the new
            // timer; the other order would schedule the first refresh after 900000 ms.
            zeus.UpdateInterval = 100;
            zeus.AutoUpdate = true;
            try
            {
                // Refreshes that fail keep the lists they had, and later refreshes still run.
                lists.Mirror.Remove(TrackerLists.ZeusDomains);
                // About five 100 ms refreshes run with the domain list gone; each throws before
                // replacing either dictionary, and its finally block starts the next timer.
                Thread.Sleep(500);
                Assert.True(zeus.CheckName("zeus.example").IsBlackListed);
                lists.Mirror.Serve(TrackerLists.ZeusDomains, "zeus.example\nlater.example\n");
                Assert.True(SpinWait.SpinUntil(() => zeus.CheckName("later.example").IsBlackListed, TimeSpan.FromSeconds(10)));

                zeus.Stop();
                // After Stop the next tick finds keepRunning false and neither refreshes nor
                // starts another timer; this pause lets a tick already running finish before the
                // list changes.
                Thread.Sleep(500);
                lists.Mirror.Serve(TrackerLists.ZeusDomains, "zeus.example\nlater.example\nstopped.example\n");
                Thread.Sleep(1000);
                Assert.False(zeus.CheckName("stopped.example").IsBlackListed);
            }
            finally
            {
                zeus.Stop();
                // Restores the fixture's Zeus domain list for the other tests.
                lists.Mirror.Serve(TrackerLists.ZeusDomains, "zeus.example\n");
            }
        }

        [Fact]
        public void CheckIpAddressFindsTheDottedEntryFromEachForm()
        {
            var palevo = new PalevoDNSBL();
            palevo.UpdateList();
            byte[] bytes = { 192, 0, 2, 7 };

            // On a little-endian machine ToUInt32 gives 192 + 2*65536 + 7*16777216 = 117571776,
            // and IPAddress takes its lowest byte as the first octet, giving back 192.0.2.7.
            Assert.True(palevo.CheckIpAddress(BitConverter.ToUInt32(bytes, 0)).IsBlackListed);
            Assert.True(palevo.CheckIpAddress(new IPAddress(bytes)).IsBlackListed);
            Assert.Equal("192.0.2.7", palevo.CheckIpAddress(bytes).LookupValue);
            Assert.Null(palevo.CheckIpAddress(new byte[] { 192, 0, 2 }));
            // The 16-byte array is expected to give a null result, which the batch overload leaves
            // out, so one result remains.
            Assert.Single(palevo.CheckIpAddress(new[] { bytes, new byte[16] }));
            Assert.Equal(new[] { true, false }, palevo.CheckIpAddress(new[] { IPAddress.Parse("192.0.2.7"), IPAddress.Parse("192.0.2.8") }).Select(r => r.IsBlackListed));
        }
    }
}
