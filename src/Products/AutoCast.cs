/*
 * Posts timed chat messages ("casts") to their configured platforms, with the list saved as JSON.
 * EnsureRunning loads the config and starts a timer that calls Tick every 20 seconds. Tick picks
 * at most one due cast, stamps it under Gate and posts it outside the lock. OnChat only counts
 * chat lines, which Tick compares with each cast's mark to require activity between posts. Apply
 * and PostNow let the UI replace the list or send one cast immediately while keeping in-memory
 * timing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Newtonsoft.Json;

namespace Loadout.Products
{
    public sealed class Cast
    {
        /// <summary>
        /// Key that Apply and PostNow match on; EnsureLoaded and Apply assign a fresh GUID when it
        /// is empty.
        /// </summary>
        public string id;
        public string name = "New timer";
        public bool enabled = true;
        public string message = "";
        /// <summary>
        /// Minutes before the cast is due again; with a 20-second tick, a post can come up to about
        /// 20 seconds late.
        /// </summary>
        public double intervalMinutes = 15;
        public int minChatLines;                       // require this much chat activity since last post (0 = always)
        public string[] platforms = new[] { "twitch" };   // twitch, youtube, kick, trovo
        public string sound = "";                       // optional sound to play when it posts
        public int volume = 80;
        /// <summary>
        /// Not saved, so after a restart every enabled cast is due at once, subject to
        /// minChatLines.
        /// </summary>
        [JsonIgnore] public DateTime lastSentUtc = DateTime.MinValue;
        /// <summary>
        /// Chat-line counter value when this cast last posted on the timer.
        /// </summary>
        [JsonIgnore] public long lastPostLines;
    }
    public sealed class AutoCastConfig
    {
        public bool enabled;
        public List<Cast> casts = new List<Cast>();
    }

    public static class AutoCast
    {
        private static readonly object Gate = new object();
        private static AutoCastConfig _cfg;
        private static System.Threading.Timer _timer;
        private static Cph _cph;
        /// <summary>
        /// Chat messages seen since startup; read and written under Gate.
        /// </summary>
        private static long _chatLines;

        private static string ConfigPath { get { return Paths.File("autocast.json"); } }
        public static AutoCastConfig Config { get { EnsureLoaded(); return _cfg; } }

        private static void EnsureLoaded()
        {
            lock (Gate)
            {
                if (_cfg != null) return;
                try { if (File.Exists(ConfigPath)) _cfg = JsonConvert.DeserializeObject<AutoCastConfig>(File.ReadAllText(ConfigPath)); }
                catch { File.Copy(ConfigPath, ConfigPath + ".bad", true); }
                if (_cfg == null) _cfg = new AutoCastConfig();
                // Older entries without an id get one in memory; it reaches the file only on the
                // next Save.
                foreach (var c in _cfg.casts) if (string.IsNullOrEmpty(c.id)) c.id = Guid.NewGuid().ToString("N");
            }
        }
        public static void Save() { lock (Gate) File.WriteAllText(ConfigPath, JsonConvert.SerializeObject(_cfg, Newtonsoft.Json.Formatting.Indented)); }

        public static void EnsureRunning(Cph cph)
        {
            EnsureLoaded(); _cph = cph;
            // First tick after 8 seconds, then every 20; created only once.
            lock (Gate) { if (_timer == null) _timer = new System.Threading.Timer(_ => Tick(), null, TimeSpan.FromSeconds(8), TimeSpan.FromSeconds(20)); }
        }

        private static void Tick()
        {
            var cph = _cph; if (cph == null) return;
            try
            {
                Cast due = null;
                lock (Gate)
                {
                    if (_cfg == null || !_cfg.enabled) return;
                    // A cast is due when it is enabled, its text is not blank, its interval has
                    // passed and enough chat lines have arrived since its own last post. Example:
                    // minChatLines 10, a mark of 40 and a counter of 47 give 7 lines, so it waits.
                    // Of several due casts, the one sent longest ago goes first.
                    due = _cfg.casts
                        .Where(c => c.enabled && !string.IsNullOrWhiteSpace(c.message)
                                    && (DateTime.UtcNow - c.lastSentUtc).TotalMinutes >= c.intervalMinutes
                                    && (_chatLines - c.lastPostLines) >= c.minChatLines)
                        .OrderBy(c => c.lastSentUtc).FirstOrDefault();
                    // Stamped before posting, so if Post throws, the cast still waits a full
                    // interval instead of retrying every tick.
                    if (due != null) { due.lastSentUtc = DateTime.UtcNow; due.lastPostLines = _chatLines; }
                }
                if (due != null) Post(cph, due);
            }
            catch (Exception ex) { cph.LogError("[AutoCast] tick failed: " + ex.Message); }
        }

        private static void Post(Cph cph, Cast c)
        {
            // Platform names are matched ignoring case; unknown names are skipped.
            foreach (var p in c.platforms ?? new string[0])
            {
                switch ((p ?? "").ToLowerInvariant())
                {
                    case "twitch": cph.SendMessage(c.message, true); break;
                    case "youtube": cph.SendYouTubeMessage(c.message, true); break;
                    case "kick": cph.SendKickMessage(c.message, true); break;
                    case "trovo": cph.SendTrovoMessage(c.message, true); break;
                }
            }
            // Volume is clamped to 0–100 and scaled to 0–1, so 150 plays at 1.0; sound errors are
            // ignored so they can't stop the cast.
            if (!string.IsNullOrWhiteSpace(c.sound)) { try { cph.PlaySound(c.sound, Math.Max(0, Math.Min(100, c.volume)) / 100f); } catch { } }
        }

        /// <summary>
        /// Counts every message, empty ones included, and keeps the timer running.
        /// </summary>
        public static void OnChat(Cph cph, ChatMsg m)
        {
            EnsureRunning(cph);
            lock (Gate) _chatLines++;
        }

        /// <summary>Posts the given cast right now.</summary>
        public static void PostNow(Cph cph, string id)
        {
            EnsureLoaded();
            Cast c;
            lock (Gate) { c = _cfg.casts.FirstOrDefault(x => x.id == id); }
            // Only the send time is updated, so the interval restarts while the chat-line
            // requirement still measures from the last timed post.
            if (c != null) { Post(cph, c); lock (Gate) { c.lastSentUtc = DateTime.UtcNow; } }
        }

        /// <summary>Replaces config from the UI while preserving last-sent times and chat-line marks, assigning missing ids.</summary>
        public static void Apply(AutoCastConfig incoming)
        {
            EnsureLoaded();
            lock (Gate)
            {
                // ToDictionary throws on a duplicate id, so this relies on the current ids being
                // distinct. Casts whose ids are new keep MinValue and are due at once.
                var sent = _cfg.casts.ToDictionary(c => c.id, c => c.lastSentUtc);
                var lines = _cfg.casts.ToDictionary(c => c.id, c => c.lastPostLines);
                _cfg = incoming ?? new AutoCastConfig();
                foreach (var c in _cfg.casts)
                {
                    if (string.IsNullOrEmpty(c.id)) c.id = Guid.NewGuid().ToString("N");
                    if (sent.TryGetValue(c.id, out var t)) c.lastSentUtc = t;
                    if (lines.TryGetValue(c.id, out var l)) c.lastPostLines = l;
                }
            }
            Save();
        }
    }
}
