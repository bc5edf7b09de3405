/*
 * Exercises Sentinel's moderation: blocked words with a moderator exemption, !permit and allowed
 * link domains, caps and symbol counting, !nuke on past and later messages, escalation by offense
 * count, and blocked user names. Each test applies a fresh config.
 */
using System.Collections.Generic;
using Loadout.Products;
using Newtonsoft.Json;
using Xunit;
using static Loadout.Tests.RecordingCph;

namespace Loadout.Tests
{
    public class SentinelTests
    {
        /// <summary>
        /// This recorder is shared and never cleared, so the tests that use it check single calls
        /// with Has rather than whole lists.
        /// </summary>
        static readonly RecordingCph Cph = new RecordingCph();

        static SentinelConfig Banned(string word)
        {
            var c = new SentinelConfig { enabled = true };
            c.banned.enabled = true; c.banned.words.Add(word); c.banned.timeoutSeconds = 30;
            return c;
        }

        [Fact]
        public void BlockedWordDeletesAndTimesOutButModeratorsAreExempt()
        {
            Sentinel.Apply(Banned("frogspawn"));
            var m = Msg("walt", "you frogspawn");
            // The word inside a longer message is enough: the message is deleted and the user is
            // timed out for the rule's 30 s.
            Sentinel.OnChat(Cph, m);
            Assert.True(Cph.Has("delete twitch " + m.MessageId));
            Assert.True(Cph.Has("timeout twitch walt 30 Blocked word"));

            var cph = new RecordingCph();
            // A moderator gets no action, even though RuleBase has exemption switches only for
            // VIPs and subscribers.
            Sentinel.OnChat(cph, Msg("modmia", "frogspawn", 3));
            Assert.Empty(cph.Calls);
        }

        [Fact]
        public void PermitAndAllowedDomainsLetOnlyTheirLinksThrough()
        {
            var c = new SentinelConfig { enabled = true };
            c.links.enabled = true; c.links.action = "delete"; c.links.allowedDomains.Add("youtube.com");
            Sentinel.Apply(c);
            var cph = new RecordingCph();
            Sentinel.OnChat(cph, Msg("modmo", "!permit @Pat", 3));
            Assert.Equal(new[] { "twitch: @@Pat you may post a link (120s)." }, cph.Calls);

            // Pat's permit covers the lower-cased name. A bare domain without a scheme counts as a
            // link, a www subdomain of an allowed domain passes, and one unlisted domain among
            // allowed ones is enough to delete. The action is delete, so no timeout follows.
            Sentinel.OnChat(cph, Msg("pat", "see https://clips.example.com"));
            var other = Msg("quinn", "see example.gg");
            Sentinel.OnChat(cph, other);
            Sentinel.OnChat(cph, Msg("quinn", "https://www.youtube.com/watch?v=1"));
            var mixed = Msg("quinn", "youtube.com/live and example.gg");
            Sentinel.OnChat(cph, mixed);
            Assert.Equal(new[] { "twitch: @@Pat you may post a link (120s).", "delete twitch " + other.MessageId, "delete twitch " + mixed.MessageId }, cph.Calls);
        }

        [Fact]
        public void CapsAndSymbolRulesPassMessagesWithNothingToCount()
        {
            var c = new SentinelConfig { enabled = true };
            // A zero minimum length lets every message be checked. "2024" and " " have no letters
            // or symbols to count and pass, while "WOW" is all capitals, above the 70% limit, and
            // gets the default 600 s timeout.
            c.caps.enabled = true; c.caps.minLength = 0; c.symbols.enabled = true; c.symbols.minLength = 0;
            Sentinel.Apply(c);
            var cph = new RecordingCph();
            Sentinel.OnChat(cph, Msg("tam", "2024"));
            Sentinel.OnChat(cph, Msg("tam", " "));
            var loud = Msg("tam", "WOW");
            Sentinel.OnChat(cph, loud);
            Assert.Equal(new[] { "delete twitch " + loud.MessageId, "timeout twitch tam 600 Excessive caps" }, cph.Calls);
        }

        [Fact]
        public void NukeDeletesRecentMatchesAndTimesOutNewOnes()
        {
            Sentinel.Apply(new SentinelConfig { enabled = true, nukeTimeoutSeconds = 90 });
            var old = Msg("rita", "Cheap Viewers here");
            // This goes through the shared recorder, so only Sentinel's memory of the message
            // matters; the nuke matches it regardless of case and needs no rule enabled.
            Sentinel.OnChat(Cph, old);
            var cph = new RecordingCph();
            Sentinel.OnChat(cph, Msg("modmax", "!nuke cheap viewers", 3));
            Assert.True(cph.Has("delete twitch " + old.MessageId));

            Sentinel.OnChat(cph, Msg("sam", "more cheap viewers"));
            Assert.True(cph.Has("timeout twitch sam 90 Nuked phrase"));
        }

        [Fact]
        public void EscalationClimbsTheLadder()
        {
            var c = Banned("toadstool");
            c.escalation.enabled = true;
            // Through JSON, as sentinel.json and the settings page hand it in.
            Sentinel.Apply(JsonConvert.DeserializeObject<SentinelConfig>(JsonConvert.SerializeObject(c)));
            var cph = new RecordingCph();
            var m = new List<ChatMsg>();
            // The rule's 30 s is not used. Offense 1 only deletes, offenses 2 and 3 delete and
            // time out for 60 and 600 s, and offenses 4 and beyond ban without a delete; the
            // offense number joins the reason from the second one on.
            for (int i = 0; i < 5; i++) { m.Add(Msg("ursa", "toadstool")); Sentinel.OnChat(cph, m[i]); }
            Assert.Equal(new List<string> {
                "delete twitch " + m[0].MessageId,
                "delete twitch " + m[1].MessageId, "timeout twitch ursa 60 Blocked word (offense 2)",
                "delete twitch " + m[2].MessageId, "timeout twitch ursa 600 Blocked word (offense 3)",
                "ban twitch ursa Blocked word (offense 4)", "ban twitch ursa Blocked word (offense 5)" }, cph.Calls);
        }

        [Fact]
        public void BlockedUsernameIsBanned()
        {
            var c = new SentinelConfig { enabled = true };
            c.blockedUsernames.enabled = true; c.blockedUsernames.patterns.Add("^hoss_bot\\d+$");
            Sentinel.Apply(c);
            var cph = new RecordingCph();
            // The pattern is tried against the user name, and the ban comes without a delete.
            Sentinel.OnChat(cph, Msg("hoss_bot42", "hello"));
            Assert.Equal(new[] { "ban twitch hoss_bot42 Blocked username" }, cph.Calls);
        }
    }
}
