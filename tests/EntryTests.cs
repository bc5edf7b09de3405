/*
 * Drives the products through Entry. One pair of chat messages should reach both Hotkeys and
 * Sentinel, and page messages should save a config to disk and post a cast.
 */
using System.Collections.Generic;
using System.IO;
using Loadout.Products;
using Loadout.Ui;
using Xunit;
using static Loadout.Tests.RecordingCph;

namespace Loadout.Tests
{
    public class EntryTests
    {
        [Fact]
        public void ChatReachesTheProducts()
        {
            var s = new SentinelConfig { enabled = true };
            s.banned.enabled = true; s.banned.words.Add("newtfeet");
            Sentinel.Apply(s);
            Hotkeys.Apply(new HotkeysConfig { commands = new List<HotCommand> { new HotCommand { trigger = "!ping", response = "pong {user}" } } });
            var cph = new RecordingCph();
            Entry.OnChat(cph, Msg("lou", "!ping"));
            Entry.OnChat(cph, Msg("lou", "newtfeet"));
            Assert.True(cph.Has("twitch: pong lou"));
            // The rule's timeout was left at its default, hence 600.
            Assert.True(cph.Has("timeout twitch lou 600 Blocked word"));
        }

        [Fact]
        public void PageMessagesSaveConfigAndPostCasts()
        {
            var cph = new RecordingCph();
            using (var w = new LoadoutWindow("Loadout", "", null))
            {
                Entry.OnPageMessage(cph, "{\"type\":\"save\",\"product\":\"autocast\",\"config\":{\"casts\":[{\"id\":\"w1\",\"message\":\"From the page\",\"platforms\":[\"trovo\"]}]}}", w);
                Assert.Contains("From the page", File.ReadAllText(Paths.File("autocast.json")));
                // postNow finds w1 by id in the config just saved and posts only on trovo, the one
                // platform listed.
                Entry.OnPageMessage(cph, "{\"type\":\"postNow\",\"id\":\"w1\"}", w);
            }
            // The state posted after the save goes to the window, not the host, so only the cast
            // is recorded.
            Assert.Equal(new[] { "trovo: From the page" }, cph.Calls);
        }
    }
}
