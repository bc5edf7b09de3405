/*
 * Checks that PostNow sends a cast on each listed platform and then plays its sound. It also
 * checks that Apply keeps the last send time of a cast whose id matches, leaving a new cast at
 * MinValue. A last check has a chat message let a due timed cast go out.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Loadout.Products;
using Xunit;
using static Loadout.Tests.RecordingCph;

namespace Loadout.Tests
{
    public class AutoCastTests
    {
        [Fact]
        public void PostNowPostsOnEachPlatformAndApplyKeepsLastSent()
        {
            AutoCast.Apply(new AutoCastConfig { casts = new List<Cast> { new Cast { id = "c1", message = "Hydrate!", platforms = new[] { "twitch", "kick" }, sound = "ding.wav", volume = 50 } } });
            var cph = new RecordingCph();
            AutoCast.PostNow(cph, "c1");
            // Volume 50 reaches PlaySound as 0.5.
            Assert.Equal(new[] { "twitch: Hydrate!", "kick: Hydrate!", "sound ding.wav 0.5" }, cph.Calls);

            DateTime sent = AutoCast.Config.casts[0].lastSentUtc;
            AutoCast.Apply(new AutoCastConfig { casts = new List<Cast> { new Cast { id = "c1", message = "Drink water" }, new Cast() } });
            Assert.Equal(sent, AutoCast.Config.casts[0].lastSentUtc);
            Assert.Equal(DateTime.MinValue, AutoCast.Config.casts[1].lastSentUtc);
        }

        [Fact]
        public void TimerPostsADueCast()
        {
            AutoCast.Apply(new AutoCastConfig { enabled = true, casts = new List<Cast> { new Cast { id = "t1", message = "Follow!", platforms = new[] { "youtube" }, intervalMinutes = 60 } } });
            var cph = new RecordingCph();
            AutoCast.OnChat(cph, Msg("kim", "hi"));
            // The post arrives off this thread, so this polls up to 60 times, every 500 ms, for 30
            // s at most.
            for (int i = 0; i < 60 && !cph.Has("youtube: Follow!"); i++) Thread.Sleep(500);
            Assert.Equal(new[] { "youtube: Follow!" }, cph.Calls);
        }
    }
}
