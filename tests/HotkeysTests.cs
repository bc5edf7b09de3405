/*
 * Checks Hotkeys' replies. Triggers and aliases match regardless of case, placeholders are filled
 * in and counters are saved. Rank and cooldown hold replies back, and the code recovers from an
 * unreadable hotkeys.json.
 */
using System.IO;
using System.Collections.Generic;
using System.Reflection;
using Loadout.Products;
using Xunit;
using static Loadout.Tests.RecordingCph;

namespace Loadout.Tests
{
    public class HotkeysTests
    {
        static HotCommand Cmd(string trigger, string response, string perm = "everyone", int cooldown = 0)
        {
            return new HotCommand { id = trigger, trigger = trigger, response = response, permission = perm, cooldownSeconds = cooldown };
        }

        [Fact]
        public void TriggersAndAliasesReplyWithPlaceholdersAndCount()
        {
            var hi = Cmd("!hi", "{user} greets {target}: {message}");
            hi.aliases.Add("!hey");
            Hotkeys.Apply(new HotkeysConfig { commands = new List<HotCommand> { hi, Cmd("!deaths", "Deaths: {count}") } });
            var cph = new RecordingCph();
            // As the expected replies show, the alias !hey matches as !HEY, {target} is Bo without
            // its @, and {message} is everything after the trigger; with no argument, {target}
            // falls back to the user and {message} is empty.
            Hotkeys.OnChat(cph, Msg("ann", "!HEY @Bo nice run"));
            Hotkeys.OnChat(cph, Msg("cal", "!hi"));
            Hotkeys.OnChat(cph, Msg("hal", "!deaths"));
            Hotkeys.OnChat(cph, Msg("hal", "!deaths"));
            // The list shows triggers in config order, without aliases.
            Hotkeys.OnChat(cph, Msg("ivy", "!commands"));
            Assert.Equal(new[] { "twitch: ann greets Bo: @Bo nice run", "twitch: cal greets cal: ",
                "twitch: Deaths: 1", "twitch: Deaths: 2", "twitch: Commands: !hi !deaths" }, cph.Calls);
            // The count of 2 is saved; the space after the colon is part of the match, as indented
            // JSON writes it.
            Assert.Contains("\"count\": 2", File.ReadAllText(Paths.File("hotkeys.json")));
        }

        [Fact]
        public void RankAndCooldownHoldReplies()
        {
            Hotkeys.Apply(new HotkeysConfig { commands = new List<HotCommand> { Cmd("!lurk", "{user} lurks", "vip"), Cmd("!once", "once", cooldown: 60) } });
            var cph = new RecordingCph();
            // A subscriber (rank 1) is below the VIP requirement and gets nothing, while rank 2
            // passes. The second !once falls within 60 s and is held back even for the
            // broadcaster.
            Hotkeys.OnChat(cph, Msg("dee", "!lurk", 1));
            Hotkeys.OnChat(cph, Msg("eve", "!lurk", 2));
            Hotkeys.OnChat(cph, Msg("fay", "!once"));
            Hotkeys.OnChat(cph, Msg("gus", "!once", 4));
            Assert.Equal(new[] { "twitch: eve lurks", "twitch: once" }, cph.Calls);
        }

        [Fact]
        public void UnreadableFileIsKeptWhenTheSeedIsSavedOverIt()
        {
            string broken = "{ \"commands\": [ { \"trigger\": \"!mine\" }, ";
            File.WriteAllText(Paths.File("hotkeys.json"), broken);
            // Clearing the cached config forces the next call to read the broken file.
            typeof(Hotkeys).GetField("_cfg", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
            var cph = new RecordingCph();
            Hotkeys.OnChat(cph, Msg("kim", "!discord"));
            // Per the asserts, the built-in commands answer, and saving them over the file keeps
            // the unreadable text, unchanged, in hotkeys.json.bad.
            Hotkeys.Apply(Hotkeys.Config);
            Assert.Equal(new[] { "twitch: Join the Discord: https://discord.gg/your-invite" }, cph.Calls);
            Assert.Equal(broken, File.ReadAllText(Paths.File("hotkeys.json.bad")));
        }
    }
}
