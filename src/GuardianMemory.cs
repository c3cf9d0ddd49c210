/*
 * Persists network-guardian knowledge: per-device domain intelligence, individual traffic events
 * and block/undo actions. It goes to a SQLite database reached through winsqlite3.dll, with a
 * tab-separated journal as a backup. GuardianMemory opens a fresh connection for every operation,
 * and after the first SQLite failure it flips SqliteAvailable off so later writes go to the
 * journal. BlockHistory records each block batch so the latest one can be reversed through
 * DomainRules, and mirrors it into GuardianMemory. DeviceProfileStore keeps per-IP settings in its
 * own TSV file, rewriting the whole file on each save.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;

namespace MileTo
{
    /// <summary>
    /// Each public write tries SQLite first and falls back to the journal file. Once
    /// SqliteAvailable is false it is never set back to true for the life of the instance, so a
    /// single transient error sends all later writes to the journal.
    /// </summary>
    public class GuardianMemory
    {
        private readonly string dbPath;
        private readonly string fallbackPath;
        public bool SqliteAvailable { get; private set; }
        /// <summary>
        /// Reports which store is currently receiving writes; it can change from "SQLite" to
        /// "Fallback journal" at runtime after a failed call.
        /// </summary>
        public string BackendName
        {
            get
            {
                if (SqliteAvailable) return "SQLite";
                return "Fallback journal";
            }
        }

        public GuardianMemory()
        {
            dbPath = Path.Combine(ConfigStore.BaseDir, "guardian_memory.sqlite");
            fallbackPath = Path.Combine(ConfigStore.BaseDir, "guardian_memory_fallback.tsv");
            // Table creation must succeed before anything else touches the database. Compaction
            // runs only after that, and its errors are ignored so a bad trim never stops
            // construction.
            SqliteAvailable = InitializeSqlite();
            if (SqliteAvailable)
            {
                try { CompactStorage(); } catch { }
            }
        }

        /// <summary>
        /// Opens the database file (creating it if absent) and ensures all three tables exist. It
        /// returns false on any open or DDL failure, and the handle is closed either way because
        /// every later call reopens its own connection.
        /// </summary>
        private bool InitializeSqlite()
        {
            IntPtr db = IntPtr.Zero;
            try
            {
                int rc = sqlite3_open(dbPath, out db);
                if (rc != 0 || db == IntPtr.Zero) return false;
                // The composite primary key means one row per domain per device, which is what
                // lets SaveDomain's insert-then-update act as an upsert.
                Exec(db, "CREATE TABLE IF NOT EXISTS domains (domain TEXT NOT NULL,device TEXT NOT NULL,first_seen TEXT,last_seen TEXT,classification TEXT,confidence INTEGER,times_seen INTEGER,times_seen_during_ads INTEGER,normal_seen INTEGER,blocked INTEGER,reason TEXT,source TEXT,PRIMARY KEY(domain,device));");
                Exec(db, "CREATE TABLE IF NOT EXISTS events (id INTEGER PRIMARY KEY AUTOINCREMENT,ts TEXT,device TEXT,domain TEXT,classification TEXT,action TEXT,confidence INTEGER,source TEXT);");
                Exec(db, "CREATE TABLE IF NOT EXISTS actions (id INTEGER PRIMARY KEY AUTOINCREMENT,ts TEXT,action TEXT,device TEXT,domains TEXT,reason TEXT);");
                return true;
            }
            catch
            {
                return false;
            }
            finally
            {
                if (db != IntPtr.Zero) { try { sqlite3_close(db); } catch { } }
            }
        }

        [DllImport("winsqlite3.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        private static extern int sqlite3_open([MarshalAs(UnmanagedType.LPUTF8Str)] string filename, out IntPtr db);

        [DllImport("winsqlite3.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        private static extern int sqlite3_exec(IntPtr db, string sql, SQLiteCallback callback, IntPtr arg, out IntPtr errmsg);

        [DllImport("winsqlite3.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int sqlite3_close(IntPtr db);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate int SQLiteCallback(IntPtr arg, int argc, IntPtr argv, IntPtr colNames);

        /// <summary>
        /// Builds a single-quoted SQL string literal by doubling embedded quotes, so O'Neil becomes
        /// 'O''Neil'. Null is written as the empty literal ''.
        /// </summary>
        private static string Q(string value)
        {
            if (value == null) value = "";
            return "'" + value.Replace("'", "''") + "'";
        }

        /// <summary>
        /// Runs SQL with no row callback and turns any nonzero SQLite result code into an
        /// exception, which callers catch to switch to the fallback journal.
        /// </summary>
        private static void Exec(IntPtr db, string sql)
        {
            IntPtr err;
            int rc = sqlite3_exec(db, sql, null, IntPtr.Zero, out err);
            if (rc != 0) throw new InvalidOperationException("SQLite error " + rc);
        }

        /// <summary>
        /// Gives the action its own short-lived connection and always closes it, even when the
        /// action throws, so no handle outlives a single public call.
        /// </summary>
        private void WithDb(Action<IntPtr> action)
        {
            IntPtr db = IntPtr.Zero;
            int rc = sqlite3_open(dbPath, out db);
            if (rc != 0 || db == IntPtr.Zero) throw new InvalidOperationException("SQLite open failed.");
            try { action(db); }
            finally { try { sqlite3_close(db); } catch { } }
        }

        public void SaveDomain(DomainIntel d, string reason, string source)
        {
            if (d == null) return;
            if (SqliteAvailable)
            {
                try
                {
                    // Both statements run on the same connection. INSERT OR IGNORE creates the row
                    // only the first time a domain/device pair is seen, and the UPDATE then
                    // overwrites every column except first_seen, so the original first-seen time
                    // is kept.
                    WithDb(delegate(IntPtr db)
                    {
                        Exec(db, "INSERT OR IGNORE INTO domains (domain,device,first_seen,last_seen,classification,confidence,times_seen,times_seen_during_ads,normal_seen,blocked,reason,source) VALUES (" + Q(d.Domain) + "," + Q(d.Device) + "," + Q(d.FirstSeen.ToString("o")) + "," + Q(d.LastSeen.ToString("o")) + "," + Q(d.Classification) + "," + d.Confidence + "," + d.Seen + "," + d.AdHits + "," + d.NormalHits + "," + (d.AutoBlocked ? 1 : 0) + "," + Q(reason) + "," + Q(source) + ");");
                        Exec(db, "UPDATE domains SET last_seen=" + Q(d.LastSeen.ToString("o")) + ",classification=" + Q(d.Classification) + ",confidence=" + d.Confidence + ",times_seen=" + d.Seen + ",times_seen_during_ads=" + d.AdHits + ",normal_seen=" + d.NormalHits + ",blocked=" + (d.AutoBlocked ? 1 : 0) + ",reason=" + Q(reason) + ",source=" + Q(source) + " WHERE domain=" + Q(d.Domain) + " AND device=" + Q(d.Device) + ";");
                    });
                    return;
                }
                catch { SqliteAvailable = false; }
            }
            // Journal record fields in order: DOMAIN, last-seen, device, domain, classification,
            // confidence, seen, ad hits, normal hits, blocked flag, reason, source. SearchDomains
            // relies on device at index 2, domain at 3, classification at 4 and confidence at 5.
            AppendFallback("DOMAIN\t" + d.LastSeen.ToString("o") + "\t" + d.Device + "\t" + d.Domain + "\t" + d.Classification + "\t" + d.Confidence + "\t" + d.Seen + "\t" + d.AdHits + "\t" + d.NormalHits + "\t" + (d.AutoBlocked ? "1" : "0") + "\t" + reason + "\t" + source);
        }

        public void SaveEvent(TrafficEvent e, string device)
        {
            if (e == null) return;
            // Events whose domain is the "(DNS response)" placeholder are dropped before reaching
            // either store.
            if (e.Domain == "(DNS response)") return; // DNS responses are not indexed
            if (SqliteAvailable)
            {
                try
                {
                    WithDb(delegate(IntPtr db)
                    {
                        Exec(db, "INSERT INTO events (ts,device,domain,classification,action,confidence,source) VALUES (" + Q(e.Time.ToString("o")) + "," + Q(device) + "," + Q(e.Domain) + "," + Q(e.Classification) + "," + Q(e.Action) + "," + e.Confidence + "," + Q(e.Source) + ");");
                        // Keeps only the newest 50000 events by id. The inner SELECT skips the
                        // 50000 highest ids and LIMIT -1 means no upper bound, so with 50003 rows
                        // the three lowest ids are deleted.
                        Exec(db, "DELETE FROM events WHERE id IN (SELECT id FROM events ORDER BY id DESC LIMIT -1 OFFSET 50000);");
                    });
                    return;
                }
                catch { SqliteAvailable = false; }
            }
            AppendFallback("EVENT\t" + e.Time.ToString("o") + "\t" + device + "\t" + e.Domain + "\t" + e.Classification + "\t" + e.Action + "\t" + e.Confidence + "\t" + e.Source);
        }

        /// <summary>
        /// Reads every stored domain for one device into DomainIntel objects. It returns an empty
        /// list when SQLite is unavailable, because the journal is not consulted here.
        /// </summary>
        public List<DomainIntel> LoadDomains(string device)
        {
            List<DomainIntel> result = new List<DomainIntel>();
            if (!SqliteAvailable) return result;
            try
            {
                WithDb(delegate(IntPtr db)
                {
                    // SQLite calls this once per result row with argv holding one C string per
                    // selected column. The indexes follow the SELECT list order below, so changing
                    // that column list means changing these indexes too.
                    SQLiteCallback cb = delegate(IntPtr arg, int argc, IntPtr argv, IntPtr colNames)
                    {
                        try
                        {
                            DomainIntel d = new DomainIntel();
                            d.Domain = ReadColumn(argv, 0);
                            d.Device = ReadColumn(argv, 1);
                            d.Classification = ReadColumn(argv, 2);
                            int tmp;
                            // Unparsable or empty numeric and date columns leave the DomainIntel
                            // defaults in place instead of failing the row. A row that throws is
                            // skipped, and returning 0 tells SQLite to continue.
                            if (int.TryParse(ReadColumn(argv, 3), out tmp)) d.Confidence = tmp;
                            if (int.TryParse(ReadColumn(argv, 4), out tmp)) d.Seen = tmp;
                            if (int.TryParse(ReadColumn(argv, 5), out tmp)) d.AdHits = tmp;
                            if (int.TryParse(ReadColumn(argv, 6), out tmp)) d.NormalHits = tmp;
                            if (int.TryParse(ReadColumn(argv, 7), out tmp)) d.AutoBlocked = (tmp != 0);
                            DateTime dt;
                            if (DateTime.TryParse(ReadColumn(argv, 8), out dt)) d.FirstSeen = dt;
                            if (DateTime.TryParse(ReadColumn(argv, 9), out dt)) d.LastSeen = dt;
                            result.Add(d);
                        }
                        catch { }
                        return 0;
                    };
                    IntPtr err;
                    int rc = sqlite3_exec(db, "SELECT domain,device,classification,confidence,times_seen,times_seen_during_ads,normal_seen,blocked,first_seen,last_seen FROM domains WHERE device=" + Q(device) + ";", cb, IntPtr.Zero, out err);
                    if (rc != 0) throw new InvalidOperationException("SQLite query failed " + rc);
                });
            }
            catch { SqliteAvailable = false; }
            return result;
        }

        /// <summary>
        /// Reads the pointer for column index from the argv array, which is spaced IntPtr.Size
        /// apart. A SQL NULL column or any read error yields an empty string.
        /// </summary>
        private static string ReadColumn(IntPtr argv, int index)
        {
            try
            {
                IntPtr p = Marshal.ReadIntPtr(argv, index * IntPtr.Size);
                if (p == IntPtr.Zero) return "";
                return Marshal.PtrToStringAnsi(p) ?? "";
            }
            catch { return ""; }
        }

        /// <summary>
        /// Trims each table to a fixed cap: 50000 newest events, 5000 newest actions, and 25000
        /// domains with the greatest last_seen text. If the file still exceeds 64 MiB afterwards,
        /// it runs VACUUM on a separate connection.
        /// </summary>
        public void CompactStorage()
        {
            if (!SqliteAvailable) return;
            try
            {
                WithDb(delegate(IntPtr db)
                {
                    Exec(db, "DELETE FROM events WHERE id IN (SELECT id FROM events ORDER BY id DESC LIMIT -1 OFFSET 50000);");
                    Exec(db, "DELETE FROM actions WHERE id IN (SELECT id FROM actions ORDER BY id DESC LIMIT -1 OFFSET 5000);");
                    // domains has no integer id, so rowid is used to pick the surplus rows.
                    // Ordering is by the stored last_seen text written with the "o" format.
                    Exec(db, "DELETE FROM domains WHERE rowid IN (SELECT rowid FROM domains ORDER BY last_seen DESC LIMIT -1 OFFSET 25000);");
                    Exec(db, "PRAGMA optimize;");
                });
                FileInfo fi = new FileInfo(dbPath);
                if (fi.Exists && fi.Length > 64L * 1024L * 1024L)
                {
                    WithDb(delegate(IntPtr db) { Exec(db, "VACUUM;"); });
                }
            }
            catch { }
        }

        /// <summary>
        /// Case-insensitive substring search over domain names, newest first. An empty or null
        /// query matches everything.
        /// </summary>
        public List<DomainIntel> SearchDomains(string query, int limit)
        {
            List<DomainIntel> result = new List<DomainIntel>();
            string q = (query ?? "").Trim().ToLowerInvariant();
            // Limit is clamped into 1..500, with nonpositive values meaning 100. For example 0
            // becomes 100 and 1000 becomes 500, and the result is spliced into the SQL as a
            // number.
            if (limit <= 0) limit = 100;
            if (limit > 500) limit = 500;
            if (SqliteAvailable)
            {
                try
                {
                    WithDb(delegate(IntPtr db)
                    {
                        SQLiteCallback cb = delegate(IntPtr arg, int argc, IntPtr argv, IntPtr colNames)
                        {
                            try
                            {
                                DomainIntel d = new DomainIntel();
                                d.Domain = ReadColumn(argv, 0);
                                d.Device = ReadColumn(argv, 1);
                                d.Classification = ReadColumn(argv, 2);
                                int tmp;
                                if (int.TryParse(ReadColumn(argv, 3), out tmp)) d.Confidence = tmp;
                                if (int.TryParse(ReadColumn(argv, 4), out tmp)) d.AutoBlocked = (tmp != 0);
                                DateTime dt;
                                if (DateTime.TryParse(ReadColumn(argv, 5), out dt)) d.LastSeen = dt;
                                result.Add(d);
                            }
                            catch { }
                            return 0;
                        };
                        // The lowercased query is wrapped in % wildcards and quoted. Because q is
                        // already lowercased and lower(domain) is used, a search for "Ads" matches
                        // "ads.example".
                        string filter = q.Length == 0 ? "" : " WHERE lower(domain) LIKE " + Q("%" + q + "%");
                        IntPtr err;
                        int rc = sqlite3_exec(db, "SELECT domain,device,classification,confidence,blocked,last_seen FROM domains" + filter + " ORDER BY last_seen DESC LIMIT " + limit + ";", cb, IntPtr.Zero, out err);
                        if (rc != 0) throw new InvalidOperationException("SQLite search failed " + rc);
                    });
                    return result;
                }
                catch { SqliteAvailable = false; }
            }

            // Journal search: scans DOMAIN records oldest-first and does not merge repeats. A
            // domain saved three times can therefore appear three times, and LastSeen is left at
            // its default because the timestamp field is not parsed.
            try
            {
                if (File.Exists(fallbackPath))
                {
                    foreach (string line in File.ReadLines(fallbackPath))
                    {
                        if (!line.StartsWith("DOMAIN\t", StringComparison.Ordinal)) continue;
                        string[] p = line.Split('\t');
                        // Records with fewer than six tab-separated fields lack a confidence
                        // column and are skipped, so the p.Length checks below always pass for
                        // lines that reach them.
                        if (p.Length < 6) continue;
                        string domain = p[3];
                        if (q.Length > 0 && domain.IndexOf(q, StringComparison.OrdinalIgnoreCase) < 0) continue;
                        DomainIntel d = new DomainIntel();
                        d.Domain = domain;
                        d.Device = p.Length > 2 ? p[2] : "";
                        d.Classification = p.Length > 4 ? p[4] : "OTHER";
                        int conf;
                        if (p.Length > 5 && int.TryParse(p[5], out conf)) d.Confidence = conf;
                        result.Add(d);
                        if (result.Count >= limit) break;
                    }
                }
            }
            catch { }
            return result;
        }

        /// <summary>
        /// Stores one action with all affected domains joined by "|" into a single column. A null
        /// domains sequence is stored as an empty string, and the actions table is then trimmed to
        /// its 5000 newest rows.
        /// </summary>
        public void SaveAction(string action, string device, IEnumerable<string> domains, string reason)
        {
            string joined = "";
            if (domains != null) joined = string.Join("|", new List<string>(domains).ToArray());
            if (SqliteAvailable)
            {
                try
                {
                    WithDb(delegate(IntPtr db)
                    {
                        Exec(db, "INSERT INTO actions (ts,action,device,domains,reason) VALUES (" + Q(DateTime.Now.ToString("o")) + "," + Q(action) + "," + Q(device) + "," + Q(joined) + "," + Q(reason) + ");");
                        Exec(db, "DELETE FROM actions WHERE id IN (SELECT id FROM actions ORDER BY id DESC LIMIT -1 OFFSET 5000);");
                    });
                    return;
                }
                catch { SqliteAvailable = false; }
            }
            AppendFallback("ACTION\t" + DateTime.Now.ToString("o") + "\t" + action + "\t" + device + "\t" + joined + "\t" + reason);
        }

        /// <summary>
        /// Newlines inside values become spaces so every record occupies exactly one journal line.
        /// Write errors are swallowed, so journal output is best-effort.
        /// </summary>
        private void AppendFallback(string line)
        {
            try { File.AppendAllText(fallbackPath, line.Replace("\r", " ").Replace("\n", " ") + Environment.NewLine); }
            catch { }
        }
    }

    /// <summary>
    /// Tracks only the most recent block batch for undo: each Record overwrites the undo file, so
    /// UndoLast can reverse just the latest batch, and only once.
    /// </summary>
    public class BlockHistory
    {
        private readonly DomainRules rules;
        private readonly GuardianMemory memory;
        private readonly string lastPath;
        private readonly string historyPath;
        /// <summary>
        /// Filled by UndoLast with the cleaned domains it unblocked, so callers can show what was
        /// reversed. It is cleared at the start of each undo call.
        /// </summary>
        public readonly List<string> LastUndone = new List<string>();

        public BlockHistory(DomainRules domainRules, GuardianMemory memoryStore)
        {
            rules = domainRules;
            memory = memoryStore;
            lastPath = Path.Combine(ConfigStore.BaseDir, "undo_last_block.txt");
            historyPath = Path.Combine(ConfigStore.BaseDir, "block_history.log");
        }

        /// <summary>
        /// Empty or null domain lists are ignored entirely. File writes are best-effort, but the
        /// action is still sent to GuardianMemory even if they fail.
        /// </summary>
        public void Record(string action, string device, IList<string> domains, string reason)
        {
            if (domains == null || domains.Count == 0) return;
            try
            {
                // Overwrites, not appends, the undo file with one domain per line, discarding any
                // earlier batch.
                File.WriteAllLines(lastPath, new List<string>(domains).ToArray());
                File.AppendAllText(historyPath, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " | " + action + " | " + device + " | " + reason + " | " + string.Join(",", new List<string>(domains).ToArray()) + Environment.NewLine);
            }
            catch { }
            if (memory != null) memory.SaveAction(action, device, domains, reason);
        }

        /// <summary>
        /// Returns how many domains were unblocked, and 0 when there is nothing to undo. Lines that
        /// clean to empty are skipped and not counted.
        /// </summary>
        public int UndoLast(string device)
        {
            LastUndone.Clear();
            if (!File.Exists(lastPath)) return 0;
            int removed = 0;
            List<string> done = new List<string>();
            try
            {
                string[] lines = File.ReadAllLines(lastPath);
                foreach (string raw in lines)
                {
                    string d = rules.Clean(raw);
                    if (d.Length == 0) continue;
                    rules.RemoveBlock(d);
                    done.Add(d);
                    LastUndone.Add(d);
                    removed++;
                }
                // Deleting the undo file after the loop makes a second UndoLast return 0. If an
                // exception stops the loop early, the file stays and the count covers only the
                // domains processed so far.
                File.Delete(lastPath);
                File.AppendAllText(historyPath, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " | UNDO | " + device + " | count=" + removed + Environment.NewLine);
            }
            catch { }
            // Only the domains actually reached are recorded, and no action is saved when none
            // were.
            if (memory != null && done.Count > 0) memory.SaveAction("UNDO", device, done, "Undo last block action");
            return removed;
        }
    }

    /// <summary>
    /// Per-device settings keyed by IP. A new profile starts with Mode "NORMAL" and Autonomy
    /// "BALANCED".
    /// </summary>
    public class DeviceProfile
    {
        public string Ip = "";
        public string Name = "";
        public string Mode = "NORMAL";
        public string Autonomy = "BALANCED";
    }

    /// <summary>
    /// Each line holds IP, name, mode and autonomy, separated by tabs. Every call rereads the file,
    /// so there is no in-memory cache to keep in sync.
    /// </summary>
    public class DeviceProfileStore
    {
        private readonly string path;
        public DeviceProfileStore()
        {
            path = Path.Combine(ConfigStore.BaseDir, "device_profiles.tsv");
        }

        /// <summary>
        /// Read-modify-write: loads every profile, replaces the one with the same IP (compared
        /// case-insensitively), and rewrites the whole file. Profiles with a blank IP are ignored.
        /// </summary>
        public void Save(DeviceProfile p)
        {
            if (p == null || string.IsNullOrWhiteSpace(p.Ip)) return;
            Dictionary<string, DeviceProfile> all = LoadAll();
            all[p.Ip] = p;
            List<string> lines = new List<string>();
            foreach (DeviceProfile v in all.Values)
            {
                lines.Add(v.Ip + "\t" + Clean(v.Name) + "\t" + Clean(v.Mode) + "\t" + Clean(v.Autonomy));
            }
            try { File.WriteAllLines(path, lines.ToArray()); } catch { }
        }

        public DeviceProfile Get(string ip)
        {
            Dictionary<string, DeviceProfile> all = LoadAll();
            DeviceProfile p;
            // A null ip is looked up as the empty key. It returns null when no matching line
            // exists.
            if (all.TryGetValue(ip ?? "", out p)) return p;
            return null;
        }

        public Dictionary<string, DeviceProfile> LoadAll()
        {
            // When the file lists the same IP twice, the later line wins. Lines with fewer than
            // four tab-separated fields are skipped.
            Dictionary<string, DeviceProfile> d = new Dictionary<string, DeviceProfile>(StringComparer.OrdinalIgnoreCase);
            if (!File.Exists(path)) return d;
            try
            {
                foreach (string line in File.ReadAllLines(path))
                {
                    string[] p = line.Split('\t');
                    if (p.Length < 4) continue;
                    DeviceProfile dp = new DeviceProfile();
                    dp.Ip = p[0]; dp.Name = p[1]; dp.Mode = p[2]; dp.Autonomy = p[3];
                    d[dp.Ip] = dp;
                }
            }
            catch { }
            return d;
        }

        /// <summary>
        /// Turns tabs and line breaks into spaces so a name cannot split a record into extra fields
        /// or lines. Null becomes an empty string.
        /// </summary>
        private static string Clean(string s)
        {
            return (s ?? "").Replace("\t", " ").Replace("\r", " ").Replace("\n", " ");
        }
    }
}
