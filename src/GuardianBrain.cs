/*
 * Learns, per device, which domains look like ads or telemetry, turns that into block decisions,
 * and reacts to ads that are already playing. GuardianBrain counts ad-window hits and normal hits
 * for each domain under a device-prefixed key, re-scores the entry after every change and persists
 * it through GuardianMemory. ShouldBlock and ActionFor combine the DomainRules lists with that
 * score and with the current Mode and Autonomy. AdRescueController takes blocked high-confidence
 * ad domains, asks DnsProxy for short temporary blocks and, after bursts or a manual window,
 * schedules SamsungPlaybackRecovery on the thread pool, which sends a pause and then a play key to
 * a TV over a raw WebSocket. AdUrlAnalyzer separately follows an ad link's redirect chain and
 * reports its hosts as JSON.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace MileTo
{
    // ===================== GUARDIAN AI CORE =====================
    // Every observation is scoped to the Android/TV device that generated it.
    // Device-local knowledge prevents one phone from poisoning another device.
    public class GuardianBrain
    {
        private readonly DomainRules rules;
        private readonly GuardianMemory memory;
        /// <summary>
        /// Intel keyed by Key(), so the same domain seen under another DeviceName is a separate
        /// entry; lookups ignore case.
        /// </summary>
        private readonly ConcurrentDictionary<string, DomainIntel> stats = new ConcurrentDictionary<string, DomainIntel>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Bare cleaned domains, not device-prefixed, that this brain auto-blocked;
        /// ShouldAutoRollback only considers these. LoadPersisted and MarkAutoBlocked add to it,
        /// and the manual-block, rollback and unblock methods remove from it.
        /// </summary>
        private readonly HashSet<string> autoBlocked = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        public string DeviceName = "Protected Device";
        /// <summary>
        /// Upper-cased before use; DISCOVERY, PRIVACY and HARDCORE change ShouldBlock, and any
        /// other value or null acts as NORMAL.
        /// </summary>
        public string Mode = "NORMAL";
        /// <summary>
        /// Upper-cased before use; CONSERVATIVE and AGGRESSIVE pick their own thresholds in
        /// ShouldBlock, and anything else uses the balanced ones.
        /// </summary>
        public string Autonomy = "BALANCED";
        /// <summary>
        /// When false, ShouldBlock still honours the safe, allow and custom lists and blocks
        /// built-in ads, but ignores learned scores.
        /// </summary>
        public bool Enabled = true;
        /// <summary>
        /// Set fifteen seconds ahead by MarkAdEvidence; nothing else in this class reads it.
        /// </summary>
        public DateTime AdWindowUntil = DateTime.MinValue;

        /// <summary>
        /// memoryStore may be null; every persistence call checks for that and skips saving.
        /// </summary>
        public GuardianBrain(DomainRules domainRules, GuardianMemory memoryStore)
        {
            rules = domainRules;
            memory = memoryStore;
        }

        /// <summary>
        /// Composite key device|cleanedDomain; a null DeviceName becomes an empty prefix, so
        /// changing DeviceName later points every lookup at a different set of entries.
        /// </summary>
        private string Key(string domain)
        {
            return (DeviceName ?? "") + "|" + rules.Clean(domain);
        }

        /// <summary>
        /// Call after DeviceName is set, because entries are loaded for that device and keyed with
        /// it. Loaded entries keep their stored scores, since Evaluate is not run here, and any
        /// flagged AutoBlocked rejoin the rollback set.
        /// </summary>
        public void LoadPersisted()
        {
            if (memory == null) return;
            List<DomainIntel> loaded = memory.LoadDomains(DeviceName);
            foreach (DomainIntel d in loaded)
            {
                stats[Key(d.Domain)] = d;
                if (d.AutoBlocked) autoBlocked.Add(rules.Clean(d.Domain));
            }
        }

        /// <summary>
        /// Records one sighting: adWindow chooses whether it counts as an ad hit or a normal hit,
        /// the entry is re-scored, and it is saved on every call with source as the origin. Returns
        /// the instance held in stats.
        /// </summary>
        public DomainIntel Observe(string domain, bool adWindow, string source)
        {
            domain = rules.Clean(domain);
            string key = Key(domain);
            DomainIntel d;
            if (!stats.TryGetValue(key, out d))
            {
                d = new DomainIntel();
                d.Domain = domain;
                d.Device = DeviceName;
                d.FirstSeen = DateTime.Now;
                stats[key] = d;
            }
            // Reassigned even for existing entries, so a loaded or earlier record carries the
            // current device name before it is saved.
            d.Device = DeviceName;
            d.Seen++;
            d.LastSeen = DateTime.Now;
            if (adWindow) d.AdHits++;
            else d.NormalHits++;
            Evaluate(d);
            if (memory != null) memory.SaveDomain(d, "observe", source);
            return d;
        }

        public void MarkAdEvidence(IEnumerable<TrafficEvent> events, DateTime cutoff)
        {
            if (events == null) return;
            HashSet<string> changed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (TrafficEvent e in events)
            {
                // Skips events older than cutoff, blank domains and the placeholder used for DNS
                // responses.
                if (e == null || e.Time < cutoff || string.IsNullOrWhiteSpace(e.Domain) || e.Domain == "(DNS response)") continue;
                string domain = rules.Clean(e.Domain);
                // Each domain is credited at most once per call, however many events name it.
                if (!changed.Add(domain)) continue;
                string key = Key(domain);
                DomainIntel d;
                if (!stats.TryGetValue(key, out d))
                {
                    d = new DomainIntel();
                    d.Domain = domain;
                    d.Device = DeviceName;
                    stats[key] = d;
                }
                d.AdHits++;
                // Shifts one existing normal hit to the ad side rather than only adding one, so a
                // domain first counted as normal tilts toward ad; NormalHits never drops below
                // zero.
                if (d.NormalHits > 0) d.NormalHits--;
                d.LastSeen = DateTime.Now;
                Evaluate(d);
                if (memory != null) memory.SaveDomain(d, "AD JUST APPEARED evidence", e.Source);
            }
            // Opens a fifteen-second ad window even when no event qualified; a null events list
            // returns before this line.
            AdWindowUntil = DateTime.Now.AddSeconds(15);
        }

        /// <summary>
        /// Returns the stored entry, or creates, scores and stores an empty one with zero hits. A
        /// new entry is kept in memory only, not saved, and its first score already reflects list
        /// membership and keyword matches.
        /// </summary>
        public DomainIntel Get(string domain)
        {
            string clean = rules.Clean(domain);
            string key = Key(clean);
            DomainIntel d;
            if (stats.TryGetValue(key, out d)) return d;
            d = new DomainIntel();
            d.Domain = clean;
            d.Device = DeviceName;
            Evaluate(d);
            stats[key] = d;
            return d;
        }

        /// <summary>
        /// Order matters: the safe-protected and allowed lists override even a custom block, custom
        /// blocks apply in every mode, a disabled brain falls back to the built-in list, and
        /// DISCOVERY blocks nothing further. Only after these do the learned score, ad-hit count
        /// and class decide.
        /// </summary>
        public bool ShouldBlock(string domain)
        {
            string clean = rules.Clean(domain);
            if (rules.IsSafeProtected(clean)) return false;
            if (rules.IsAllowed(clean)) return false;
            if (rules.IsCustomBlocked(clean)) return true;
            if (!Enabled) return rules.IsBuiltInAd(clean);
            string mode = (Mode ?? "NORMAL").ToUpperInvariant();
            if (mode == "DISCOVERY") return false;
            if (rules.IsBuiltInAd(clean)) return true;
            DomainIntel d = Get(clean);
            int minConfidence;
            int minAdHits;
            string autonomy = (Autonomy ?? "BALANCED").ToUpperInvariant();
            if (autonomy == "CONSERVATIVE")
            {
                // High confidence + repeated evidence + enough contrast.
                minConfidence = 95; minAdHits = 3;
            }
            else if (autonomy == "AGGRESSIVE")
            {
                // Fast response: one direct ad signal is enough.
                minConfidence = 72; minAdHits = 1;
            }
            else
            {
                // Balanced thresholds, between the conservative and aggressive profiles.
                minConfidence = 86; minAdHits = 2;
            }

            // Example: a name matching only the ad words scores 68 as SUSPECT with no hits.
            // AGGRESSIVE in NORMAL mode needs 72, so it passes through. In PRIVACY the limit is
            // min(72,76)=72, so it still passes; in HARDCORE it is min(72,65)=65 with zero hits
            // required, so it is blocked.
            if (mode == "PRIVACY")
            {
                // Privacy mode is more willing to cut repeated telemetry/analytics,
                // but still relies on the Guardian brain's scoring.
                if (d.Classification == "TELEMETRY" || d.Classification == "SUSPECT")
                {
                    minConfidence = Math.Min(minConfidence, 76);
                    minAdHits = 0;
                }
            }
            else if (mode == "HARDCORE")
            {
                if (d.Classification == "TELEMETRY" || d.Classification == "SUSPECT" || d.Classification == "AD / TRACKER")
                {
                    minConfidence = Math.Min(minConfidence, 65);
                    minAdHits = 0;
                }
            }

            // Example under BALANCED: AdHits 3 and NormalHits 1 give confidence 90 and class AD /
            // TRACKER in Evaluate, so 90>=86 and 3>=2 block it. The classes CONTENT, ALLOWED,
            // CRITICAL / PROTECTED and OTHER never block here.
            return d.Confidence >= minConfidence && d.AdHits >= minAdHits && (d.Classification == "AD / TRACKER" || d.Classification == "TELEMETRY" || d.Classification == "SUSPECT");
        }

        /// <summary>
        /// True only for decisions the learned score made. Anything a list already decides returns
        /// false, so callers can tell an autonomous block, which ShouldAutoRollback may later undo,
        /// from a list block.
        /// </summary>
        public bool ShouldAutoBlock(string domain)
        {
            string clean = rules.Clean(domain);
            if (rules.IsSafeProtected(clean)) return false;
            if (rules.IsAllowed(clean)) return false;
            if (rules.IsCustomBlocked(clean)) return false;
            if (rules.IsBuiltInAd(clean)) return false;
            return ShouldBlock(clean);
        }

        /// <summary>
        /// Flags the entry, adds the bare domain to the rollback set and persists it under the AI
        /// source; MarkManualBlocked below clears the flag instead, which takes the domain out of
        /// automatic rollback.
        /// </summary>
        public void MarkAutoBlocked(string domain)
        {
            string clean = rules.Clean(domain);
            DomainIntel d = Get(clean);
            d.AutoBlocked = true;
            d.LastAction = "AUTO BLOCKED";
            autoBlocked.Add(clean);
            if (memory != null) memory.SaveDomain(d, "AI auto block", "GUARDIAN AI");
        }

        public void MarkManualBlocked(string domain)
        {
            string clean = rules.Clean(domain);
            DomainIntel d = Get(clean);
            d.AutoBlocked = false;
            d.LastAction = "MANUAL BLOCK";
            autoBlocked.Remove(clean);
            if (memory != null) memory.SaveDomain(d, "Manual user block", "USER");
        }

        /// <summary>
        /// Undo test for autonomous blocks only. A built-in ad stays blocked, and a domain that has
        /// become safe-protected is released at once. Otherwise it needs at least six normal hits,
        /// at least three times the ad hits plus three, and confidence under 55. Example: AdHits 1
        /// and NormalHits 6 give 6&gt;=6 and 6&gt;=6, and Evaluate scores 40+8.3+3-12≈39, so it
        /// rolls back. Evaluate scores any name matching either keyword list at 68 or more, so the
        /// score test fails for it.
        /// </summary>
        public bool ShouldAutoRollback(string domain)
        {
            string clean = rules.Clean(domain);
            if (!autoBlocked.Contains(clean)) return false;
            if (rules.IsBuiltInAd(clean)) return false;
            if (rules.IsSafeProtected(clean)) return true;
            DomainIntel d = Get(clean);
            if (d.NormalHits >= 6 && d.NormalHits >= (d.AdHits * 3 + 3) && d.Confidence < 55) return true;
            return false;
        }

        /// <summary>
        /// Clears the automatic flag, removes the domain from the rollback set and saves it with a
        /// self-healing reason under the AI source.
        /// </summary>
        public void MarkRolledBack(string domain)
        {
            string clean = rules.Clean(domain);
            DomainIntel d = Get(clean);
            d.AutoBlocked = false;
            d.LastAction = "AUTO ROLLBACK";
            autoBlocked.Remove(clean);
            if (memory != null) memory.SaveDomain(d, "AI self-healing rollback", "GUARDIAN AI");
        }

        /// <summary>
        /// User unblock: the same state change as a rollback, but with a caller-supplied reason and
        /// the USER source.
        /// </summary>
        public void MarkUnblocked(string domain, string reason)
        {
            string clean = rules.Clean(domain);
            DomainIntel d = Get(clean);
            d.AutoBlocked = false;
            d.LastAction = "UNBLOCKED";
            autoBlocked.Remove(clean);
            if (memory != null) memory.SaveDomain(d, reason, "USER");
        }

        /// <summary>
        /// Maps a domain to a display label using the same precedence as ShouldBlock. In DISCOVERY
        /// a built-in ad skips BLOCK and, because ShouldAutoBlock rejects built-ins, ends as
        /// OBSERVE.
        /// </summary>
        public string ActionFor(string domain)
        {
            string clean = rules.Clean(domain);
            if (rules.IsSafeProtected(clean)) return "PROTECTED";
            if (rules.IsAllowed(clean)) return "ALLOW";
            if (rules.IsCustomBlocked(clean)) return "BLOCKED";
            if (rules.IsBuiltInAd(clean) && ((Mode ?? "NORMAL").ToUpperInvariant() != "DISCOVERY")) return "BLOCK";
            if (ShouldAutoBlock(clean)) return "AUTO BLOCK";
            return "OBSERVE";
        }

        /// <summary>
        /// Sets class, confidence and last action. The four list branches come first and pin
        /// confidence at 100 with no learning; otherwise a keyword floor is combined with the hit
        /// history.
        /// </summary>
        private void Evaluate(DomainIntel d)
        {
            string clean = rules.Clean(d.Domain);
            if (rules.IsProtectedContent(clean))
            {
                d.Classification = "CONTENT";
                d.Confidence = 100;
                d.LastAction = "PROTECTED";
                return;
            }
            if (rules.IsCriticalInfrastructure(clean))
            {
                d.Classification = "CRITICAL / PROTECTED";
                d.Confidence = 100;
                d.LastAction = "PROTECTED";
                return;
            }
            if (rules.IsAllowed(clean))
            {
                d.Classification = "ALLOWED";
                d.Confidence = 100;
                d.LastAction = "ALLOW";
                return;
            }
            if (rules.IsBuiltInAd(clean) || rules.IsCustomBlocked(clean))
            {
                d.Classification = "AD / TRACKER";
                d.Confidence = 100;
                d.LastAction = rules.IsCustomBlocked(clean) ? "BLOCKED" : "BUILT-IN";
                return;
            }
            string lower = clean.ToLowerInvariant();
            // Base score for an unknown name with no keyword match and no history.
            int score = 22;
            string classification = "OTHER";
            string[] adWords = new string[] { "ad.", ".ad.", "ads.", ".ads.", "advert", "doubleclick", "syndication", "sponsor", "promoted", "adserver", "adservice" };
            string[] trackerWords = new string[] { "telemetry", "analytics", "measurement", "metrics", "beacon", "pixel", ".logs.", "log.", "tracking", "tracker" };
            // All words are tested with no break. If a name matches both lists, TELEMETRY wins
            // because the tracker loop runs second. A word ending in a dot is a whole label, so
            // "ad." matches ad.example.com but not download.example.com.
            string dotted = "." + lower;
            foreach (string w in adWords)
            {
                // A word ending in a dot, with or without a leading dot, is searched for as "."
                // plus the word; other words are plain substrings, so "advert" also matches inside
                // a longer label.
                if (dotted.IndexOf(w.EndsWith(".") ? "." + w.TrimStart('.') : w, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    classification = "SUSPECT";
                    score = Math.Max(score, 68);
                }
            }
            foreach (string w in trackerWords)
            {
                if (dotted.IndexOf(w.EndsWith(".") ? "." + w.TrimStart('.') : w, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    classification = "TELEMETRY";
                    score = Math.Max(score, 70);
                }
            }
            // History can only raise the keyword score, never lower it, because Max keeps the
            // larger value.
            int total = d.AdHits + d.NormalHits;
            if (total > 0)
            {
                double ratio = (double)d.AdHits / Math.Max(1, total);
                // Example: AdHits 3 and NormalHits 1 give ratio 0.75 and 40+43.5+9-2=90.5, which
                // Math.Round's default to-even rounding turns into 90. Ad hits add at most 12 and
                // normal hits subtract at most 25.
                double learned = 40 + (ratio * 58) + Math.Min(12, d.AdHits * 3) - Math.Min(25, d.NormalHits * 2);
                score = (int)Math.Round(Math.Max(score, learned));
            }
            // Clamped to 1..99, so a learned score never reaches the 100 given to list matches.
            score = Math.Max(1, Math.Min(99, score));
            // AD / TRACKER needs at least two ad hits, no more normal hits than ad hits, and a
            // score of 78 or more. Otherwise an unmatched name that reaches 60 on history alone
            // becomes SUSPECT, and keyword classes stand.
            if (d.AdHits >= 2 && d.AdHits >= d.NormalHits && score >= 78)
                classification = "AD / TRACKER";
            else if (classification == "OTHER" && score >= 60)
                classification = "SUSPECT";
            d.Classification = classification;
            d.Confidence = score;
            d.LastAction = "OBSERVE";
        }
    }

    /// <summary>
    /// Resolves an ad link's redirect chain with HEAD requests and returns the hosts found as a
    /// JSON string, marking which of them are not protected content.
    /// </summary>
    public static class AdUrlAnalyzer
    {
        public static string AnalyzeJson(string rawUrl, DomainRules rules)
        {
            if (string.IsNullOrWhiteSpace(rawUrl)) return "{\"ok\":false,\"error\":\"No URL supplied\"}";
            string cleaned = rawUrl.Trim();
            if (!cleaned.StartsWith("http://", StringComparison.OrdinalIgnoreCase) && !cleaned.StartsWith("https://", StringComparison.OrdinalIgnoreCase)) cleaned = "https://" + cleaned;
            List<string> hosts = new List<string>();
            string current = cleaned;
            try
            {
                // At most six requests, so a redirect loop ends after six hosts; the same host may
                // appear more than once.
                for (int i = 0; i < 6; i++)
                {
                    Uri uri = new Uri(current);
                    hosts.Add(uri.Host);
                    HttpWebRequest req = (HttpWebRequest)WebRequest.Create(uri);
                    req.Method = "HEAD";
                    // The loop handles redirects itself so that every intermediate host is
                    // captured.
                    req.AllowAutoRedirect = false;
                    req.Timeout = 3500;
                    req.UserAgent = "MileTo/0.6";
                    HttpWebResponse resp = null;
                    try
                    {
                        resp = (HttpWebResponse)req.GetResponse();
                        int code = (int)resp.StatusCode;
                        if (code >= 300 && code < 400)
                        {
                            string location = resp.Headers["Location"];
                            if (string.IsNullOrWhiteSpace(location)) break;
                            current = new Uri(uri, location).ToString();
                            continue;
                        }
                        // Any status outside 3xx ends the chain.
                        break;
                    }
                    catch (WebException webEx)
                    {
                        // Some 3xx answers arrive as a WebException carrying the response, so
                        // redirects are also followed from here. The finally closes it.
                        resp = webEx.Response as HttpWebResponse;
                        if (resp != null && (int)resp.StatusCode >= 300 && (int)resp.StatusCode < 400)
                        {
                            string location = resp.Headers["Location"];
                            if (!string.IsNullOrWhiteSpace(location)) { current = new Uri(uri, location).ToString(); continue; }
                        }
                        // Errors without a usable redirect, such as timeouts or 4xx and 5xx
                        // answers, end the chain but keep the hosts collected so far in an ok:true
                        // result.
                        break;
                    }
                    finally { if (resp != null) resp.Close(); }
                }
            }
            catch (Exception ex)
            {
                return "{\"ok\":false,\"error\":\"" + Escape(ex.Message) + "\"}";
            }
            List<string> safe = new List<string>();
            // safeCandidates holds the hosts not flagged as protected content, in chain order and
            // with duplicates kept.
            foreach (string h in hosts) if (!rules.IsProtectedContent(h)) safe.Add(h);
            return "{\"ok\":true,\"hosts\":" + JsonArray(hosts) + ",\"safeCandidates\":" + JsonArray(safe) + "}";
        }

        private static string JsonArray(List<string> items)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("[");
            for (int i = 0; i < items.Count; i++) { if (i > 0) sb.Append(","); sb.Append("\"").Append(Escape(items[i])).Append("\""); }
            sb.Append("]");
            return sb.ToString();
        }

        /// <summary>
        /// Backslashes are doubled first so that the ones added before quotes are not doubled
        /// again; CR and LF become spaces to keep the JSON on one line.
        /// </summary>
        private static string Escape(string s)
        {
            if (s == null) return "";
            return s.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\r", " ").Replace("\n", " ");
        }
    }

    // ===================== AD RESCUE: MIDDLE-OF-AD RESPONSE =====================
    // Network blocking can stop new ad requests, but a player may already be
    // buffering into its next segment. This controller observes high-confidence
    // ad endpoints and uses a temporary short-lived DNS quarantine to cut the
    // ad stream. It never blocks content CDNs and only nudges Samsung playback
    // when the autonomous controller explicitly allows it.
    public class AdRescueController
    {
        public delegate void RescueEventHandler(string action, string detail);
        /// <summary>
        /// Raised with an action label (CUT, RECOVERED or NETWORK ONLY) and a detail text; it may
        /// fire on a thread-pool thread.
        /// </summary>
        public event RescueEventHandler RescueEvent;

        private readonly DnsProxy dns;
        private readonly DomainRules rules;
        private readonly object sync = new object();
        /// <summary>
        /// Times of recent accepted ad hits, guarded by sync and trimmed to the last five seconds
        /// to measure bursts.
        /// </summary>
        private readonly List<DateTime> adHits = new List<DateTime>();
        /// <summary>
        /// Throttles the automatic CUT event to one per eight seconds; lastRemoteAttempt spaces
        /// playback recoveries fifteen seconds apart for automatic calls and eight for manual ones.
        /// </summary>
        private DateTime lastRescue = DateTime.MinValue;
        private DateTime lastRemoteAttempt = DateTime.MinValue;
        public bool Enabled = true;
        /// <summary>
        /// When false, only DNS cuts happen and playback control is never attempted.
        /// </summary>
        public bool AutoRecoverPlayback = true;

        public AdRescueController(DnsProxy dnsProxy, DomainRules domainRules)
        {
            dns = dnsProxy;
            rules = domainRules;
        }

        /// <summary>
        /// Ignores empty, safe-protected and allowed domains, and domains that are not known ads
        /// with confidence below 95. Each accepted call pushes a short DNS block with duration
        /// value 25, whatever the throttles say; only the event and the remote recovery are
        /// rate-limited.
        /// </summary>
        public void ObserveBlockedAd(string domain, int confidence, string targetIp, bool manualAdWindow, bool knownAd, bool allowRemoteRecovery)
        {
            if (!Enabled) return;
            string clean = rules.Clean(domain);
            if (clean.Length == 0 || rules.IsSafeProtected(clean) || rules.IsAllowed(clean)) return;
            if (!knownAd && confidence < 95) return;

            // Short pulse: this cuts the next ad segment/asset while leaving the
            // permanent immutable block list and content CDNs untouched.
            dns.AddTemporaryRescueBlock(clean, 25);
            DateTime now = DateTime.Now;
            int burst;
            lock (sync)
            {
                adHits.Add(now);
                DateTime cutoff = now.AddSeconds(-5);
                // Keeps only hits from the last five seconds, so burst counts this hit plus the
                // recent ones. Example: hits at 0s, 2s and 4s give a burst of 3, enough for
                // recovery without a manual window.
                adHits.RemoveAll(delegate (DateTime t) { return t < cutoff; });
                burst = adHits.Count;
            }

            // CUT is reported at most once per eight seconds, however many ad requests arrive.
            TimeSpan sinceLastRescue = now - lastRescue;
            if (sinceLastRescue.TotalSeconds >= 8)
            {
                lastRescue = now;
                Raise("CUT", clean + " | high-confidence ad request stopped");
            }

            // Recovery needs auto-recover on, caller permission, a target address, either a manual
            // ad window or a burst of three, and fifteen seconds since the last attempt.
            bool remote = AutoRecoverPlayback && allowRemoteRecovery && !string.IsNullOrWhiteSpace(targetIp) && (manualAdWindow || burst >= 3) && (now - lastRemoteAttempt).TotalSeconds >= 15;
            if (!remote) return;
            lastRemoteAttempt = now;
            // The recovery blocks on network I/O and sleeps, so it runs on the thread pool after a
            // 550 ms pause, and its outcome comes back through RescueEvent.
            ThreadPool.QueueUserWorkItem(delegate
            {
                Thread.Sleep(550);
                string detail;
                bool ok = SamsungPlaybackRecovery.TrySoftRecover(targetIp, out detail);
                Raise(ok ? "RECOVERED" : "NETWORK ONLY", detail);
            });
        }

        /// <summary>
        /// User-triggered version: quarantines each usable domain with duration value 30, always
        /// raises CUT (saying so when none were cut), and tries playback recovery with only an
        /// eight-second cooldown and a shorter 350 ms delay.
        /// </summary>
        public void ManualRescue(IEnumerable<string> domains, string targetIp, bool allowRemoteRecovery)
        {
            if (!Enabled) return;
            int cut = 0;
            if (domains != null)
            {
                foreach (string raw in domains)
                {
                    string clean = rules.Clean(raw);
                    if (clean.Length == 0 || rules.IsSafeProtected(clean) || rules.IsAllowed(clean)) continue;
                    dns.AddTemporaryRescueBlock(clean, 30);
                    cut++;
                }
            }
            // Resets the automatic CUT throttle, so ObserveBlockedAd raises no CUT for eight
            // seconds after a manual rescue.
            lastRescue = DateTime.Now;
            Raise("CUT", cut > 0 ? "manual ad rescue | quarantined " + cut + " ad endpoint(s)" : "manual ad rescue | no safe ad endpoint found; attempting playback recovery");
            if (!AutoRecoverPlayback || !allowRemoteRecovery || string.IsNullOrWhiteSpace(targetIp) || (DateTime.Now - lastRemoteAttempt).TotalSeconds < 8) return;
            lastRemoteAttempt = DateTime.Now;
            ThreadPool.QueueUserWorkItem(delegate
            {
                Thread.Sleep(350);
                string detail;
                bool ok = SamsungPlaybackRecovery.TrySoftRecover(targetIp, out detail);
                Raise(ok ? "RECOVERED" : "NETWORK ONLY", detail);
            });
        }

        private void Raise(string action, string detail)
        {
            // Copies the delegate first so an unsubscribe between the check and the call cannot
            // null it; subscriber exceptions are swallowed so they never escape into a thread-pool
            // callback or the caller.
            RescueEventHandler h = RescueEvent;
            if (h != null) { try { h(action, detail); } catch { } }
        }
    }

    // Direct Samsung Tizen pause->play. It does not last-minus or seek, so it
    // avoids a double replay. Every malformed/short response
    // safely falls back to network-only ad cutting.
    public static class SamsungPlaybackRecovery
    {
        /// <summary>
        /// Milliseconds allowed for the HTTP probe, the TCP connect and the read of the upgrade
        /// reply.
        /// </summary>
        private const int ProbeTimeoutMs = 1200;
        private const int ConnectTimeoutMs = 1800;
        private const int HandshakeTimeoutMs = 7000;

        /// <summary>
        /// Steps: require an IPv4 literal, probe port 8001 to confirm the TV API, connect by TCP
        /// with a timeout, send a WebSocket upgrade to the remote-control channel, require a 101
        /// reply, then send pause and play keys. Each failure returns false with a detail message,
        /// and exceptions inside the connection become such a result.
        /// </summary>
        public static bool TrySoftRecover(string host, out string detail)
        {
            // Default message, kept when the host is not an IPv4 address.
            detail = "playback control unavailable; ad endpoints remain blocked";
            if (!LooksLikeIpv4(host)) return false;
            string model;
            if (!IsSamsungTizen(host, out model))
            {
                detail = "target does not expose the supported Samsung/Tizen local control API";
                return false;
            }
            try
            {
                using (TcpClient tcp = new TcpClient())
                {
                    IAsyncResult connection = tcp.BeginConnect(host, 8001, null, null);
                    // BeginConnect with WaitOne bounds the connect wait to ConnectTimeoutMs.
                    if (!connection.AsyncWaitHandle.WaitOne(ConnectTimeoutMs))
                    {
                        detail = "Samsung local control timed out; network rescue remains active";
                        return false;
                    }
                    tcp.EndConnect(connection);
                    using (NetworkStream stream = tcp.GetStream())
                    {
                        stream.ReadTimeout = HandshakeTimeoutMs;
                        stream.WriteTimeout = 2500;
                        // The client name is sent base64-encoded and then URL-escaped in the
                        // query, since base64 may contain +, / and =.
                        byte[] nameBytes = Encoding.UTF8.GetBytes("MileTo");
                        string encodedName = Convert.ToBase64String(nameBytes);
                        byte[] keyBytes = new byte[16];
                        // Random 16-byte Sec-WebSocket-Key, as the WebSocket handshake requires.
                        using (RNGCryptoServiceProvider rng = new RNGCryptoServiceProvider()) { rng.GetBytes(keyBytes); }
                        string wsKey = Convert.ToBase64String(keyBytes);
                        string request =
                            "GET /api/v2/channels/samsung.remote.control?name=" + Uri.EscapeDataString(encodedName) + " HTTP/1.1\r\n" +
                            "Host: " + host + ":8001\r\n" +
                            "Upgrade: websocket\r\n" +
                            "Connection: Upgrade\r\n" +
                            "Sec-WebSocket-Key: " + wsKey + "\r\n" +
                            "Sec-WebSocket-Version: 13\r\n\r\n";
                        byte[] requestBytes = Encoding.ASCII.GetBytes(request);
                        stream.Write(requestBytes, 0, requestBytes.Length);
                        stream.Flush();
                        // Reads only up to the blank line ending the headers, capped at 16384
                        // bytes.
                        string header = ReadHttpHeader(stream, 16384);
                        // Anything other than a 101 Switching Protocols reply counts as no
                        // control; the test looks for 101 between spaces or before CRLF anywhere
                        // in the header text.
                        if (header.IndexOf(" 101 ", StringComparison.OrdinalIgnoreCase) < 0 && header.IndexOf(" 101\r\n", StringComparison.OrdinalIgnoreCase) < 0)
                        {
                            detail = "Samsung detected, but remote control was not approved/available; network rescue remains active";
                            return false;
                        }
                        // Pause first, minimum guard, then Play. No seek and no extra channel steps.
                        SendRemoteKey(stream, "KEY_PAUSE");
                        // Gap between the two key presses; the final 120 ms pause comes before the
                        // using blocks dispose the stream and the socket.
                        Thread.Sleep(320);
                        SendRemoteKey(stream, "KEY_PLAY");
                        Thread.Sleep(120);
                        detail = "Samsung soft recovery: ad cut + PAUSE -> PLAY" + (string.IsNullOrWhiteSpace(model) ? "" : " | " + model);
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                detail = "Samsung soft recovery unavailable (" + ex.GetType().Name + "); network rescue remains active";
                return false;
            }
        }

        /// <summary>
        /// GET on port 8001 at /api/v2/ with short timeouts and no proxy; any error, including a
        /// failure status that GetResponse throws for, is reported as false. The body counts as the
        /// TV API when it contains any of three marker strings, and a model name is pulled out when
        /// present.
        /// </summary>
        private static bool IsSamsungTizen(string host, out string detail)
        {
            detail = "";
            try
            {
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create("http://" + host + ":8001/api/v2/");
                req.Method = "GET";
                req.Timeout = ProbeTimeoutMs;
                req.ReadWriteTimeout = ProbeTimeoutMs;
                req.UserAgent = "MileTo/0.9.5";
                req.Proxy = null;
                using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
                using (StreamReader reader = new StreamReader(resp.GetResponseStream()))
                {
                    string body = reader.ReadToEnd();
                    bool samsung = body.IndexOf("Samsung", StringComparison.OrdinalIgnoreCase) >= 0 || body.IndexOf("Tizen", StringComparison.OrdinalIgnoreCase) >= 0 || body.IndexOf("\"TokenAuthSupport\"", StringComparison.OrdinalIgnoreCase) >= 0;
                    if (!samsung) return false;
                    MatchModel(body, out detail);
                    return true;
                }
            }
            catch { return false; }
        }

        /// <summary>
        /// Text scan rather than a JSON parse: finds the modelName key, the next colon and the next
        /// pair of quotes, and keeps 1 to 80 trimmed characters as "model X"; any failure leaves
        /// detail empty.
        /// </summary>
        private static void MatchModel(string body, out string detail)
        {
            detail = "";
            try
            {
                int nameIndex = body.IndexOf("\"modelName\"", StringComparison.OrdinalIgnoreCase);
                if (nameIndex < 0) return;
                int colon = body.IndexOf(':', nameIndex);
                int start = colon >= 0 ? body.IndexOf('"', colon + 1) : -1;
                int end = start >= 0 ? body.IndexOf('"', start + 1) : -1;
                if (start >= 0 && end > start)
                {
                    string model = body.Substring(start + 1, end - start - 1).Trim();
                    if (model.Length > 0 && model.Length <= 80) detail = "model " + model;
                }
            }
            catch { }
        }

        /// <summary>
        /// Reads one byte at a time so that no byte after the header is taken from the stream;
        /// stops at CRLFCRLF, at end of stream or at maxBytes.
        /// </summary>
        private static string ReadHttpHeader(NetworkStream stream, int maxBytes)
        {
            MemoryStream ms = new MemoryStream();
            int matched = 0;
            while (ms.Length < maxBytes)
            {
                int next = stream.ReadByte();
                if (next < 0) break;
                byte b = (byte)next;
                ms.WriteByte(b);
                // matched counts how much of CR LF CR LF has been seen in a row. A mismatching CR
                // restarts at 1 rather than 0, so "\r\r\n\r\n" still ends correctly.
                if ((matched == 0 && b == 13) || (matched == 1 && b == 10) || (matched == 2 && b == 13) || (matched == 3 && b == 10))
                {
                    matched++;
                    if (matched == 4) break;
                }
                else matched = b == 13 ? 1 : 0;
            }
            return Encoding.ASCII.GetString(ms.ToArray());
        }

        private static void SendRemoteKey(NetworkStream stream, string key)
        {
            // Wraps the key name in the remote-control JSON command, which is sent as one text
            // frame.
            string command = "{\"method\":\"ms.remote.control\",\"params\":{\"Cmd\":\"Click\",\"DataOfCmd\":\"" + key + "\",\"Option\":\"false\",\"TypeOfRemote\":\"SendRemoteKey\"}}";
            SendMaskedTextFrame(stream, Encoding.UTF8.GetBytes(command));
        }

        /// <summary>
        /// Builds one final, unfragmented WebSocket text frame. Client frames must be masked, so a
        /// fresh random 4-byte mask is written after the length and each payload byte is XORed with
        /// mask[i % 4].
        /// </summary>
        private static void SendMaskedTextFrame(NetworkStream stream, byte[] payload)
        {
            if (payload == null) payload = new byte[0];
            byte[] mask = new byte[4];
            using (RNGCryptoServiceProvider rng = new RNGCryptoServiceProvider()) { rng.GetBytes(mask); }
            using (MemoryStream ms = new MemoryStream())
            {
                // FIN bit plus opcode 1 (text).
                ms.WriteByte(0x81);
                if (payload.Length <= 125)
                {
                    // Lengths up to 125 fit in the 7-bit field, with 0x80 setting the mask bit.
                    ms.WriteByte((byte)(0x80 | payload.Length));
                }
                else if (payload.Length <= 65535)
                {
                    // 0x80 | 126: the next two bytes carry the length big-endian, so 300 is
                    // written as 0x01 0x2C.
                    ms.WriteByte(0xfe);
                    ms.WriteByte((byte)((payload.Length >> 8) & 0xff));
                    ms.WriteByte((byte)(payload.Length & 0xff));
                }
                else
                {
                    // Payloads above 65535 bytes would need the 8-byte length form; this method
                    // throws for them instead.
                    throw new InvalidOperationException("WebSocket payload too large.");
                }
                ms.Write(mask, 0, mask.Length);
                for (int i = 0; i < payload.Length; i++) ms.WriteByte((byte)(payload[i] ^ mask[i % 4]));
                byte[] frame = ms.ToArray();
                stream.Write(frame, 0, frame.Length);
                stream.Flush();
            }
        }

        /// <summary>
        /// Only a literal IPv4 address passes; hostnames and IPv6 return false, so TrySoftRecover
        /// stops before any network call.
        /// </summary>
        private static bool LooksLikeIpv4(string value)
        {
            IPAddress parsed;
            return IPAddress.TryParse(value, out parsed) && parsed.AddressFamily == AddressFamily.InterNetwork;
        }
    }

}
