/*
 * Tests the program's persistence stores: domain memory with its SQLite backend and fallback
 * journal, block-history undo, per-IP device profiles and advertiser rules. Each test runs against
 * the temporary directory that the TempDirTest base exposes as Dir. Several tests open a second
 * store instance to confirm that data reached storage rather than staying in memory.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace MileTo.Tests
{
    public class StoreTests : TempDirTest
    {
        /// <summary>
        /// Fixes the hit counts, flags and timestamps so that only the domain, device and
        /// confidence differ between the test's records.
        /// </summary>
        private static DomainIntel Intel(string domain, string device, int confidence)
        {
            return new DomainIntel { Domain = domain, Device = device, Classification = "SUSPECT", Confidence = confidence, Seen = 3, AdHits = 2, NormalHits = 1, AutoBlocked = true, FirstSeen = DateTime.Now.AddHours(-1), LastSeen = DateTime.Now };
        }

        [Fact]
        public void MemoryKeepsDomainsPerDeviceAndSearchesThem()
        {
            GuardianMemory memory = new GuardianMemory();
            Assert.Equal("SQLite", memory.BackendName);
            // Both saves share a domain and device, and the assertions expect a single row with
            // confidence 88, so a later save replaces the earlier one; the apostrophe in the
            // domain must survive saving and search.
            memory.SaveDomain(Intel("o'brien-ads.example", "Den TV", 70), "observe", "test");
            memory.SaveDomain(Intel("o'brien-ads.example", "Den TV", 88), "observe", "test");
            memory.SaveDomain(Intel("cdn.example.net", "Phone", 40), "observe", "test");
            List<DomainIntel> loaded = memory.LoadDomains("Den TV");
            Assert.Single(loaded);
            Assert.Equal(88, loaded[0].Confidence);
            Assert.Equal(2, loaded[0].AdHits);
            Assert.True(loaded[0].AutoBlocked);
            // Search ignores case, since "BRIEN" finds "o'brien". The second argument caps the
            // results (10 returns both rows, 1 returns one), but a limit of 0 still returns the
            // match.
            Assert.Single(memory.SearchDomains("BRIEN", 0));
            Assert.Equal(2, memory.SearchDomains("", 10).Count);
            Assert.Single(memory.SearchDomains("", 1));
        }

        [Fact]
        public void MemoryFallsBackToTheJournalWhenSqliteCannotOpen()
        {
            // A directory at the database path keeps SQLite from opening, which forces the journal
            // backend.
            Directory.CreateDirectory(Path.Combine(Dir, "guardian_memory.sqlite"));
            GuardianMemory memory = new GuardianMemory();
            Assert.Equal("Fallback journal", memory.BackendName);
            memory.SaveDomain(Intel("cdn.example.net", "Den TV", 40), "observe", "test");
            memory.SaveEvent(new TrafficEvent { Domain = "(DNS response)" }, "Den TV");
            memory.SaveAction("BLOCK", "Den TV", new[] { "cdn.example.net" }, "test");
            // With the journal backend, LoadDomains returns nothing while SearchDomains still
            // finds the saved row. The journal records actions but not the DNS-response event.
            Assert.Empty(memory.LoadDomains("Den TV"));
            Assert.Equal(40, memory.SearchDomains("cdn", 10)[0].Confidence);
            string journal = File.ReadAllText(Path.Combine(Dir, "guardian_memory_fallback.tsv"));
            Assert.Contains("ACTION\t", journal);
            Assert.DoesNotContain("DNS response", journal);
        }

        [Fact]
        public void UndoTakesBackOnlyTheLastBlock()
        {
            DomainRules rules = new DomainRules();
            BlockHistory history = new BlockHistory(rules, new GuardianMemory());
            rules.AddBlock("first.example");
            history.Record("BLOCK", "Den TV", new List<string> { "first.example" }, "test");
            rules.AddBlock("second.example");
            rules.AddBlock("third.example");
            // The mixed case and trailing dot here come back in LastUndone as lowercase with no
            // dot.
            history.Record("BLOCK", "Den TV", new List<string> { "second.example", "Third.Example." }, "test");
            // Undo removes only the domains from the latest record. A second call finds nothing,
            // returns 0 and clears LastUndone.
            Assert.Equal(2, history.UndoLast("Den TV"));
            Assert.Equal(new[] { "second.example", "third.example" }, history.LastUndone);
            Assert.True(rules.IsCustomBlocked("first.example"));
            Assert.False(rules.IsCustomBlocked("second.example") || rules.IsCustomBlocked("third.example"));
            Assert.Equal(0, history.UndoLast("Den TV"));
            Assert.Empty(history.LastUndone);
        }

        [Fact]
        public void ProfilesAreKeptPerIp()
        {
            DeviceProfileStore store = new DeviceProfileStore();
            store.Save(new DeviceProfile { Ip = "10.0.0.20", Name = "Old", Mode = "NORMAL", Autonomy = "BALANCED" });
            // A second save for the same IP replaces the first, and the tab in the name comes back
            // as a space. The blank-IP profile is not kept, so two remain, and Get(null) yields
            // null.
            store.Save(new DeviceProfile { Ip = "10.0.0.20", Name = "Den\tTV", Mode = "HARDCORE", Autonomy = "AGGRESSIVE" });
            store.Save(new DeviceProfile { Ip = "10.0.0.21", Name = "Phone" });
            store.Save(new DeviceProfile { Ip = " " });
            DeviceProfile p = new DeviceProfileStore().Get("10.0.0.20");
            Assert.Equal("Den TV", p.Name);
            Assert.Equal("HARDCORE", p.Mode);
            Assert.Equal("AGGRESSIVE", p.Autonomy);
            Assert.Equal(2, store.LoadAll().Count);
            Assert.Null(store.Get(null));
        }

        [Fact]
        public void AdvertiserRuleBlocksItsDomainsAndTheirSubdomains()
        {
            AdvertiserRuleStore store = new AdvertiserRuleStore();
            // Entries that aren't valid domains are dropped, yet the rule with none left still
            // counts. "x.ai" is blocked via the rule name. Matching covers subdomains but not the
            // parent "partner.com" or the look-alike "notx.ai".
            store.Add("Grok / x.ai", new[] { "Ads.Partner.com.", "not a domain", "single" });
            store.Add("Nothing valid", new[] { "bad_name" });
            AdvertiserRuleStore reloaded = new AdvertiserRuleStore();
            Assert.Equal(2, reloaded.Count);
            Assert.True(reloaded.IsBlocked("cdn.ads.partner.com"));
            Assert.True(reloaded.IsBlocked("x.ai"));
            Assert.False(reloaded.IsBlocked("partner.com"));
            Assert.False(reloaded.IsBlocked("notx.ai"));
        }
    }
}
