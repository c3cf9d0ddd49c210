/*
 * Runs the Windows pktmon tool as a real-time capture limited to port 53, reads its text output
 * for DNS queries and replies involving this PC, and raises Traffic for each one. Start clears any
 * earlier capture and filter, deletes leftover PktMon*.etl files, and adds a filter: all port 53
 * traffic in whole-home mode, otherwise only the target address. It then launches the capture with
 * both output streams going to OnLine. OnLine uses the shared running and
 * expectAppearanceOnePacket flags: a line containing "Appearance 1" arms the flag, and only the
 * line after it is parsed. Stop clears running first, then stops pktmon, ends the process, removes
 * the filter and deletes the etl files.
 */
using System;
using System.Diagnostics;
using System.Windows.Forms;
using System.IO;
using System.Text.RegularExpressions;

namespace MileTo {

public class PacketMonitor {
    public delegate void TrafficHandler(TrafficEvent e);
    public event TrafficHandler Traffic;

    Process captureProcess;
    volatile bool running;
    /// <summary>
    /// Volatile because OnLine runs on the process's output reader threads, not the thread that
    /// calls Start or Stop.
    /// </summary>
    volatile bool expectAppearanceOnePacket;
    string targetIp, pcIp;
    bool wholeHome;

    public bool Running { get { return running; } }

    /// <summary>
    /// Paths are compared case-insensitively by full path, so a folder listed under two roots is
    /// scanned once. Every failure is swallowed, so cleanup never throws.
    /// </summary>
    static void CleanupGuardianPktmonEtls() {
        string[] roots = new string[] {
            AppDomain.CurrentDomain.BaseDirectory,
            Environment.CurrentDirectory,
            ConfigStore.BaseDir
        };
        System.Collections.Generic.HashSet<string> seen =
            new System.Collections.Generic.HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (string r in roots) {
            try {
                if (string.IsNullOrWhiteSpace(r) || !Directory.Exists(r)) continue;
                string full = Path.GetFullPath(r);
                if (!seen.Add(full)) continue;
                foreach (string f in Directory.GetFiles(full, "PktMon*.etl")) {
                    try { File.Delete(f); } catch { }
                }
            } catch { }
        }
    }

    public void Start(string tvIp, string localIp, bool allDevices) {
        // Tears down any previous capture so that a second Start does not leave two pktmon
        // sessions running.
        Stop();
        targetIp = tvIp; pcIp = localIp; wholeHome = allDevices;

        // Exit codes are ignored here, since there may be no session or filter to remove.
        RunQuiet("pktmon.exe", "stop");
        RunQuiet("pktmon.exe", "filter remove");
        // Remove leftover PktMon .etl files first.
        CleanupGuardianPktmonEtls();

        int code;
        System.Net.IPAddress parsedTarget;
        // A target that is not a valid IP address gives -1 and the throw below, before any capture
        // starts.
        if (wholeHome)
            code = RunQuiet("pktmon.exe", "filter add GUARDIAN_DNS -p 53");
        else if (!System.Net.IPAddress.TryParse(targetIp, out parsedTarget))
            code = -1;
        else
            code = RunQuiet("pktmon.exe", "filter add TVDNS -i " + parsedTarget + " -p 53");
        if (code != 0)
            throw new InvalidOperationException("pktmon could not create the Guardian DNS filter.");

        var psi = new ProcessStartInfo();
        psi.FileName = "pktmon.exe";
        // Real-time mode prints each packet as a text line, which is the format OnLine's patterns
        // expect.
        psi.Arguments = "start --etw -m real-time";
        psi.WorkingDirectory = ConfigStore.BaseDir;
        psi.CreateNoWindow = true;
        psi.UseShellExecute = false;
        psi.RedirectStandardOutput = true;
        psi.RedirectStandardError = true;

        captureProcess = new Process();
        captureProcess.StartInfo = psi;
        // Lines are handled the same way whichever stream they arrive on.
        captureProcess.OutputDataReceived += OnLine;
        captureProcess.ErrorDataReceived += OnLine;
        if (!captureProcess.Start())
            throw new InvalidOperationException("Could not start pktmon.");
        // Set before reading starts, so the first lines are not dropped as if after a Stop.
        running = true;
        captureProcess.BeginOutputReadLine();
        captureProcess.BeginErrorReadLine();
    }

    public void Stop() {
        // Cleared before anything else, so lines that arrive during shutdown are dropped by
        // OnLine.
        running = false;
        try { RunQuiet("pktmon.exe", "stop"); } catch { }
        try {
            if (captureProcess != null && !captureProcess.HasExited) {
                // Gives pktmon up to one second to exit after the stop command before it is
                // killed.
                if (!captureProcess.WaitForExit(1000))
                    captureProcess.Kill();
            }
        } catch { }
        try { if (captureProcess != null) captureProcess.Dispose(); } catch { }
        captureProcess = null;
        try { RunQuiet("pktmon.exe", "filter remove"); } catch { }
        try { CleanupGuardianPktmonEtls(); } catch { }
    }

    /// <summary>
    /// Runs a command with no window and with its output redirected, waits up to five seconds, and
    /// returns the exit code.
    /// </summary>
    static int RunQuiet(string file, string args) {
        var psi = new ProcessStartInfo();
        psi.FileName = file;
        psi.Arguments = args;
        psi.CreateNoWindow = true;
        psi.UseShellExecute = false;
        psi.RedirectStandardOutput = true;
        psi.RedirectStandardError = true;
        using (var p = Process.Start(psi)) {
            p.WaitForExit(5000);
            return p.ExitCode;
        }
    }

    void OnLine(object sender, DataReceivedEventArgs e) {
        if (!running || e.Data == null) return;
        string line = e.Data;

        // Only the line after an "Appearance 1" marker holds the packet text, so the marker only
        // arms the flag.
        if (line.IndexOf("Appearance 1", StringComparison.OrdinalIgnoreCase) >= 0) {
            expectAppearanceOnePacket = true;
            return;
        }
        if (!expectAppearanceOnePacket) return;
        // Cleared at once, so each marker leads to exactly one line being examined, whether or not
        // it matches.
        expectAppearanceOnePacket = false;

        string srcIp = "";
        Match m;

        if (wholeHome) {
            // any LAN source → our DNS port
            m = Regex.Match(line, @"(\d+\.\d+\.\d+\.\d+)\.(\d+)\s+>\s+" + Regex.Escape(pcIp)
                + @"\.53:\s*(\d+)[+*]?\s+(A|AAAA)\?\s+([A-Za-z0-9_\.\-]+)\.");
            if (m.Success) srcIp = m.Groups[1].Value;
        } else {
            // A cheap substring check skips lines that do not mention the target before any regex
            // runs.
            if (line.IndexOf(targetIp, StringComparison.OrdinalIgnoreCase) < 0) return;
            // The source address here is literal text, not a capture group, so every group index
            // is one lower than in whole-home mode. This is why two index sets appear below.
            m = Regex.Match(line, Regex.Escape(targetIp) + @"\.(\d+)\s+>\s+" + Regex.Escape(pcIp)
                + @"\.53:\s*(\d+)[+*]?\s+(A|AAAA)\?\s+([A-Za-z0-9_\.\-]+)\.");
            if (m.Success) srcIp = targetIp;
        }

        if (m.Success) {
            TrafficEvent ev = new TrafficEvent();
            ev.Time = DateTime.Now;
            if (wholeHome) {
                ev.SourcePort = Convert.ToInt32(m.Groups[2].Value);
                ev.TransactionId = Convert.ToInt32(m.Groups[3].Value);
                ev.QueryType = m.Groups[4].Value;
                ev.Domain = m.Groups[5].Value.TrimEnd('.').ToLowerInvariant();
            } else {
                ev.SourcePort = Convert.ToInt32(m.Groups[1].Value);
                ev.TransactionId = Convert.ToInt32(m.Groups[2].Value);
                ev.QueryType = m.Groups[3].Value;
                ev.Domain = m.Groups[4].Value.TrimEnd('.').ToLowerInvariant();
            }
            ev.DeviceIp = srcIp;
            ev.Source = "PKTMON " + srcIp;
            ev.Raw = line;
            // Copying the handler first means a subscriber removed after the null check is still
            // safe to call. It runs on the reader thread.
            var h = Traffic;
            if (h != null) h(ev);
            return;
        }

        // A line that is not a query may be a reply from this PC's port 53 to the device. It gets
        // placeholder domain and type values because the domain is not parsed.
        Match r;
        if (wholeHome) {
            r = Regex.Match(line, Regex.Escape(pcIp) + @"\.53\s+>\s+(\d+\.\d+\.\d+\.\d+)\.\d+:");
        } else {
            r = Regex.Match(line, Regex.Escape(pcIp) + @"\.53\s+>\s+" + Regex.Escape(targetIp) + @"\.\d+:");
        }
        if (r.Success) {
            TrafficEvent er = new TrafficEvent();
            er.Time = DateTime.Now;
            er.Domain = "(DNS response)";
            er.QueryType = "RESP";
            er.DeviceIp = wholeHome ? r.Groups[1].Value : targetIp;
            er.Source = wholeHome ? "PKTMON_REPLY " + r.Groups[1].Value : "PKTMON_REPLY " + targetIp;
            er.Raw = line;
            var h2 = Traffic;
            if (h2 != null) h2(er);
        }
    }
}

}
