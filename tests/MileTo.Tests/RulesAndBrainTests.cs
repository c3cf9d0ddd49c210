/*
 * Tests DomainRules list matching and persistence, and GuardianBrain's scores and blocking
 * decisions. Every brain in a test shares that test's single DomainRules, so custom blocks and
 * allows added partway through also change what earlier brains decide. Hits feeds a brain its ad
 * observations before its normal ones. The autonomy and mode tests count how many hits are needed
 * before ShouldBlock turns true.
 */
using System;
using System.Collections.Generic;
using Xunit;

namespace MileTo.Tests
{
    public class DomainRulesTests : TempDirTest
    {
        [Fact]
        public void ListsCoverTheDomainAndItsSubdomainsOnly()
        {
            DomainRules rules = new DomainRules();
            Assert.True(rules.IsBuiltInAd("doubleclick.net"));
            // Input is trimmed, lower-cased and stripped of a trailing dot before matching, and a
            // subdomain at any depth matches.
            Assert.True(rules.IsBuiltInAd(" Stats.G.DoubleClick.NET. "));
            // Matching goes by whole labels: a name that only ends in the same letters, or holds
            // the domain in the middle, does not match.
            Assert.False(rules.IsBuiltInAd("notdoubleclick.net"));
            Assert.False(rules.IsBuiltInAd("doubleclick.net.example.com"));
            Assert.True(rules.IsProtectedContent("rr3---sn-abc.googlevideo.com"));
            Assert.True(rules.IsCriticalInfrastructure("time.google.com"));
            // IsSafeProtected covers both content hosts and critical infrastructure.
            Assert.True(rules.IsSafeProtected("rr3---sn-abc.googlevideo.com") && rules.IsSafeProtected("time.google.com"));
            // Null cleans to the empty string rather than throwing.
            Assert.Equal("", rules.Clean(null));
        }

        [Fact]
        public void HighAdNeedsAListAndNoProtectionOrAllow()
        {
            DomainRules rules = new DomainRules();
            Assert.True(rules.IsHighAd("ads.doubleclick.net"));
            Assert.False(rules.IsHighAd("media.example.com"));
            // A custom block makes the domain and its subdomains high.
            rules.AddBlock("media.example.com");
            Assert.True(rules.IsHighAd("cdn.media.example.com"));
            // Allowing the same domain takes it off the custom block list and cancels high.
            rules.AddAllow("media.example.com");
            Assert.False(rules.IsCustomBlocked("media.example.com"));
            Assert.False(rules.IsHighAd("media.example.com"));
            rules.AddBlock("r1.googlevideo.com");
            Assert.True(rules.IsCustomBlocked("r1.googlevideo.com"));
            // A custom block on protected content stays in the list but never counts as high.
            Assert.False(rules.IsHighAd("r1.googlevideo.com"));
            rules.AddAllow("doubleclick.net");
            // An allow on a parent overrides a built-in entry for its subdomain.
            Assert.False(rules.IsHighAd("ads.doubleclick.net"));
        }

        [Fact]
        public void CustomListsAreSavedAndRemoveBlockTakesOneOff()
        {
            DomainRules rules = new DomainRules();
            // Stored in cleaned form, so the later lookup in lower case without the dot finds it.
            rules.AddBlock("One.Example.");
            rules.AddBlock("two.example");
            rules.AddAllow("three.example");
            rules.RemoveBlock("two.example");
            // A second instance reads the lists back from BaseDir, showing each change was saved.
            DomainRules reloaded = new DomainRules();
            Assert.True(reloaded.IsCustomBlocked("one.example"));
            Assert.False(reloaded.IsCustomBlocked("two.example"));
            Assert.True(reloaded.IsAllowed("three.example"));
        }
    }

    public class GuardianBrainTests : TempDirTest
    {
        private readonly DomainRules rules;

        public GuardianBrainTests() { rules = new DomainRules(); }

        private GuardianBrain Brain(string mode, string autonomy)
        {
            // A null memory leaves the brain without persistence; Mode and Autonomy are set as
            // plain strings.
            GuardianBrain brain = new GuardianBrain(rules, null);
            brain.Mode = mode;
            brain.Autonomy = autonomy;
            return brain;
        }

        private static void Hits(GuardianBrain brain, string domain, int ad, int normal)
        {
            // All ad observations are made before the normal ones.
            for (int i = 0; i < ad; i++) brain.Observe(domain, true, "test");
            for (int i = 0; i < normal; i++) brain.Observe(domain, false, "test");
        }

        [Fact]
        public void LearnsPerDeviceAndLoadsItBack()
        {
            // One memory is shared by brains that differ only in DeviceName.
            GuardianMemory memory = new GuardianMemory();
            GuardianBrain brain = new GuardianBrain(rules, memory);
            brain.DeviceName = "Living room TV";
            Hits(brain, "cdn.adpartner.example", 3, 1);
            GuardianBrain restarted = new GuardianBrain(rules, memory);
            restarted.DeviceName = "Living room TV";
            // LoadPersisted picks up what the first brain recorded under the same device name.
            restarted.LoadPersisted();
            DomainIntel d = restarted.Get("cdn.adpartner.example");
            Assert.Equal(3, d.AdHits);
            Assert.Equal(1, d.NormalHits);
            // Three ad hits and one normal hit give confidence 90 and the AD / TRACKER class.
            Assert.Equal(90, d.Confidence);
            Assert.Equal("AD / TRACKER", d.Classification);
            Assert.True(restarted.ShouldBlock("cdn.adpartner.example"));
            GuardianBrain other = new GuardianBrain(rules, memory);
            other.DeviceName = "Phone";
            other.LoadPersisted();
            // A different device name starts from nothing.
            Assert.Equal(0, other.Get("cdn.adpartner.example").AdHits);
        }

        [Fact]
        public void ScoresComeFromRulesKeywordsAndHits()
        {
            GuardianBrain brain = Brain("NORMAL", "BALANCED");
            Assert.Equal("CONTENT", brain.Get("r1.googlevideo.com").Classification);
            Assert.Equal("CRITICAL / PROTECTED", brain.Get("time.google.com").Classification);
            Assert.Equal(100, brain.Get("doubleclick.net").Confidence);
            // A name with a telemetry word scores 70 and is classed TELEMETRY without any hits.
            Assert.Equal("TELEMETRY", brain.Get("metrics.example.com").Classification);
            Assert.Equal(70, brain.Get("metrics.example.com").Confidence);
            Assert.Equal("SUSPECT", brain.Get("ads.example.com").Classification);
            // An unlisted name with no such word starts at 22.
            Assert.Equal(22, brain.Get("plain.example.com").Confidence);
            Hits(brain, "plain.example.com", 0, 10);
            // Ten normal hits leave it at 22, so normal traffic does not lower a score.
            Assert.Equal(22, brain.Get("plain.example.com").Confidence);
            Assert.Equal("OTHER", brain.Get("plain.example.com").Classification);
        }

        [Fact]
        public void AutonomySetsHowMuchAdEvidenceBlocks()
        {
            GuardianBrain aggressive = Brain("NORMAL", "AGGRESSIVE"), balanced = Brain("NORMAL", "BALANCED"), conservative = Brain("NORMAL", "CONSERVATIVE");
            // One ad hit on an unlisted name is enough only under AGGRESSIVE.
            foreach (GuardianBrain b in new[] { aggressive, balanced, conservative }) Hits(b, "cdn.example.net", 1, 0);
            Assert.True(aggressive.ShouldBlock("cdn.example.net"));
            Assert.False(balanced.ShouldBlock("cdn.example.net"));
            // With a second hit BALANCED blocks; CONSERVATIVE needs the third, given afterwards.
            foreach (GuardianBrain b in new[] { balanced, conservative }) Hits(b, "cdn.example.net", 1, 0);
            Assert.True(balanced.ShouldBlock("cdn.example.net"));
            Assert.False(conservative.ShouldBlock("cdn.example.net"));
            Hits(conservative, "cdn.example.net", 1, 0);
            Assert.True(conservative.ShouldBlock("cdn.example.net"));
        }

        [Fact]
        public void ModesAndRulesDecideBeforeLearning()
        {
            GuardianBrain normal = Brain("NORMAL", "BALANCED"), privacy = Brain("PRIVACY", "BALANCED"), hardcore = Brain("HARDCORE", "BALANCED"), discovery = Brain("DISCOVERY", "AGGRESSIVE");
            // NORMAL does not block a telemetry name by its word alone; HARDCORE does, and blocks
            // an "ad." name too.
            Assert.False(normal.ShouldBlock("metrics.example.com"));
            Assert.True(hardcore.ShouldBlock("metrics.example.com"));
            Assert.True(hardcore.ShouldBlock("ad.example.com"));
            // download and blog contain the letters "ad" and "log" but stay unblocked in HARDCORE.
            Assert.False(hardcore.ShouldBlock("download.example.com") || hardcore.ShouldBlock("blog.example.com"));
            Assert.False(privacy.ShouldBlock("metrics.example.com"));
            // One ad hit is enough for PRIVACY to block telemetry, while NORMAL with the same hit
            // still lets it through.
            Hits(privacy, "metrics.example.com", 1, 0);
            Hits(normal, "metrics.example.com", 1, 0);
            Assert.True(privacy.ShouldBlock("metrics.example.com"));
            Assert.False(normal.ShouldBlock("metrics.example.com"));

            // This custom block is on the shared rules, so every brain in this test sees it.
            rules.AddBlock("ads.partner.example");
            Hits(discovery, "cdn.example.net", 5, 0);
            // DISCOVERY blocks neither built-in nor learned ads and reports OBSERVE for them, yet
            // a custom block still blocks.
            Assert.False(discovery.ShouldBlock("doubleclick.net"));
            Assert.False(discovery.ShouldBlock("cdn.example.net"));
            Assert.True(discovery.ShouldBlock("ads.partner.example"));
            Assert.Equal("OBSERVE", discovery.ActionFor("doubleclick.net"));

            // With learning disabled, the built-in list still blocks, but five ad hits on a
            // learned name do not.
            normal.Enabled = false;
            Hits(normal, "cdn.example.net", 5, 0);
            Assert.True(normal.ShouldBlock("doubleclick.net"));
            Assert.False(normal.ShouldBlock("cdn.example.net"));

            // After the parent is allowed, even HARDCORE lets the custom-blocked subdomain
            // through, and a custom block on a googlevideo host does not block either.
            rules.AddAllow("partner.example");
            rules.AddBlock("x.googlevideo.com");
            Assert.False(hardcore.ShouldBlock("ads.partner.example"));
            Assert.False(hardcore.ShouldBlock("x.googlevideo.com"));
        }

        [Fact]
        public void AutoBlockOnlyLearnedDomainsAndRollBackOnNormalTraffic()
        {
            GuardianBrain brain = Brain("NORMAL", "AGGRESSIVE");
            Hits(brain, "cdn.example.net", 1, 0);
            Hits(brain, "doubleclick.net", 1, 0);
            // A learned name qualifies for auto-block; a built-in one does not.
            Assert.True(brain.ShouldAutoBlock("cdn.example.net"));
            Assert.False(brain.ShouldAutoBlock("doubleclick.net"));
            brain.MarkAutoBlocked("cdn.example.net");
            Assert.Equal("AUTO BLOCKED", brain.Get("cdn.example.net").LastAction);
            // After one ad hit, five normal hits do not trigger a rollback; the sixth does.
            Hits(brain, "cdn.example.net", 0, 5);
            Assert.False(brain.ShouldAutoRollback("cdn.example.net"));
            Hits(brain, "cdn.example.net", 0, 1);
            Assert.True(brain.ShouldAutoRollback("cdn.example.net"));
            // Once rolled back, the domain is not offered for rollback again.
            brain.MarkRolledBack("cdn.example.net");
            Assert.False(brain.ShouldAutoRollback("cdn.example.net"));

            brain.MarkAutoBlocked("other.example.net");
            // A manual block after the auto block prevents rollback, even after twenty normal
            // hits.
            brain.MarkManualBlocked("other.example.net");
            Hits(brain, "other.example.net", 0, 20);
            Assert.False(brain.ShouldAutoRollback("other.example.net"));
        }

        [Fact]
        public void AdEvidenceMovesOneHitPerDomainInsideTheWindow()
        {
            GuardianBrain brain = Brain("NORMAL", "BALANCED");
            Hits(brain, "cdn.example.net", 0, 2);
            Hits(brain, "old.example.net", 0, 2);
            // Events before this cutoff are ignored.
            DateTime cutoff = DateTime.Now.AddSeconds(-30);
            List<TrafficEvent> events = new List<TrafficEvent>();
            // The same name twice, differing in case and trailing dot, plus the reply placeholder.
            foreach (string domain in new[] { "cdn.example.net", "CDN.example.net.", "(DNS response)" })
                events.Add(new TrafficEvent { Time = DateTime.Now, Domain = domain });
            events.Add(new TrafficEvent { Time = cutoff.AddSeconds(-1), Domain = "old.example.net" });
            brain.MarkAdEvidence(events, cutoff);
            // The two spellings count as one domain and one hit, taken from the normal count: two
            // normal hits become one ad hit and one normal hit.
            Assert.Equal(1, brain.Get("cdn.example.net").AdHits);
            Assert.Equal(1, brain.Get("cdn.example.net").NormalHits);
            Assert.Equal(0, brain.Get("old.example.net").AdHits);
            // The reply placeholder is never recorded.
            Assert.Equal(0, brain.Get("(DNS response)").Seen);
            // Marking evidence also opens an ad window that lasts more than ten seconds from now.
            Assert.True(brain.AdWindowUntil > DateTime.Now.AddSeconds(10));
        }
    }
}
