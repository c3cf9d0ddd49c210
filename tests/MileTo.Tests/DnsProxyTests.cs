using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace MileTo.Tests
{
    /// <summary>
    /// Every test starts an engine on port 53. Dispose stops it so the next test can bind.
    /// </summary>
    public class DnsProxyTests : TempDirTest
    {
        private readonly DnsProxy dns;
        private readonly List<string> events = new List<string>();

        public DnsProxyTests()
        {
            dns = new DnsProxy(new DomainRules());
            dns.DnsEvent += delegate(string action, string domain) { lock (events) events.Add(action + " " + domain); };
        }

        public override void Dispose()
        {
            // The engine is stopped before the base class deletes the directory that holds its
            // log.
            dns.Stop();
            base.Dispose();
        }

        /// <summary>
        /// Events come from the engine's threads, so the list is locked and polled until the entry
        /// shows up.
        /// </summary>
        private bool Seen(string entry) { return Until(delegate { lock (events) return events.Contains(entry); }); }

        [Fact]
        public void BlockedDomainGetsNxDomainOverUdpAndTcp()
        {
            dns.Start("127.0.0.1", "127.0.0.1", "", true, false);
            byte[] query = DnsWire.Query(0x1234, "ads.doubleclick.net", true);
            byte[] udp = DnsWire.Udp(query);
            Assert.Equal(0x1234, DnsWire.Id(udp));
            // 0x81 means a response with recursion desired. 0x83 adds recursion available with
            // rcode 3 (NXDOMAIN).
            Assert.Equal(0x81, udp[2]);
            Assert.Equal(0x83, udp[3]);
            // Header, the question as asked, and no records: the EDNS record is dropped.
            Assert.Equal(query.Length - 11, udp.Length);
            // One question, and zero answer, authority and additional records.
            Assert.Equal(new byte[] { 0, 1, 0, 0, 0, 0, 0, 0 }, new ArraySegment<byte>(udp, 4, 8));
            byte[] tcp = DnsWire.Tcp(DnsWire.Query(0x4321, "doubleclick.net"));
            Assert.Equal(0x4321, DnsWire.Id(tcp));
            Assert.Equal(3, DnsWire.Rcode(tcp));
            Assert.True(Seen("BLOCK-SOCKET ads.doubleclick.net"));
            Assert.True(Seen("BLOCK-TCP doubleclick.net"));
            Assert.Contains("BLOCK-TCP", File.ReadAllText(ConfigStore.LogPath));
        }

        [Fact]
        public void ScopeDecidesWhichClientsAreAnswered()
        {
            dns.Start("127.0.0.1", "127.0.0.1", "", true, false);
            // Outside the scope, the engine does not answer at all. The short timeout turns that
            // silence into null.
            Assert.Null(DnsWire.Udp(DnsWire.Query(1, "doubleclick.net"), "127.0.0.2", 1000));
            Assert.Null(DnsWire.Tcp(DnsWire.Query(2, "doubleclick.net"), "127.0.0.2"));
            Assert.False(dns.HandleCapturedQuery("127.0.0.2", 5000, 3, "A", "doubleclick.net"));
            dns.SetScope("127.0.0.1", "127.0.0.1", true);
            Assert.Equal(3, DnsWire.Rcode(DnsWire.Udp(DnsWire.Query(4, "doubleclick.net"), "127.0.0.2")));
            // In whole-home mode, the PC's own address gets no answer.
            Assert.Null(DnsWire.Udp(DnsWire.Query(5, "doubleclick.net"), "127.0.0.1", 1000));
        }

        [Fact]
        public void BlockDecisionRulesAndTheListsStandInWhenItFails()
        {
            dns.Start("127.0.0.1", "127.0.0.1", Router, true, false);
            dns.BlockDecision = delegate(string domain) { return domain == "learned.example"; };
            Assert.Equal(3, DnsWire.Rcode(DnsWire.Udp(DnsWire.Query(1, "learned.example"))));
            // The decision says allow, so the query is forwarded. No answer is awaited beyond 300
            // ms.
            DnsWire.Udp(DnsWire.Query(2, "doubleclick.net"), "127.0.0.1", 300);
            Assert.True(Seen("ALLOW-SOCKET doubleclick.net"));
            dns.BlockDecision = delegate(string domain) { throw new InvalidOperationException(); };
            // With the decision throwing, the built-in lists decide, and they block this domain.
            Assert.Equal(3, DnsWire.Rcode(DnsWire.Udp(DnsWire.Query(3, "doubleclick.net"))));
            dns.SetPrivacy(false);
            dns.BlockDecision = null;
            DnsWire.Udp(DnsWire.Query(4, "doubleclick.net"), "127.0.0.1", 300);
            Assert.True(Seen("PASS-SOCKET doubleclick.net"));
        }

        [Fact]
        public void RescueBlockIsTemporaryAndNeverCoversProtectedDomains()
        {
            dns.Start("127.0.0.1", "127.0.0.1", "", true, false);
            dns.BlockDecision = delegate { return false; };
            dns.AddTemporaryRescueBlock("cdn.adserver.example", 1);
            // The googlevideo block is refused as protected, which is why the count stays at 1.
            dns.AddTemporaryRescueBlock("rr1.googlevideo.com", 30);
            Assert.Equal(1, dns.RescueBlockCount);
            // A rescue block also covers subdomains.
            Assert.Equal(3, DnsWire.Rcode(DnsWire.Udp(DnsWire.Query(1, "a.cdn.adserver.example"))));
            // The 1-second block is given 100 ms of margin to expire.
            Thread.Sleep(1100);
            Assert.Equal(0, dns.RescueBlockCount);
        }

        [Fact]
        public void CapturedQueryIsAnsweredOnceAcrossBothPaths()
        {
            // Before Start, a captured query is never answered.
            Assert.False(dns.HandleCapturedQuery("127.0.0.1", 5000, 1, "A", "doubleclick.net"));
            dns.Start("127.0.0.1", "127.0.0.1", "", true, false);
            using (UdpClient device = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            {
                device.Client.ReceiveTimeout = 3000;
                int port = ((IPEndPoint)device.Client.LocalEndPoint).Port;
                Assert.True(dns.HandleCapturedQuery("127.0.0.1", port, 0x0BAD, "AAAA", "doubleclick.net"));
                IPEndPoint from = new IPEndPoint(IPAddress.Any, 0);
                byte[] answer = device.Receive(ref from);
                // The injected answer appears to come from port 53, as a resolver's reply would.
                Assert.Equal(53, from.Port);
                Assert.Equal(0x0BAD, DnsWire.Id(answer));
                Assert.Equal(3, DnsWire.Rcode(answer));
                Assert.Equal("doubleclick.net", DnsProxy.ParseQName(answer));
                // Same port and ID with different case is the same query, so it is not answered a
                // second time.
                Assert.False(dns.HandleCapturedQuery("127.0.0.1", port, 0x0BAD, "AAAA", "DoubleClick.net"));
                Assert.Equal("PKTMON FALLBACK", dns.CorePath);

                byte[] query = DnsWire.Query(0x0ACE, "doubleclick.net");
                device.Send(query, query.Length, new IPEndPoint(IPAddress.Loopback, 53));
                device.Receive(ref from);
                // A query already answered on the socket is not answered again from capture, and
                // the path becomes HYBRID.
                Assert.False(dns.HandleCapturedQuery("127.0.0.1", port, 0x0ACE, "A", "doubleclick.net"));
                Assert.Equal("HYBRID", dns.CorePath);
            }
        }

        [Fact]
        public void ParseQNameStopsAtPointersAndRejectsBadLabels()
        {
            byte[] query = DnsWire.Query(1, "a.b.example");
            Assert.Equal("a.b.example", DnsProxy.ParseQName(query));
            // Byte 14 is the length byte after label "a". 0xC0 turns it into a compression
            // pointer, where parsing stops.
            query[14] = 0xC0;
            Assert.Equal("a", DnsProxy.ParseQName(query));
            // 64 is over the 63-byte label limit, so the name is rejected.
            query[12] = 64;
            Assert.Equal("", DnsProxy.ParseQName(query));
            // A bare 12-byte header has no question and gives an empty name.
            Assert.Equal("", DnsProxy.ParseQName(new byte[12]));
        }

        /// <summary>
        /// Needs the LAN stand-in (stubs/lan up): its router answers media.lan from stubs/hosts.
        /// </summary>
        [Fact]
        public void AllowedQueryIsForwardedToTheRouterAndTheAnswerRelayed()
        {
            dns.Start("127.0.0.1", "127.0.0.1", Router, true, false);
            byte[] udp = DnsWire.Udp(DnsWire.Query(0x5151, "media.lan"));
            Assert.NotNull(udp);
            Assert.Equal(0x5151, DnsWire.Id(udp));
            Assert.Equal(0, DnsWire.Rcode(udp));
            // The last four bytes are the A record's address.
            Assert.Equal(new byte[] { 169, 254, 53, 20 }, new ArraySegment<byte>(udp, udp.Length - 4, 4));
            byte[] tcp = DnsWire.Tcp(DnsWire.Query(0x5252, "tv.lan"));
            Assert.Equal(new byte[] { 169, 254, 53, 3 }, new ArraySegment<byte>(tcp, tcp.Length - 4, 4));
            // With no fallback and privacy off, the query can only go through the gateway.
            ConfigStore.FallbackDns = "";
            dns.SetPrivacy(false);
            byte[] viaGateway = DnsWire.Udp(DnsWire.Query(0x5353, "media.lan"));
            Assert.Equal(new byte[] { 169, 254, 53, 20 }, new ArraySegment<byte>(viaGateway, viaGateway.Length - 4, 4));
            Assert.True(Seen("ALLOW-SOCKET media.lan") && Seen("ALLOW-TCP tv.lan") && Seen("PASS-SOCKET media.lan"));
        }
    }
}
