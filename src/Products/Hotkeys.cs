/*
 * Answers custom chat commands from a list saved as JSON, seeding a few defaults when no file can
 * be used. OnChat parses the first word and finds the first enabled command whose trigger or alias
 * matches. It then checks rank and a per-command cooldown under Gate, fills the response template,
 * replies and can play a sound. A {count} in the response bumps a saved counter and writes the
 * file on each use. Apply swaps in a list from the UI, carrying last-used times over by id.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;

namespace Loadout.Products
{
    public sealed class HotCommand
    {
        public string id;                 // unique per command
        public string trigger = "!new";   // the word someone types
        public string response = "";      // what the bot posts; {user} {target} {message} {count}
        public bool enabled = true;
        /// <summary>
        /// Shared by all users: one use starts the wait for everyone.
        /// </summary>
        public int cooldownSeconds = 5;
        public string permission = "everyone"; // everyone | sub | vip | mod | broadcaster
        /// <summary>
        /// Saved with the config; incremented only when the response contains {count}.
        /// </summary>
        public long count;                // for {count}
        public List<string> aliases = new List<string>(); // alternate triggers (e.g. !discord, !dc, !social)
        public string sound = "";         // optional sound to play when it fires
        public int volume = 80;           // 0-100, used when a sound is set
        /// <summary>
        /// Not saved, so cooldowns reset on restart.
        /// </summary>
        [JsonIgnore] public DateTime lastUsedUtc = DateTime.MinValue;
    }
    public sealed class HotkeysConfig
    {
        public List<HotCommand> commands = new List<HotCommand>();
    }

    public static class Hotkeys
    {
        private static readonly object Gate = new object();
        /// <summary>
        /// Single live config guarded by Gate; Config returns this same instance.
        /// </summary>
        private static HotkeysConfig _cfg;

        private static string ConfigPath { get { return Paths.File("hotkeys.json"); } }

        public static HotkeysConfig Config { get { EnsureLoaded(); return _cfg; } }

        private static void EnsureLoaded()
        {
            lock (Gate)
            {
                if (_cfg != null) return;
                // A file that fails to load is first kept as hotkeys.json.bad, so saving the seed
                // commands can't lose it; if even the copy fails, the load throws and is retried.
                try { if (File.Exists(ConfigPath)) _cfg = JsonConvert.DeserializeObject<HotkeysConfig>(File.ReadAllText(ConfigPath)); }
                catch { File.Copy(ConfigPath, ConfigPath + ".bad", true); }
                // Seeded commands stay in memory only until something calls Save.
                if (_cfg == null) _cfg = Seed();
                foreach (var c in _cfg.commands) if (string.IsNullOrEmpty(c.id)) c.id = Guid.NewGuid().ToString("N");
            }
        }

        /// <summary>
        /// Five starter commands; only !so needs mod, and its {target} falls back to the sender
        /// when no name follows.
        /// </summary>
        private static HotkeysConfig Seed()
        {
            return new HotkeysConfig
            {
                commands = new List<HotCommand>
                {
                    Cmd("!discord", "Join the Discord: https://discord.gg/your-invite", "everyone"),
                    Cmd("!socials", "Follow @yourname everywhere: https://your.link", "everyone"),
                    Cmd("!tip", "Support the stream here: https://your.tip.link", "everyone"),
                    Cmd("!youtube", "Catch the VODs/clips: https://youtube.com/@yourchannel", "everyone"),
                    Cmd("!so", "Go check out @{target} — they're awesome! twitch.tv/{target}", "mod"),
                }
            };
        }
        /// <summary>
        /// Each call makes a new GUID, so seeded commands never share an id.
        /// </summary>
        internal static HotCommand Cmd(string t, string r, string perm = "everyone")
        { return new HotCommand { id = Guid.NewGuid().ToString("N"), trigger = t, response = r, permission = perm }; }

        public static void Save() { lock (Gate) File.WriteAllText(ConfigPath, JsonConvert.SerializeObject(_cfg, Formatting.Indented)); }

        /// <summary>Replaces the config from the UI while preserving per-command last-used time.</summary>
        public static void Apply(HotkeysConfig incoming)
        {
            EnsureLoaded();
            lock (Gate)
            {
                // ToDictionary throws on a duplicate id, so this relies on the current ids being
                // distinct; commands new to the list start with no cooldown.
                var last = _cfg.commands.ToDictionary(c => c.id, c => c.lastUsedUtc);
                _cfg = incoming ?? new HotkeysConfig();
                foreach (var c in _cfg.commands)
                {
                    if (string.IsNullOrEmpty(c.id)) c.id = Guid.NewGuid().ToString("N");
                    if (last.TryGetValue(c.id, out var t)) c.lastUsedUtc = t;
                }
            }
            Save();
        }

        /// <summary>Handles one chat message.</summary>
        public static void OnChat(Cph cph, ChatMsg m)
        {
            if (m.IsEmpty) return;
            EnsureLoaded();
            var msg = m.Message.Trim();
            // Runs of spaces are dropped. Example: "!so  @Alice hi" gives word "!so", target
            // "Alice" and message "@Alice hi".
            var parts = msg.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 0 || !parts[0].StartsWith("!")) return;
            string word = parts[0].ToLowerInvariant();
            string target = parts.Length > 1 ? parts[1].TrimStart('@') : "";   // "" when no argument
            string rest = parts.Length > 1 ? string.Join(" ", parts.Skip(1)) : "";

            HotCommand cmd;
            lock (Gate)
            {
                // The first enabled match in list order wins; triggers and aliases are compared
                // ignoring case, and a null alias is treated as empty.
                cmd = _cfg.commands.FirstOrDefault(c => c.enabled && (
                    c.trigger.ToLowerInvariant() == word
                    || (c.aliases != null && c.aliases.Any(a => (a ?? "").ToLowerInvariant() == word))));
            }
            if (cmd == null) 
            {
                // helpful: !commands lists triggers
                if (word == "!commands")
                {
                    // Lists enabled triggers only, not aliases; reached only when no command
                    // answers to "!commands" itself.
                    string list; lock (Gate) list = string.Join(" ", _cfg.commands.Where(c => c.enabled).Select(c => c.trigger));
                    cph.Reply(m.Platform, "Commands: " + list);
                }
                return;
            }
            // Rank is checked before the cooldown, so users without the rank don't use up the
            // cooldown.
            if (m.Rank() < NeedRank(cmd.permission)) return;

            lock (Gate)
            {
                // Check and stamp share one lock, so two quick messages can't both pass.
                if ((DateTime.UtcNow - cmd.lastUsedUtc).TotalSeconds < cmd.cooldownSeconds) return;
                cmd.lastUsedUtc = DateTime.UtcNow;
            }
            string who = string.IsNullOrEmpty(m.Display) ? m.User : m.Display;
            long count = cmd.count;
            // The file is rewritten on each counted use so the count survives restarts; uses
            // without {count} leave the file alone.
            if (cmd.response.Contains("{count}")) { lock (Gate) { count = ++cmd.count; } Save(); }
            // Placeholders are replaced in this order, and a missing target becomes the sender's
            // name.
            string text = cmd.response
                .Replace("{user}", who)
                .Replace("{target}", string.IsNullOrEmpty(target) ? who : target)
                .Replace("{message}", rest)
                .Replace("{count}", count.ToString());
            cph.Reply(m.Platform, text);
            // optional sound set on the command
            if (!string.IsNullOrWhiteSpace(cmd.sound))
            {
                // Volume 0–100 is clamped and scaled to 0–1; playback errors are ignored.
                try { cph.PlaySound(cmd.sound, Math.Max(0, Math.Min(100, cmd.volume)) / 100f); } catch { }
            }
        }

        /// <summary>
        /// A null permission counts as everyone, and unknown text also needs rank 0.
        /// </summary>
        private static int NeedRank(string perm)
        {
            switch ((perm ?? "everyone").ToLowerInvariant())
            {
                case "broadcaster": return 4; case "mod": return 3; case "vip": return 2; case "sub": return 1; default: return 0;
            }
        }
    }
}
