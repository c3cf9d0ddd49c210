/*
 * A DNS proxy listening on UDP and TCP port 53 that answers queries from one chosen client
 * address, or in whole-home mode from any other host sharing the PC's first three dotted numbers,
 * either with a locally built NXDOMAIN or by relaying the raw query to upstream resolvers. Queries
 * reach it through the socket receive loop or through HandleCapturedQuery, which rebuilds a packet
 * from captured fields; both UDP paths share a claim table keyed on transaction id, port and name,
 * so a query seen twice within eight seconds is answered once. Blocking is consulted only while
 * privacy is on: temporary rescue blocks first, then the BlockDecision delegate, then the rules'
 * high-ad check. AdvertiserRuleStore mirrors a tab-separated label/domain file in memory and
 * matches a domain or any subdomain of it. Start must run before queries are handled; Stop closes
 * both sockets and empties the claim and rescue tables.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.IO;
using System.Management;
using System.Net;
using System.Net.Sockets;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

namespace MileTo
{
    /// <summary>
    /// Every read or write of the map happens under sync, so Reload, Add and IsBlocked may be
    /// called from different threads.
    /// </summary>
    public class AdvertiserRuleStore
    {
        private readonly object sync = new object();
        /// <summary>
        /// Keys are compared case-insensitively; a later file line or Add for the same domain
        /// overwrites the earlier label.
        /// </summary>
        private readonly Dictionary<string, string> domainToLabel = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public AdvertiserRuleStore() { Reload(); }

        /// <summary>
        /// Requires at least two dot-separated labels of letters, digits and hyphens, each starting
        /// with a letter or digit; "ads.example.com" passes, while "localhost", "-x.com" and "a..b"
        /// fail. A trailing dot fails too, so callers strip it first.
        /// </summary>
        private static bool LooksLikeDomain(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return false;
            string s = text.Trim().ToLowerInvariant();
            return Regex.IsMatch(s, @"^[a-z0-9][a-z0-9\-]*(\.[a-z0-9][a-z0-9\-]*)+$");
        }

        /// <summary>
        /// The map is cleared before the file is checked, so a missing file leaves the store empty
        /// rather than keeping earlier entries. Each line is label, tab, domain; extra fields are
        /// ignored, and lines with fewer than two fields or an invalid domain are skipped.
        /// </summary>
        public void Reload()
        {
            lock (sync)
            {
                domainToLabel.Clear();
                if (!File.Exists(ConfigStore.AdvertiserRulesPath)) return;
                foreach (string line in File.ReadAllLines(ConfigStore.AdvertiserRulesPath))
                {
                    if (string.IsNullOrWhiteSpace(line)) continue;
                    string[] p = line.Split('\t');
                    if (p.Length < 2) continue;
                    string label = p[0].Trim();
                    // "Ads.Example.COM." is stored as "ads.example.com", the same form IsBlocked
                    // compares against.
                    string domain = p[1].Trim().ToLowerInvariant().TrimEnd('.');
                    if (LooksLikeDomain(domain)) domainToLabel[domain] = label;
                }
            }
        }

        /// <summary>
        /// Domains come from both the list and any domain-shaped text inside the label, so a label
        /// like "Tracker (t.example.net)" adds t.example.net on its own. If nothing valid is
        /// collected the method returns without touching the map or the file; otherwise the whole
        /// map is rewritten to disk.
        /// </summary>
        public void Add(string label, IEnumerable<string> domains)
        {
            // The fallback label also gets scanned below, but it contains no domain-shaped text.
            string safeLabel = string.IsNullOrWhiteSpace(label) ? "Manual advertiser rule" : label.Trim();
            HashSet<string> collected = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (domains != null)
            {
                foreach (string item in domains)
                {
                    string d = (item ?? "").Trim().ToLowerInvariant().TrimEnd('.');
                    if (LooksLikeDomain(d)) collected.Add(d);
                }
            }

            // Unlike LooksLikeDomain this pattern is unanchored, so it finds domains embedded
            // anywhere in the label text.
            foreach (Match match in Regex.Matches(safeLabel.ToLowerInvariant(), @"[a-z0-9][a-z0-9\-]*(?:\.[a-z0-9][a-z0-9\-]*)+"))
            {
                if (LooksLikeDomain(match.Value)) collected.Add(match.Value);
            }
            if (collected.Count == 0) return;

            lock (sync)
            {
                foreach (string d in collected) domainToLabel[d] = safeLabel;
                List<string> lines = new List<string>();
                // Tabs inside a label become spaces so that Reload splits each written line back
                // into exactly label and domain.
                foreach (KeyValuePair<string, string> kv in domainToLabel)
                    lines.Add(kv.Value.Replace("\t", " ") + "\t" + kv.Key);
                File.WriteAllLines(ConfigStore.AdvertiserRulesPath, lines.ToArray());
            }
        }

        /// <summary>
        /// Input is normalised the same way stored keys are, then every key is checked linearly. A
        /// key matches itself or any name ending in a dot plus the key, so "example.com" blocks
        /// "ads.example.com" but not "badexample.com". Null or blank input matches nothing.
        /// </summary>
        public bool IsBlocked(string domain)
        {
            string d = (domain ?? "").Trim().ToLowerInvariant().TrimEnd('.');
            lock (sync)
            {
                foreach (string key in domainToLabel.Keys)
                    if (d == key || d.EndsWith("." + key, StringComparison.OrdinalIgnoreCase)) return true;
            }
            return false;
        }

        public int Count { get { lock (sync) return domainToLabel.Count; } }
    }

    public class DnsProxy
    {
        public delegate void DnsEventHandler(string action, string domain);
        public event DnsEventHandler DnsEvent;
        /// <summary>
        /// When set, its answer replaces the high-ad check; an exception thrown by it is swallowed
        /// and the high-ad check decides instead.
        /// </summary>
        public Func<string, bool> BlockDecision;

        /// <summary>
        /// The volatile flags are written by the caller's thread and read by receive and worker
        /// threads.
        /// </summary>
        private volatile bool running;
        private volatile bool privacyOn;
        private string targetIp;
        private string localPcIp;
        private string gateway;
        private volatile bool wholeHome;
        private DomainRules rules;
        private UdpClient udp;
        private TcpListener tcp;
        private Thread udpThread;
        private Thread tcpThread;
        private readonly object udpSendLock = new object();
        private readonly object claimLock = new object();
        /// <summary>
        /// Maps a query signature to the time it was first claimed; entries older than eight
        /// seconds are dropped on each TryClaim.
        /// </summary>
        private readonly Dictionary<string, DateTime> recentClaims = new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);
        private readonly object rescueLock = new object();
        /// <summary>
        /// Maps a cleaned domain to the local time its temporary block ends.
        /// </summary>
        private readonly Dictionary<string, DateTime> rescueBlocks = new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// The three counters are only incremented through Interlocked because thread-pool workers
        /// update them concurrently.
        /// </summary>
        private int nativeReceiveCount;
        private int syntheticReceiveCount;
        private int responseSendCount;

        public DnsProxy(DomainRules domainRules) { rules = domainRules; }
        public bool Running { get { return running; } }
        public bool PrivacyOn { get { return privacyOn; } }
        public int NativeReceiveCount { get { return nativeReceiveCount; } }
        public int SyntheticReceiveCount { get { return syntheticReceiveCount; } }
        public int ResponseSendCount { get { return responseSendCount; } }
        /// <summary>
        /// Expired entries are purged first so the count reflects only blocks still in force.
        /// </summary>
        public int RescueBlockCount { get { lock (rescueLock) { PurgeExpiredRescueBlocks(); return rescueBlocks.Count; } } }
        public string CorePath
        {
            get
            {
                // Only captured queries answered gives the fallback label, both kinds gives
                // hybrid, socket-only gives socket, and none yet gives waiting.
                if (syntheticReceiveCount > 0 && nativeReceiveCount == 0) return "PKTMON FALLBACK";
                if (syntheticReceiveCount > 0 && nativeReceiveCount > 0) return "HYBRID";
                if (nativeReceiveCount > 0) return "SOCKET";
                return "WAITING";
            }
        }
        public void SetPrivacy(bool value) { privacyOn = value; }
        public void SetScope(string tvIp, string pcIp, bool allDevices) { targetIp = tvIp; localPcIp = pcIp; wholeHome = allDevices; }
        private bool IsAllowedClient(string source)
        {
            if (!wholeHome) return source.Equals(targetIp, StringComparison.OrdinalIgnoreCase);
            Match mine = Regex.Match(localPcIp ?? "", @"^(\d+\.\d+\.\d+)\.\d+$");
            Match candidate = Regex.Match(source ?? "", @"^(\d+\.\d+\.\d+)\.\d+$");
            if (!mine.Success || !candidate.Success) return false;
            if (!mine.Groups[1].Value.Equals(candidate.Groups[1].Value, StringComparison.OrdinalIgnoreCase)) return false;
            if (source.Equals(localPcIp, StringComparison.OrdinalIgnoreCase)) return false;
            return true;
        }

        /// <summary>
        /// A second call while running only updates settings and leaves the sockets alone.
        /// Otherwise UDP 53 is bound exclusively on all interfaces, then TCP 53 is started; a bind
        /// or listen failure propagates to the caller with running still false.
        /// </summary>
        public void Start(string tvIp, string pcIp, string normalGateway, bool privacy, bool allDevices)
        {
            if (running)
            {
                targetIp = tvIp; localPcIp = pcIp; gateway = normalGateway; privacyOn = privacy; wholeHome = allDevices;
                return;
            }
            targetIp = tvIp; localPcIp = pcIp; gateway = normalGateway; privacyOn = privacy; wholeHome = allDevices;
            udp = new UdpClient();
            udp.Client.ExclusiveAddressUse = true;
            udp.Client.Bind(new IPEndPoint(IPAddress.Any, 53));
            tcp = new TcpListener(IPAddress.Any, 53);
            // If TCP fails, the bound UDP socket is released so that a later Start can bind again.
            try { tcp.Start(); }
            catch { udp.Close(); udp = null; throw; }
            // The flag must be set before the threads start, since both loops exit immediately
            // while it is false.
            running = true;
            // Background threads do not keep the process alive on exit.
            udpThread = new Thread(UdpLoop); udpThread.IsBackground = true; udpThread.Name = "Guardian UDP DNS"; udpThread.Start();
            tcpThread = new Thread(TcpLoop); tcpThread.IsBackground = true; tcpThread.Name = "Guardian TCP DNS"; tcpThread.Start();
            WriteLog("SYSTEM", "ENGINE_START", "listen=0.0.0.0:53 scope=" + (wholeHome ? "WHOLE_HOME" : "TV_ONLY") + " target=" + targetIp);
        }

        public void Stop()
        {
            // Clearing the flag first makes the exceptions caused by closing the sockets end the
            // loops instead of being retried.
            running = false;
            // The send lock keeps the socket from closing under a send already past its re-check.
            lock (udpSendLock)
            {
                try { if (udp != null) udp.Close(); } catch { }
                try { if (tcp != null) tcp.Stop(); } catch { }
                udp = null; tcp = null;
            }
            // Emptying the claims lets a restarted proxy answer retried queries immediately.
            lock (claimLock) recentClaims.Clear();
            lock (rescueLock) rescueBlocks.Clear();
            WriteLog("SYSTEM", "ENGINE_STOP", "");
        }

        /// <summary>
        /// Blocks the cleaned domain and its subdomains for the given seconds. An existing later
        /// expiry is kept, so a shorter request never shortens a block: with 300 seconds left,
        /// adding 60 still leaves 300.
        /// </summary>
        public void AddTemporaryRescueBlock(string domain, int seconds)
        {
            string clean = rules.Clean(domain);
            if (clean.Length == 0 || seconds <= 0) return;
            // Never temporarily block a protected or explicitly allowed domain.
            if (rules.IsSafeProtected(clean) || rules.IsAllowed(clean)) return;
            lock (rescueLock)
            {
                PurgeExpiredRescueBlocks();
                DateTime until = DateTime.Now.AddSeconds(seconds);
                DateTime existing;
                if (rescueBlocks.TryGetValue(clean, out existing) && existing > until) until = existing;
                rescueBlocks[clean] = until;
            }
        }

        /// <summary>
        /// Callers must hold rescueLock; keys are gathered first because a Dictionary cannot be
        /// modified while it is being enumerated.
        /// </summary>
        private void PurgeExpiredRescueBlocks()
        {
            DateTime now = DateTime.Now;
            List<string> expired = new List<string>();
            foreach (KeyValuePair<string, DateTime> kv in rescueBlocks)
                if (kv.Value <= now) expired.Add(kv.Key);
            foreach (string key in expired) rescueBlocks.Remove(key);
        }

        /// <summary>
        /// Uses the same dot-prefixed suffix match as AdvertiserRuleStore, so a block on
        /// example.com also covers cdn.example.com.
        /// </summary>
        private bool IsTemporaryRescueBlocked(string domain)
        {
            string clean = rules.Clean(domain);
            if (clean.Length == 0) return false;
            lock (rescueLock)
            {
                PurgeExpiredRescueBlocks();
                foreach (KeyValuePair<string, DateTime> kv in rescueBlocks)
                {
                    string baseDomain = kv.Key;
                    if (clean.Equals(baseDomain, StringComparison.OrdinalIgnoreCase) ||
                        clean.EndsWith("." + baseDomain, StringComparison.OrdinalIgnoreCase)) return true;
                }
            }
            return false;
        }

        /// <summary>
        /// With privacy off nothing is ever blocked and every query passes to the normal gateway.
        /// </summary>
        private bool ShouldBlock(string domain)
        {
            if (!privacyOn) return false;
            // Temporary rescue blocks apply regardless of category, but never
            // override protected or explicitly allowed domains.
            if (IsTemporaryRescueBlocked(domain) && !rules.IsSafeProtected(domain) && !rules.IsAllowed(domain)) return true;
            if (BlockDecision != null)
            {
                try { return BlockDecision(domain); } catch { }
            }
            return rules.IsHighAd(domain);
        }

        /// <summary>
        /// Each datagram is handed to the thread pool so a slow upstream does not stall receiving.
        /// Exceptions while running are ignored and receiving continues; once Stop has cleared the
        /// flag, the exception from the closed or null socket ends the loop.
        /// </summary>
        private void UdpLoop()
        {
            while (running)
            {
                try
                {
                    IPEndPoint remote = new IPEndPoint(IPAddress.Any, 0);
                    byte[] query = udp.Receive(ref remote);
                    // query and remote are new locals in each iteration, so every queued delegate
                    // captures its own packet and sender.
                    ThreadPool.QueueUserWorkItem(delegate { HandleUdp(query, remote); });
                }
                catch { if (!running) break; }
            }
        }

        /// <summary>
        /// Out-of-scope senders are dropped before claiming, so they neither get a reply nor use up
        /// a claim. The claim stops the same query being answered again when the capture path also
        /// reports it.
        /// </summary>
        private void HandleUdp(byte[] query, IPEndPoint remote)
        {
            string source = remote.Address.ToString();
            string domain = ParseQName(query);
            // SAFETY: when scope is one TV, never answer or consume requests
            // from another LAN device.
            if (!IsAllowedClient(source)) return;
            // The transaction id is the first two bytes, big-endian: 0x12 0x34 gives 4660.
            int txid = query != null && query.Length >= 2 ? ((query[0] << 8) | query[1]) : 0;
            string sig = BuildSignature(txid, remote.Port, domain);
            if (!TryClaim(sig)) return;
            Interlocked.Increment(ref nativeReceiveCount);
            try
            {
                byte[] resp = ResolveOrBlock(query, domain, "SOCKET");
                SendUdpResponse(resp, remote);
            }
            catch (Exception ex)
            {
                RaiseDns("ERROR", domain + " :: " + ex.GetType().Name);
            }
        }

        /// <summary>
        /// Answers a query seen by packet capture rather than the socket, sending the reply from
        /// the bound port-53 socket, so it needs a running proxy. It returns false when the client
        /// is out of scope, the port or domain is invalid, the signature is already claimed, or
        /// resolving fails. A claim taken before a failure stays, so the same signature is refused
        /// for eight seconds.
        /// </summary>
        public bool HandleCapturedQuery(string sourceIp, int sourcePort, int transactionId, string queryType, string domain)
        {
            if (!running || udp == null) return false;
            // SAFETY: synthetic responses are accepted only for clients in scope.
            if (!IsAllowedClient(sourceIp)) return false;
            if (sourcePort <= 0 || sourcePort > 65535) return false;
            if (string.IsNullOrWhiteSpace(domain)) return false;
            string sig = BuildSignature(transactionId, sourcePort, domain);
            if (!TryClaim(sig)) return false;
            try
            {
                // Only the id, name and type survive; header flags and class come fixed from
                // BuildQuery.
                byte[] query = BuildQuery(transactionId, domain, queryType);
                byte[] resp = ResolveOrBlock(query, domain, "PKTMON");
                SendUdpResponse(resp, new IPEndPoint(IPAddress.Parse(sourceIp), sourcePort));
                Interlocked.Increment(ref syntheticReceiveCount);
                return true;
            }
            catch (Exception ex)
            {
                RaiseDns("FALLBACK-ERROR", domain + " :: " + ex.GetType().Name);
                return false;
            }
        }

        /// <summary>
        /// Blocked names get an NXDOMAIN built locally with no upstream contact. Otherwise privacy
        /// mode uses the two privacy resolvers, and normal mode uses the gateway then the fallback.
        /// The upstream reply is returned unchanged, so it carries the query's transaction id.
        /// </summary>
        private byte[] ResolveOrBlock(byte[] query, string domain, string ingress)
        {
            if (ShouldBlock(domain))
            {
                RaiseDns("BLOCK-" + ingress, domain);
                return BuildNxDomain(query);
            }
            RaiseDns(privacyOn ? "ALLOW-" + ingress : "PASS-" + ingress, domain);
            string first = privacyOn ? ConfigStore.PrivacyDns1 : gateway;
            string second = privacyOn ? ConfigStore.PrivacyDns2 : ConfigStore.FallbackDns;
            return ForwardUdp(query, first, second);
        }

        private void SendUdpResponse(byte[] response, IPEndPoint remote)
        {
            // This first check avoids taking the lock at all once stopped.
            if (response == null || !running || udp == null) return;
            lock (udpSendLock)
            {
                // Re-check under the send lock so a stop request cannot race a
                // late packet after the UDP socket has been disposed.
                if (!running || udp == null) return;
                udp.Send(response, response.Length, remote);
            }
            Interlocked.Increment(ref responseSendCount);
        }

        /// <summary>
        /// Entries older than eight seconds are purged, then a present signature is refused. A
        /// claim at t=0 refuses the same signature at t=5 and at exactly t=8, and accepts it at t=9
        /// because 9 &gt; 8 removes the old entry.
        /// </summary>
        private bool TryClaim(string signature)
        {
            lock (claimLock)
            {
                DateTime now = DateTime.Now;
                List<string> stale = new List<string>();
                foreach (KeyValuePair<string, DateTime> kv in recentClaims)
                    if ((now - kv.Value).TotalSeconds > 8) stale.Add(kv.Key);
                foreach (string key in stale) recentClaims.Remove(key);
                if (recentClaims.ContainsKey(signature)) return false;
                recentClaims[signature] = now;
                return true;
            }
        }
        /// <summary>
        /// Produces text such as "4660|53012|ads.example.com"; lowercasing makes socket and capture
        /// reports of one name collide.
        /// </summary>
        private static string BuildSignature(int txid, int port, string domain)
        {
            return txid + "|" + port + "|" + (domain ?? "").ToLowerInvariant();
        }

        /// <summary>
        /// Each accepted connection is served on the thread pool; after Stop the exception from the
        /// stopped or null listener ends the loop.
        /// </summary>
        private void TcpLoop()
        {
            while (running)
            {
                try
                {
                    TcpClient client = tcp.AcceptTcpClient();
                    ThreadPool.QueueUserWorkItem(delegate { HandleTcp(client); });
                }
                catch { if (!running) break; }
            }
        }

        /// <summary>
        /// Serves several queries on one connection, each framed by a two-byte big-endian length.
        /// Failing to read a length, from timeout or close, ends the connection quietly; errors
        /// after that are reported as TCP-ERROR. This path skips the claim table and counts only
        /// sent responses.
        /// </summary>
        private void HandleTcp(TcpClient client)
        {
            using (client)
            {
                string source = ((IPEndPoint)client.Client.RemoteEndPoint).Address.ToString();
                // SAFETY: TCP DNS must never answer or consume a LAN device
                // that is outside the selected scope.
                if (!IsAllowedClient(source)) return;
                // An idle connection, or one still open after Stop, ends when a read times out.
                client.ReceiveTimeout = 10000;
                try
                {
                    using (NetworkStream stream = client.GetStream())
                    {
                        while (running)
                        {
                            byte[] lenBytes;
                            try { lenBytes = ReadExactly(stream, 2); }
                            catch { break; }
                            int length = (lenBytes[0] << 8) | lenBytes[1];
                            // A zero length ends the connection.
                            if (length <= 0 || length > 65535) break;
                            byte[] query = ReadExactly(stream, length);
                            string domain = ParseQName(query);
                            byte[] response;
                            if (ShouldBlock(domain))
                            {
                                RaiseDns("BLOCK-TCP", domain);
                                response = BuildNxDomain(query);
                            }
                            else
                            {
                                RaiseDns(privacyOn ? "ALLOW-TCP" : "PASS-TCP", domain);
                                string first = privacyOn ? ConfigStore.PrivacyDns1 : gateway;
                                string second = privacyOn ? ConfigStore.PrivacyDns2 : ConfigStore.FallbackDns;
                                response = ForwardTcp(query, first, second);
                            }
                            // A 300-byte response is framed as 0x01 0x2C.
                            byte[] prefix = new byte[] { (byte)(response.Length >> 8), (byte)(response.Length & 255) };
                            stream.Write(prefix, 0, 2);
                            stream.Write(response, 0, response.Length);
                            stream.Flush();
                            Interlocked.Increment(ref responseSendCount);
                        }
                    }
                }
                catch (Exception ex)
                {
                    RaiseDns("TCP-ERROR", ex.GetType().Name);
                }
            }
        }

        /// <summary>
        /// Tries the first server, then the second, skipping blank ones, each on a fresh socket
        /// with 2.5-second timeouts. Connect restricts received datagrams to that server, and the
        /// first one is returned as the answer. If every attempt fails the last exception is
        /// rethrown; if both are blank a generic exception is thrown, which the callers catch and
        /// log.
        /// </summary>
        private byte[] ForwardUdp(byte[] query, string first, string second)
        {
            Exception last = null;
            string[] servers = new string[] { first, second };
            foreach (string server in servers)
            {
                if (string.IsNullOrWhiteSpace(server)) continue;
                try
                {
                    using (UdpClient client = new UdpClient())
                    {
                        client.Client.SendTimeout = 2500;
                        client.Client.ReceiveTimeout = 2500;
                        client.Connect(server, 53);
                        client.Send(query, query.Length);
                        IPEndPoint remote = new IPEndPoint(IPAddress.Any, 0);
                        return client.Receive(ref remote);
                    }
                }
                catch (Exception ex) { last = ex; }
            }
            if (last != null) throw last;
            throw new Exception("No DNS upstream available");
        }

        /// <summary>
        /// Same order and fallback as ForwardUdp, over TCP with three-second timeouts and the
        /// two-byte length framing in both directions.
        /// </summary>
        private byte[] ForwardTcp(byte[] query, string first, string second)
        {
            Exception last = null;
            string[] servers = new string[] { first, second };
            foreach (string server in servers)
            {
                if (string.IsNullOrWhiteSpace(server)) continue;
                try
                {
                    using (TcpClient client = new TcpClient())
                    {
                        client.ReceiveTimeout = 3000;
                        client.SendTimeout = 3000;
                        client.Connect(server, 53);
                        using (NetworkStream stream = client.GetStream())
                        {
                            byte[] prefix = new byte[] { (byte)(query.Length >> 8), (byte)(query.Length & 255) };
                            stream.Write(prefix, 0, 2);
                            stream.Write(query, 0, query.Length);
                            byte[] len = ReadExactly(stream, 2);
                            int length = (len[0] << 8) | len[1];
                            return ReadExactly(stream, length);
                        }
                    }
                }
                catch (Exception ex) { last = ex; }
            }
            if (last != null) throw last;
            throw new Exception("No DNS upstream available");
        }

        /// <summary>
        /// Read may return fewer bytes than asked, so it loops; a return of zero means the peer
        /// closed and becomes an IOException.
        /// </summary>
        private static byte[] ReadExactly(NetworkStream stream, int count)
        {
            byte[] buffer = new byte[count];
            int done = 0;
            while (done < count)
            {
                int n = stream.Read(buffer, done, count - done);
                if (n <= 0) throw new IOException("Unexpected EOF");
                done += n;
            }
            return buffer;
        }

        public static string ParseQName(byte[] packet)
        {
            if (packet == null || packet.Length < 13) return "";
            int pos = 12;
            int guard = 0;
            StringBuilder sb = new StringBuilder();
            while (pos < packet.Length && guard++ < 128)
            {
                int len = packet[pos++];
                if (len == 0 || (len & 0xC0) == 0xC0) break;
                if (len > 63 || pos + len > packet.Length) return "";
                if (sb.Length > 0) sb.Append('.');
                sb.Append(Encoding.ASCII.GetString(packet, pos, len));
                pos += len;
            }
            return sb.ToString().TrimEnd('.').ToLowerInvariant();
        }

        /// <summary>
        /// The header carries the id, flags 0x0100 (recursion desired), one question and zero for
        /// the other counts. Then come the labels, the root zero byte, QTYPE 28 for "AAAA" or 1 for
        /// anything else including null, and class IN. Id 4660 is written as 0x12 0x34.
        /// </summary>
        private static byte[] BuildQuery(int transactionId, string domain, string queryType)
        {
            List<byte> packet = new List<byte>();
            packet.Add((byte)((transactionId >> 8) & 0xff));
            packet.Add((byte)(transactionId & 0xff));
            packet.Add(0x01); packet.Add(0x00);
            packet.Add(0x00); packet.Add(0x01);
            packet.Add(0x00); packet.Add(0x00);
            packet.Add(0x00); packet.Add(0x00);
            packet.Add(0x00); packet.Add(0x00);
            string clean = domain.Trim('.');
            string[] labels = clean.Split('.');
            foreach (string label in labels)
            {
                byte[] bytes = Encoding.ASCII.GetBytes(label);
                if (bytes.Length > 63) throw new InvalidOperationException("DNS label too long.");
                packet.Add((byte)bytes.Length);
                packet.AddRange(bytes);
            }
            packet.Add(0x00);
            ushort qtype = (queryType ?? "").Equals("AAAA", StringComparison.OrdinalIgnoreCase) ? (ushort)0x001C : (ushort)0x0001;
            packet.Add((byte)(qtype >> 8)); packet.Add((byte)(qtype & 0xff));
            packet.Add(0x00); packet.Add(0x01);
            return packet.ToArray();
        }

        /// <summary>
        /// Walks the question name to its end, adds four bytes for QTYPE and QCLASS, and copies
        /// only the header plus that question. For name "a.com" the walk stops at index 19, giving
        /// a 23-byte reply. A name running past the end clips the reply to the query length.
        /// </summary>
        private static byte[] BuildNxDomain(byte[] query)
        {
            int i = 12;
            int guard = 0;
            while (i < query.Length && guard++ < 128)
            {
                int len = query[i++];
                if (len == 0) break;
                if ((len & 0xC0) == 0xC0) { i++; break; }
                i += len;
                if (i > query.Length) { i = query.Length; break; }
            }
            i = Math.Min(query.Length, i + 4);
            byte[] response = new byte[i];
            Buffer.BlockCopy(query, 0, response, 0, i);
            // Sets QR and keeps opcode and RD; the next byte keeps only the 0x10 bit and sets RA
            // with RCODE 3.
            response[2] = (byte)(query[2] | 0x80);
            response[3] = (byte)((query[3] & 0x10) | 0x80 | 0x03); // RA + NXDOMAIN
            // Answer, authority and additional counts are zeroed while the question count stays,
            // matching the copied bytes.
            for (int x = 6; x <= 11; x++) response[x] = 0x00;
            return response;
        }

        /// <summary>
        /// The log source is always targetIp, even in whole-home mode. The handler is copied to a
        /// local so an unsubscribe between the check and the call cannot null it.
        /// </summary>
        private void RaiseDns(string action, string domain)
        {
            WriteLog(targetIp, action, domain);
            DnsEventHandler h = DnsEvent;
            if (h != null) h(action, domain);
        }

        /// <summary>
        /// Write failures are swallowed so a locked or missing log file never interrupts DNS
        /// handling; the action is padded to 16 characters to keep columns aligned.
        /// </summary>
        private static void WriteLog(string source, string action, string domain)
        {
            try
            {
                File.AppendAllText(ConfigStore.LogPath,
                    DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " | " + source + " | " + action.PadRight(16) + " | " + domain + Environment.NewLine);
            }
            catch { }
        }
    }
}
