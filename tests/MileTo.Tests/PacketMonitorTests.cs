/*
 * Runs PacketMonitor against FakePktmon, whose start command replays text capture lines, and
 * collects the TrafficEvent objects it raises. The lines show which captures are reported: only a
 * line that follows an Appearance marker, and only for the target unless whole-home capture is on.
 * Queries and replies are told apart. The tests also check the filter commands sent around start
 * and stop, and that start is never reached when the filter cannot be set.
 */
using System;
using System.Collections.Generic;
using Xunit;

namespace MileTo.Tests
{
    public class PacketMonitorTests : TempDirTest
    {
        private readonly PacketMonitor monitor = new PacketMonitor();
        private readonly List<TrafficEvent> events = new List<TrafficEvent>();

        public PacketMonitorTests()
        {
            // The handler and Count lock the same list, because events are added while the test
            // thread polls the count.
            monitor.Traffic += delegate(TrafficEvent e) { lock (events) events.Add(e); };
        }

        public override void Dispose()
        {
            // Stops any capture a test left running before the directory is deleted.
            monitor.Stop();
            base.Dispose();
        }

        /// <summary>
        /// True once at least n events have arrived, waiting up to four seconds; asserting that a
        /// count is not reached therefore costs the full four seconds.
        /// </summary>
        private bool Count(int n) { return Until(delegate { lock (events) return events.Count >= n; }, 4000); }

        [Fact]
        public void OnlyTheTargetsPacketAfterEachAppearanceMarkerIsReported()
        {
            // Of the four captures, the second has no marker before it and the third comes from
            // another device, so only the first query and the final reply to the target are
            // reported.
            using (FakePktmon pktmon = new FakePktmon(
                "Appearance 1", "12:00:00.1 IP 10.9.8.7.5353 > 10.9.8.1.53: 4660+ A? Ads.Example.COM. (33)",
                "12:00:00.2 IP 10.9.8.7.5354 > 10.9.8.1.53: 4661+ A? unmarked.example. (33)",
                "Appearance 1", "12:00:00.3 IP 10.9.8.6.5355 > 10.9.8.1.53: 4662+ A? other-device.example. (33)",
                "Appearance 1", "12:00:00.4 IP 10.9.8.1.53 > 10.9.8.7.5353: 4660 NXDomain 0/0/0 (33)"))
            {
                monitor.Start("10.9.8.7", "10.9.8.1", false);
                Assert.True(monitor.Running);
                Assert.True(Count(2));
                Assert.False(Count(3));
                TrafficEvent query = events[0], reply = events[1];
                // The domain is lower-cased and loses its trailing dot.
                Assert.Equal("ads.example.com", query.Domain);
                Assert.Equal(5353, query.SourcePort);
                Assert.Equal(4660, query.TransactionId);
                Assert.Equal("A", query.QueryType);
                Assert.Equal("PKTMON 10.9.8.7", query.Source);
                // A reply is reported under the placeholder "(DNS response)", with the device
                // taken from its destination.
                Assert.Equal("(DNS response)", reply.Domain);
                Assert.Equal("10.9.8.7", reply.DeviceIp);
                // The capture filter is added with the target's address and port 53 before the
                // capture starts.
                Assert.Contains("filter add TVDNS -i 10.9.8.7 -p 53", pktmon.Calls);
                monitor.Stop();
                Assert.False(monitor.Running);
                // Searching only after "start" shows the filter is removed when the capture stops.
                Assert.Contains("filter remove", pktmon.Calls.Substring(pktmon.Calls.IndexOf("start")));
            }
        }

        [Fact]
        public void WholeHomeReportsEveryLanDevice()
        {
            using (FakePktmon pktmon = new FakePktmon(
                "Appearance 1", "12:00:00.1 IP 10.9.8.6.40000 > 10.9.8.1.53: 17* AAAA? tracker.example. (33)",
                "Appearance 1", "12:00:00.2 IP 10.9.8.1.53 > 10.9.8.5.41000: 18 1/0/0 A 1.2.3.4 (49)"))
            {
                monitor.Start("10.9.8.7", "10.9.8.1", true);
                Assert.True(Count(2));
                Assert.Equal("tracker.example", events[0].Domain);
                Assert.Equal("10.9.8.6", events[0].DeviceIp);
                Assert.Equal(40000, events[0].SourcePort);
                // The "*" after the id does not stop it parsing as 17.
                Assert.Equal(17, events[0].TransactionId);
                Assert.Equal("AAAA", events[0].QueryType);
                // A reply is attributed to its destination, here 10.9.8.5.
                Assert.Equal("PKTMON_REPLY 10.9.8.5", events[1].Source);
                // Whole-home capture uses a differently named filter with no device address in it.
                Assert.Contains("filter add GUARDIAN_DNS -p 53", pktmon.Calls);
            }
        }

        [Fact]
        public void NoCaptureStartsWithoutItsFilter()
        {
            using (FakePktmon pktmon = new FakePktmon())
            {
                // A target that is not an IP address throws.
                Assert.Throws<InvalidOperationException>(delegate { monitor.Start("not-an-ip", "10.9.8.1", false); });
                // From here on, the script's "filter add" exits 1; FakePktmon.Dispose clears the
                // variable again.
                Environment.SetEnvironmentVariable("FILTER_EXIT", "1");
                Assert.Throws<InvalidOperationException>(delegate { monitor.Start("10.9.8.7", "10.9.8.1", false); });
                Assert.False(monitor.Running);
                // Neither failure went on to start a capture.
                Assert.DoesNotContain("start", pktmon.Calls);
            }
        }
    }
}
