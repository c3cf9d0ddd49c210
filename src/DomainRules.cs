using System;
using System.Collections.Generic;
using System.IO;

namespace MileTo
{
    /// <summary>
    /// The fixed domain lists and the user's own block and allow lists. Every list covers the
    /// domain itself and all of its subdomains.
    /// </summary>
    public class DomainRules
    {
        // Video and content CDNs: blocking them breaks playback itself.
        private static readonly string[] ProtectedContent = new string[] { "googlevideo.com", "youtube.com", "ytimg.com", "ggpht.com", "nflxvideo.net", "nflximg.net", "netflix.com", "ttvnw.net", "aiv-cdn.net", "primevideo.com", "dssott.com", "hulustream.com" };
        // Connectivity checks, time, sign-in and update hosts the device needs to keep working.
        private static readonly string[] CriticalInfrastructure = new string[] { "connectivitycheck.gstatic.com", "clients3.google.com", "time.google.com", "pool.ntp.org", "time.windows.com", "msftconnecttest.com", "captive.apple.com", "accounts.google.com", "login.microsoftonline.com", "account.samsung.com", "update.googleapis.com", "windowsupdate.com" };
        // Known ad and tracker domains.
        private static readonly string[] BuiltInAds = new string[] { "doubleclick.net", "googlesyndication.com", "googleadservices.com", "google-analytics.com", "googletagmanager.com", "app-measurement.com", "adservice.google.com", "amazon-adsystem.com", "adnxs.com", "moatads.com", "scorecardresearch.com", "samsungads.com", "samsungacr.com", "ads.samsung.com" };

        private readonly object sync = new object();
        private readonly string blockPath;
        private readonly string allowPath;
        private readonly List<string> customBlock;
        private readonly List<string> customAllow;

        public DomainRules()
        {
            blockPath = Path.Combine(ConfigStore.BaseDir, "custom_block.txt");
            allowPath = Path.Combine(ConfigStore.BaseDir, "custom_allow.txt");
            customBlock = Load(blockPath);
            customAllow = Load(allowPath);
        }

        public string Clean(string domain)
        {
            return (domain ?? "").Trim().ToLowerInvariant().TrimEnd('.');
        }

        public bool IsProtectedContent(string domain) { return Matches(ProtectedContent, domain); }
        public bool IsCriticalInfrastructure(string domain) { return Matches(CriticalInfrastructure, domain); }
        public bool IsSafeProtected(string domain) { return IsProtectedContent(domain) || IsCriticalInfrastructure(domain); }
        public bool IsBuiltInAd(string domain) { return Matches(BuiltInAds, domain); }
        public bool IsCustomBlocked(string domain) { lock (sync) return Matches(customBlock, domain); }
        public bool IsAllowed(string domain) { lock (sync) return Matches(customAllow, domain); }

        /// <summary>
        /// The engine's own decision: a listed ad that is neither protected nor allowed.
        /// </summary>
        public bool IsHighAd(string domain)
        {
            return (IsBuiltInAd(domain) || IsCustomBlocked(domain)) && !IsSafeProtected(domain) && !IsAllowed(domain);
        }

        public void AddBlock(string domain) { Move(domain, customAllow, customBlock); }
        public void AddAllow(string domain) { Move(domain, customBlock, customAllow); }
        public void RemoveBlock(string domain) { Move(domain, customBlock, null); }

        /// <summary>
        /// Takes the domain off one list and, unless to is null, puts it on the other, then saves
        /// both lists.
        /// </summary>
        private void Move(string domain, List<string> from, List<string> to)
        {
            string clean = Clean(domain);
            if (clean.Length == 0) return;
            lock (sync)
            {
                from.Remove(clean);
                if (to != null && !to.Contains(clean)) to.Add(clean);
                File.WriteAllLines(blockPath, customBlock.ToArray());
                File.WriteAllLines(allowPath, customAllow.ToArray());
            }
        }

        private bool Matches(IEnumerable<string> list, string domain)
        {
            string clean = Clean(domain);
            if (clean.Length == 0) return false;
            foreach (string entry in list)
                if (clean == entry || clean.EndsWith("." + entry, StringComparison.Ordinal)) return true;
            return false;
        }

        private List<string> Load(string path)
        {
            List<string> list = new List<string>();
            if (!File.Exists(path)) return list;
            foreach (string line in File.ReadAllLines(path))
            {
                string clean = Clean(line);
                if (clean.Length > 0 && !list.Contains(clean)) list.Add(clean);
            }
            return list;
        }
    }
}
