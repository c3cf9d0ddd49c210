/*
 * Shared test scaffolding: a base class that gives each test a fresh config directory and fixed
 * upstream settings, DNS wire helpers that send a query to the engine on loopback port 53 over UDP
 * or TCP, and a FakePktmon that puts a script named pktmon.exe first on PATH. Tests derive from
 * TempDirTest so the config is redirected before any engine, rule store or window is created.
 * Until polls for results that other threads or the window's message queue produce. FakePktmon
 * changes process-wide PATH and FILTER_EXIT, so it must be disposed to restore them before the
 * next test.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Windows.Forms;

// Every engine binds port 53 and every test moves ConfigStore.BaseDir: one test at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace MileTo.Tests
{
    /// <summary>
    /// Each test gets its own BaseDir. Upstreams point at the LAN stand-in's router, never at the
    /// defaults.
    /// </summary>
    public abstract class TempDirTest : IDisposable
    {
        public const string Router = "169.254.53.2";
        protected readonly string Dir;

        protected TempDirTest()
        {
            // A new GUID per instance gives each test its own directory under the temp path; the
            // "N" format leaves out the hyphens.
            Dir = Path.Combine(Path.GetTempPath(), "mileto-test-" + Guid.NewGuid().ToString("N"));
            // Pointing BaseDir here before anything loads means rules, profiles and memory written
            // during the test land in this directory, which Dispose removes.
            ConfigStore.BaseDir = Dir;
            // The chained assignment gives both privacy upstreams and the fallback the same Router
            // address.
            ConfigStore.PrivacyDns1 = ConfigStore.PrivacyDns2 = ConfigStore.FallbackDns = Router;
            ConfigStore.Gateway = "127.0.0.1";
        }

        /// <summary>
        /// Virtual so subclasses can close their window or stop their monitor first and then call
        /// this base version.
        /// </summary>
        public virtual void Dispose()
        {
            // Deletion errors are swallowed, so a file still held open leaves the directory behind
            // instead of failing the test.
            try { Directory.Delete(Dir, true); } catch { }
        }

        /// <summary>
        /// Waits for a condition; with pump, the window's queued work runs meanwhile.
        /// </summary>
        public static bool Until(Func<bool> condition, int ms = 6000, bool pump = false)
        {
            Stopwatch watch = Stopwatch.StartNew();
            // The condition is checked before the deadline, so one that is already true returns at
            // once, and the total wait can run one poll past ms.
            while (!condition())
            {
                if (watch.ElapsedMilliseconds > ms) return false;
                // DoEvents runs the window's pending messages and timers on this thread; nothing
                // else pumps the form's queue while a test waits here.
                if (pump) Application.DoEvents();
                // Polls every 10 ms, so the default 6000 ms allows about 600 checks before giving
                // up.
                Thread.Sleep(10);
            }
            return true;
        }
    }

    public static class DnsWire
    {
        public static byte[] Query(int id, string name, bool edns = false)
        {
            // The twelve-byte DNS header: the id as high then low byte, the recursion-desired
            // flag, a question count of one, and an additional-record count that is one only when
            // edns is set. For id 7 the first two bytes are 0 and 7.
            List<byte> p = new List<byte> { (byte)(id >> 8), (byte)id, 1, 0, 0, 1, 0, 0, 0, 0, 0, (byte)(edns ? 1 : 0) };
            // Each dot-separated label is written as a length byte followed by its ASCII text, so
            // "doubleclick.net" becomes 11, "doubleclick", 3, "net".
            foreach (string label in name.Split('.')) { p.Add((byte)label.Length); p.AddRange(Encoding.ASCII.GetBytes(label)); }
            // A zero byte ends the name; type A and class IN follow, two bytes each.
            p.AddRange(new byte[] { 0, 0, 1, 0, 1 });
            // With edns an OPT pseudo-record (root name, type 41) is appended, matching the
            // additional count set in the header.
            if (edns) p.AddRange(new byte[] { 0, 0, 41, 16, 0, 0, 0, 0, 0, 0, 0 });
            return p.ToArray();
        }

        /// <summary>
        /// Asks the engine on port 53 from the given local address; null when nothing answers.
        /// </summary>
        public static byte[] Udp(byte[] query, string from = "127.0.0.1", int timeoutMs = 6000)
        {
            using (UdpClient client = new UdpClient(new IPEndPoint(IPAddress.Parse(from), 0)))
            {
                // A receive timeout surfaces as a SocketException, which the catch turns into
                // null; a short timeout lets a test send a query whose answer it does not need.
                client.Client.ReceiveTimeout = timeoutMs;
                client.Send(query, query.Length, new IPEndPoint(IPAddress.Loopback, 53));
                IPEndPoint remote = new IPEndPoint(IPAddress.Any, 0);
                try { return client.Receive(ref remote); }
                catch (SocketException) { return null; }
            }
        }

        public static byte[] Tcp(byte[] query, string from = "127.0.0.1")
        {
            using (TcpClient client = new TcpClient(new IPEndPoint(IPAddress.Parse(from), 0)))
            {
                client.Connect(IPAddress.Loopback, 53);
                NetworkStream stream = client.GetStream();
                stream.ReadTimeout = 6000;
                // DNS over TCP prefixes each message with its length as two big-endian bytes; a
                // 300-byte query is preceded by 1 and 44.
                stream.Write(new byte[] { (byte)(query.Length >> 8), (byte)query.Length }, 0, 2);
                stream.Write(query, 0, query.Length);
                // The reply uses the same framing: two length bytes, then exactly that many;
                // either read gives null if the connection closes early.
                byte[] length = Read(stream, 2);
                return length == null ? null : Read(stream, (length[0] << 8) | length[1]);
            }
        }

        public static byte[] Read(Stream stream, int count)
        {
            byte[] buffer = new byte[count];
            // Stream.Read may return fewer bytes than asked for, so the loop keeps filling the
            // remaining space until count bytes are in. A read of zero means the peer closed, and
            // the partial buffer is dropped as null. A count of zero returns an empty array
            // without reading.
            for (int done = 0, n; done < count; done += n)
                if ((n = stream.Read(buffer, done, count - done)) <= 0) return null;
            return buffer;
        }

        /// <summary>
        /// The id is the first two bytes, big-endian: 0x12 then 0x34 gives 4660.
        /// </summary>
        public static int Id(byte[] response) { return (response[0] << 8) | response[1]; }
        /// <summary>
        /// The response code is the low four bits of the fourth header byte; the tests expect 3,
        /// the standard NXDOMAIN code, for blocked names.
        /// </summary>
        public static int Rcode(byte[] response) { return response[3] & 0x0F; }
    }

    /// <summary>
    /// The test's own pktmon.exe, first on PATH: it logs each command, fails "filter add" with
    /// FILTER_EXIT, and on "start" prints the lines given to it, then waits to be stopped.
    /// </summary>
    public sealed class FakePktmon : IDisposable
    {
        /// <summary>
        /// One temp directory holds the script, the lines it replays and its log of calls.
        /// </summary>
        public readonly string Dir = Path.Combine(Path.GetTempPath(), "pktmon-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// PATH as it was before construction, restored by Dispose.
        /// </summary>
        private readonly string oldPath = Environment.GetEnvironmentVariable("PATH");

        public FakePktmon(params string[] lines)
        {
            Directory.CreateDirectory(Dir);
            File.WriteAllLines(Path.Combine(Dir, "lines"), lines);
            string script = Path.Combine(Dir, "pktmon.exe");
            // A POSIX shell script despite the .exe name. It appends its whole argument list as
            // one line to calls and exits with FILTER_EXIT (default 0) for "filter add". For
            // "start" it prints the lines file and then replaces itself with a five-second sleep,
            // so the capture stays running. Every other command exits 0.
            File.WriteAllText(script, "#!/bin/sh\necho \"$*\" >> " + Dir + "/calls\n"
                + "[ \"$1 $2\" = \"filter add\" ] && exit ${FILTER_EXIT:-0}\n"
                + "[ \"$1\" = start ] && cat " + Dir + "/lines && exec sleep 5\nexit 0\n");
            // WaitForExit makes sure the script is executable before PATH points at it.
            Process.Start("chmod", "+x " + script).WaitForExit();
            // Putting Dir first, with ':' as the separator, makes this script the pktmon found
            // first on a Unix-style PATH; processes started afterwards inherit it.
            Environment.SetEnvironmentVariable("PATH", Dir + ":" + oldPath);
        }

        /// <summary>
        /// Empty until the script has run at least once, because only the script creates the calls
        /// file.
        /// </summary>
        public string Calls { get { string f = Path.Combine(Dir, "calls"); return File.Exists(f) ? File.ReadAllText(f) : ""; } }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("PATH", oldPath);
            // FILTER_EXIT is cleared too, so a test that made "filter add" fail does not affect
            // later tests.
            Environment.SetEnvironmentVariable("FILTER_EXIT", null);
            try { Directory.Delete(Dir, true); } catch { }
        }
    }
}
