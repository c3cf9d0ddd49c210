using System;
using System.IO;

namespace MileTo
{
    /// <summary>
    /// Where Guardian keeps its files, and the upstream DNS settings. Each address setting is read
    /// from its environment variable when that is set, so a run can point it at its own LAN.
    /// </summary>
    public static class ConfigStore
    {
        private static string baseDir;

        public static string BaseDir
        {
            get
            {
                if (baseDir == null)
                    BaseDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MileTo");
                return baseDir;
            }
            set
            {
                Directory.CreateDirectory(value);
                baseDir = value;
            }
        }

        public static string LogPath { get { return Path.Combine(BaseDir, "guardian_dns.log"); } }
        public static string AdvertiserRulesPath { get { return Path.Combine(BaseDir, "advertiser_rules.tsv"); } }

        public static string PrivacyDns1 = Setting("GUARDIAN_PRIVACY_DNS1", "94.140.14.14");
        public static string PrivacyDns2 = Setting("GUARDIAN_PRIVACY_DNS2", "94.140.15.15");
        public static string FallbackDns = Setting("GUARDIAN_FALLBACK_DNS", "1.1.1.1");
        /// <summary>
        /// Empty means the gateway is detected from the network interfaces.
        /// </summary>
        public static string Gateway = Setting("GUARDIAN_GATEWAY", "");

        private static string Setting(string name, string fallback)
        {
            string value = Environment.GetEnvironmentVariable(name);
            return string.IsNullOrWhiteSpace(value) ? fallback : value.Trim();
        }
    }

    public class TrafficEvent
    {
        public DateTime Time;
        public string Domain = "";
        public string QueryType = "";
        public string Source = "";
        public string DeviceIp = "";
        public string Raw = "";
        public int SourcePort;
        public int TransactionId;
        public string Classification = "";
        public int Confidence;
        public string Action = "";
    }

    public class DomainIntel
    {
        public string Domain = "";
        public string Device = "";
        public DateTime FirstSeen;
        public DateTime LastSeen;
        public int Seen;
        public int AdHits;
        public int NormalHits;
        public bool AutoBlocked;
        public string Classification = "OTHER";
        public int Confidence;
        public string LastAction = "";
    }
}
