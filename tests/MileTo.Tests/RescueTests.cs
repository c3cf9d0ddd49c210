/*
 * Tests ad rescue against the test's own TV server on loopback port 8001. A blocked ad seen with
 * enough confidence is quarantined in the DNS proxy and, when permitted, the TV is sent pause and
 * then play over a WebSocket. Other tests check when SamsungPlaybackRecovery gives up.
 * AdUrlAnalyzer is checked for following HTTP redirects and for reporting bad links as JSON rather
 * than throwing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

namespace MileTo.Tests
{
    /// <summary>
    /// The test's own TV on 127.0.0.1:8001: answers the /api/v2/ probe with the given body and
    /// the WebSocket upgrade with the given status line, then records the keys it is sent.
    /// </summary>
    public sealed class FakeTv : IDisposable
    {
        /// <summary>
        /// Key names received, in order; the accept thread adds under a lock and the tests read
        /// under the same lock.
        /// </summary>
        public readonly List<string> Keys = new List<string>();
        private readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 8001);

        public FakeTv(string description, string upgradeStatus)
        {
            listener.Start();
            // Connections are served one at a time on a background thread, so it cannot keep the
            // test process alive. Stopping the listener makes the waiting accept throw, and the
            // empty catch ends the thread.
            new Thread(delegate()
            {
                try
                {
                    while (true)
                    {
                        using (TcpClient client = listener.AcceptTcpClient())
                        using (NetworkStream stream = client.GetStream())
                        {
                            // The request header is read one byte at a time until the blank line
                            // that ends it.
                            string header = "";
                            while (!header.EndsWith("\r\n\r\n")) header += (char)stream.ReadByte();
                            bool upgrade = header.Contains("Upgrade: websocket");
                            // An upgrade request gets only the configured status line; any other
                            // request gets a 200 whose body is the device description.
                            string reply = upgrade ? "HTTP/1.1 " + upgradeStatus + "\r\n\r\n"
                                : "HTTP/1.1 200 OK\r\nContent-Length: " + description.Length + "\r\nConnection: close\r\n\r\n" + description;
                            byte[] bytes = Encoding.ASCII.GetBytes(reply);
                            stream.Write(bytes, 0, bytes.Length);
                            // Only a 101 upgrade goes on to read frames; otherwise the connection
                            // is closed and the next one accepted.
                            if (!upgrade || !upgradeStatus.StartsWith("101")) continue;
                            // Reads WebSocket frames until the client closes: a two-byte head,
                            // then the length from its low seven bits, where 126 means a 16-bit
                            // length follows.
                            for (byte[] head; (head = DnsWire.Read(stream, 2)) != null; )
                            {
                                int length = head[1] & 0x7F;
                                if (length == 126) { byte[] extended = DnsWire.Read(stream, 2); length = (extended[0] << 8) | extended[1]; }
                                // Client frames are masked, so a four-byte key precedes the
                                // payload and each byte i is XORed with key byte i mod 4.
                                byte[] mask = DnsWire.Read(stream, 4), payload = DnsWire.Read(stream, length);
                                for (int i = 0; i < payload.Length; i++) payload[i] ^= mask[i % 4];
                                string text = Encoding.UTF8.GetString(payload);
                                // Keeps the text from "KEY_" up to the following "\",\"Option", so
                                // a pause command is recorded as KEY_PAUSE.
                                lock (Keys) Keys.Add(text.Substring(text.IndexOf("KEY_"), text.IndexOf("\",\"Option") - text.IndexOf("KEY_")));
                            }
                        }
                    }
                }
                catch { }
            }) { IsBackground = true }.Start();
        }

        public void Dispose() { listener.Stop(); }
    }

    public class RescueTests : TempDirTest
    {
        /// <summary>
        /// Device description as the TV returns it to the /api/v2/ probe, with Tizen as the OS and
        /// a model name.
        /// </summary>
        private const string Samsung = "{\"device\":{\"OS\":\"Tizen\",\"modelName\":\"QE55 test\"}}";
        private readonly DnsProxy dns;
        private readonly AdRescueController rescue;
        private readonly List<string> raised = new List<string>();

        public RescueTests()
        {
            DomainRules rules = new DomainRules();
            dns = new DnsProxy(rules);
            // The controller and the proxy share one DomainRules, and the proxy counts the
            // controller's cuts.
            rescue = new AdRescueController(dns, rules);
            rescue.RescueEvent += delegate(string action, string detail) { lock (raised) raised.Add(action + " " + detail); };
        }

        /// <summary>
        /// Waits up to five seconds for a raised entry beginning with start, so a false result
        /// always takes the full wait.
        /// </summary>
        private bool Raised(string start) { return Until(delegate { lock (raised) return raised.Exists(delegate(string r) { return r.StartsWith(start); }); }, 5000); }

        [Fact]
        public void BlockedAdIsQuarantinedAndTheTvGetsPauseThenPlay()
        {
            using (FakeTv tv = new FakeTv(Samsung, "101 Switching Protocols"))
            {
                rescue.ObserveBlockedAd("cdn.adserver.example", 99, "127.0.0.1", true, false, true);
                Assert.Equal(1, dns.RescueBlockCount);
                Assert.True(Raised("CUT cdn.adserver.example"));
                Assert.True(Raised("RECOVERED Samsung soft recovery"));
                // The recovery detail carries the model name from the device description.
                Assert.Contains("model QE55 test", raised.Find(delegate(string r) { return r.StartsWith("RECOVERED"); }));
                Assert.True(Until(delegate { lock (tv.Keys) return tv.Keys.Count == 2; }));
                Assert.Equal(new[] { "KEY_PAUSE", "KEY_PLAY" }, tv.Keys);
            }
        }

        [Fact]
        public void OnlyConfidentAdsAreCutAndTheTvOnlyWithPermission()
        {
            using (FakeTv tv = new FakeTv(Samsung, "101 Switching Protocols"))
            {
                // 94 is not enough to cut, and a googlevideo host is not cut even at 100.
                rescue.ObserveBlockedAd("maybe.example", 94, "127.0.0.1", true, false, true);
                rescue.ObserveBlockedAd("rr1.googlevideo.com", 100, "127.0.0.1", true, true, true);
                Assert.Equal(0, dns.RescueBlockCount);
                // The built-in ad is cut even with 0.
                rescue.ObserveBlockedAd("doubleclick.net", 0, "127.0.0.1", true, true, false);
                // The manual rescue quarantines only the ad partner; time.google.com is protected,
                // so the message counts one.
                rescue.ManualRescue(new[] { "ads.partner.example", "time.google.com" }, "127.0.0.1", false);
                Assert.Equal(2, dns.RescueBlockCount);
                Assert.True(Raised("CUT manual ad rescue | quarantined 1"));
                // Both calls that cut end with false. The pause gives any recovery time to reach
                // the TV before the test asserts that no key arrived.
                Thread.Sleep(1500);
                Assert.Empty(tv.Keys);
                Assert.False(Raised("RECOVERED"));
            }
        }

        [Fact]
        public void RecoveryGivesUpOnAnythingButAnApprovedSamsungTv()
        {
            string detail;
            // No TV server is listening at this point, and both targets fail.
            Assert.False(SamsungPlaybackRecovery.TrySoftRecover("tv.local", out detail));
            Assert.False(SamsungPlaybackRecovery.TrySoftRecover("127.0.0.1", out detail));
            // A webOS description is refused even though the upgrade would succeed; the detail
            // begins "target does not expose".
            using (new FakeTv("{\"device\":{\"OS\":\"webOS\"}}", "101 Switching Protocols"))
                Assert.False(SamsungPlaybackRecovery.TrySoftRecover("127.0.0.1", out detail));
            Assert.StartsWith("target does not expose", detail);
            using (FakeTv tv = new FakeTv(Samsung, "403 Forbidden"))
            {
                // A 403 answer to the upgrade means remote control was not approved on the TV.
                Assert.False(SamsungPlaybackRecovery.TrySoftRecover("127.0.0.1", out detail));
                Assert.StartsWith("Samsung detected, but remote control was not approved", detail);
            }
        }
    }

    public class AdUrlAnalyzerTests : TempDirTest
    {
        [Fact]
        public void FollowsEveryRedirectAndListsItsHosts()
        {
            // A random port between 20000 and 39999 makes a clash with a leftover listener
            // unlikely.
            int port = new Random().Next(20000, 40000);
            HttpListener server = new HttpListener();
            server.Prefixes.Add("http://127.0.0.1:" + port + "/");
            // Both prefixes are needed because the first redirect switches the host to localhost.
            server.Prefixes.Add("http://localhost:" + port + "/");
            server.Start();
            new Thread(delegate()
            {
                try
                {
                    while (true)
                    {
                        HttpListenerContext c = server.GetContext();
                        string path = c.Request.Url.AbsolutePath;
                        // /click answers 302 with an absolute localhost URL and /track answers 301
                        // with a relative path; any other path, here /landing, ends the chain with
                        // an empty 200.
                        if (path == "/click") { c.Response.StatusCode = 302; c.Response.RedirectLocation = "http://localhost:" + port + "/track"; }
                        else if (path == "/track") { c.Response.StatusCode = 301; c.Response.RedirectLocation = "/landing"; }
                        c.Response.Close();
                    }
                }
                catch { }
            }) { IsBackground = true }.Start();
            // Stopping the server in finally also ends its thread, whose waiting GetContext throws
            // into the empty catch.
            try
            {
                Assert.Equal("{\"ok\":true,\"hosts\":[\"127.0.0.1\",\"localhost\",\"localhost\"],\"safeCandidates\":[\"127.0.0.1\",\"localhost\",\"localhost\"]}",
                    AdUrlAnalyzer.AnalyzeJson(" http://127.0.0.1:" + port + "/click ", new DomainRules()));
            }
            finally { server.Stop(); }
        }

        [Fact]
        public void BadLinksAreReportedNotThrown()
        {
            // Whitespace alone counts as no URL.
            Assert.Equal("{\"ok\":false,\"error\":\"No URL supplied\"}", AdUrlAnalyzer.AnalyzeJson(" ", new DomainRules()));
            // A URL that cannot be parsed becomes an ok:false result with an error message.
            Assert.StartsWith("{\"ok\":false,\"error\":", AdUrlAnalyzer.AnalyzeJson("http://bad host/", new DomainRules()));
        }
    }
}
