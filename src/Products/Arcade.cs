/*
 * Runs one chat mini-game at a time (trivia, unscramble, first-to-type or emote bingo), with its
 * settings saved as JSON. A five-second timer drives Tick. Tick ends rounds whose time is up and,
 * when an auto interval is set, starts a random game once both that interval and the post-game
 * cooldown have passed. OnChat lets ranked users start a game by command and checks every other
 * message against the current answer, paying the first match through Vault. All round state lives
 * in static fields guarded by Gate, and the timer exists only after EnsureRunning has been called.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Newtonsoft.Json;

namespace Loadout.Products
{
    /// <summary>
    /// One trivia item; StartGame stores its answer, and a chat message wins when it contains that
    /// answer anywhere, ignoring case, so "it's mars" wins for "Mars".
    /// </summary>
    public sealed class TriviaQ { public string question = ""; public string answer = ""; }
    /// <summary>
    /// Settings read by Arcade; Config hands out the one shared instance, so edits made through it
    /// are what Save writes.
    /// </summary>
    public sealed class ArcadeConfig
    {
        public bool enabled;
        public int autoIntervalMinutes;            // 0 = manual (!trivia / !scramble)
        /// <summary>
        /// Currency paid to each winner, shown with thousands separators in the broadcasts.
        /// </summary>
        public long payout = 100;
        /// <summary>
        /// Round length; StartGame raises anything under 10 to 10 seconds.
        /// </summary>
        public int roundSeconds = 45;
        /// <summary>
        /// Seconds after a round ends before another may start, for both command and automatic
        /// starts.
        /// </summary>
        public int cooldownSeconds = 120;
        /// <summary>
        /// Mapped by NeedRank: broadcaster 4, mod 3, vip 2, sub 1; any other text, such as
        /// "everyone", needs rank 0.
        /// </summary>
        public string starterPermission = "mod";
        // Saved lists replace the defaults below instead of adding to them.
        [JsonProperty(ObjectCreationHandling = ObjectCreationHandling.Replace)]
        public List<TriviaQ> trivia = new List<TriviaQ> {
            new TriviaQ{ question="What planet is known as the Red Planet?", answer="Mars" },
            new TriviaQ{ question="How many continents are there?", answer="7" },
            new TriviaQ{ question="What is the chemical symbol for gold?", answer="Au" } };
        [JsonProperty(ObjectCreationHandling = ObjectCreationHandling.Replace)]
        public List<string> words = new List<string> { "streamer", "keyboard", "victory", "pixel", "controller", "headset" };
        [JsonProperty(ObjectCreationHandling = ObjectCreationHandling.Replace)]
        public List<string> typePhrases = new List<string> { "pog champ", "let's go", "gg ez", "first try" };
        [JsonProperty(ObjectCreationHandling = ObjectCreationHandling.Replace)]
        public List<string> bingoEmotes = new List<string> { "PogChamp", "LUL", "Kappa" };
    }

    public static class Arcade
    {
        /// <summary>
        /// Guards the config and every round field below; StartGame expects its caller to hold it.
        /// </summary>
        private static readonly object Gate = new object();
        private static readonly Random Rng = new Random();
        private static ArcadeConfig _cfg;
        /// <summary>
        /// Created once by EnsureRunning and never replaced.
        /// </summary>
        private static System.Threading.Timer _timer;
        /// <summary>
        /// Latest Cph passed to EnsureRunning; Tick uses it and does nothing while it is null.
        /// </summary>
        private static Cph _cph;
        /// <summary>
        /// Both start at MinValue, so neither the interval nor the cooldown holds back the first
        /// game.
        /// </summary>
        private static DateTime _lastGameEndUtc = DateTime.MinValue, _lastAutoUtc = DateTime.MinValue;
        private static bool _active;
        /// <summary>
        /// Type and expected answer of the current or last round; the answer is still read after
        /// the round closes, for the win and time-up messages.
        /// </summary>
        private static string _gameType, _answer;
        /// <summary>
        /// Compared only on the five-second tick, so a round can run up to about five seconds past
        /// this time.
        /// </summary>
        private static DateTime _roundEndUtc;

        private static string ConfigPath { get { return Paths.File("arcade.json"); } }
        public static ArcadeConfig Config { get { EnsureLoaded(); return _cfg; } }

        private static void EnsureLoaded()
        {
            lock (Gate)
            {
                if (_cfg != null) return;
                // A missing or malformed file falls back to defaults; one that fails to load is
                // first copied to arcade.json.bad, so a later save can't lose it, and if even the
                // copy fails the load throws and is tried again on the next call.
                try { if (File.Exists(ConfigPath)) _cfg = JsonConvert.DeserializeObject<ArcadeConfig>(File.ReadAllText(ConfigPath)); }
                catch { File.Copy(ConfigPath, ConfigPath + ".bad", true); }
                // Also covers a file that deserializes to null, such as one holding just "null".
                if (_cfg == null) _cfg = new ArcadeConfig();
            }
        }
        /// <summary>
        /// Serializes the live config under Gate, so a concurrent ApplyConfig can't swap it
        /// mid-write.
        /// </summary>
        public static void Save() { lock (Gate) File.WriteAllText(ConfigPath, JsonConvert.SerializeObject(_cfg, Formatting.Indented)); }
        /// <summary>
        /// Loads first, so a file that fails to load is copied to .bad before Save overwrites it; a
        /// null argument resets everything to defaults.
        /// </summary>
        public static void ApplyConfig(ArcadeConfig c) { EnsureLoaded(); lock (Gate) _cfg = c ?? new ArcadeConfig(); Save(); }

        /// <summary>
        /// Called on every chat message: the config loads once, the latest cph replaces the stored
        /// one, and the timer is created only on the first call, ticking every five seconds after a
        /// five-second delay.
        /// </summary>
        public static void EnsureRunning(Cph cph)
        {
            EnsureLoaded(); _cph = cph;
            lock (Gate) { if (_timer == null) _timer = new System.Threading.Timer(_ => Tick(), null, TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(5)); }
        }

        /// <summary>
        /// Random isn't thread-safe and is drawn from both timer and chat threads, so each draw
        /// locks it; returns 0 to n-1.
        /// </summary>
        private static int Roll(int n) { lock (Rng) return Rng.Next(n); }

        /// <summary>
        /// Runs on a timer thread and does at most one thing per tick: it either ends an expired
        /// round or starts an automatic one. Every exception is swallowed, so none escapes the
        /// timer callback.
        /// </summary>
        private static void Tick()
        {
            var cph = _cph; if (cph == null) return;
            try
            {
                lock (Gate)
                {
                    // Expiry is checked before auto-start, so a finished round gets its time-up
                    // message first and the cooldown counts from that moment.
                    if (_active && DateTime.UtcNow > _roundEndUtc)
                    {
                        _active = false; _lastGameEndUtc = DateTime.UtcNow;
                        cph.Broadcast("⏰ Time's up! The answer was: " + _answer);
                    }
                    else if (!_active && _cfg.enabled && _cfg.autoIntervalMinutes > 0)
                    {
                        // Example: with interval 10 and cooldown 120, a last automatic game 11
                        // minutes ago and a round that ended 60 seconds ago, this waits about one
                        // more minute.
                        if ((DateTime.UtcNow - _lastAutoUtc).TotalMinutes >= _cfg.autoIntervalMinutes
                            && (DateTime.UtcNow - _lastGameEndUtc).TotalSeconds >= _cfg.cooldownSeconds)
                        {
                            // Stamped before StartGame, so the interval counts from the start of
                            // an automatic game, not from its end.
                            _lastAutoUtc = DateTime.UtcNow;
                            StartGame(cph, RandomType());
                        }
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Each of the four types is equally likely.
        /// </summary>
        private static string RandomType() { var t = new[] { "trivia", "scramble", "type", "bingo" }; return t[Roll(t.Length)]; }

        public static void OnChat(Cph cph, ChatMsg m)
        {
            if (m.IsEmpty) return;
            // Runs even while the arcade is disabled, so the timer already exists when it is
            // switched on.
            EnsureRunning(cph);
            if (!_cfg.enabled) return;
            string msg = m.Message.Trim();
            if (msg.StartsWith("!"))
            {
                // Only the first space-separated word counts as the command, so "!Trivia now"
                // starts trivia.
                string cmd = msg.Split(' ')[0].ToLowerInvariant();
                string type = cmd == "!trivia" ? "trivia" : cmd == "!scramble" ? "scramble" : cmd == "!type" ? "type" : cmd == "!bingo" ? "bingo" : null;
                if (type != null)
                {
                    // Users below the rank get no reply, and their command is not checked as an
                    // answer either.
                    if (m.Rank() < NeedRank(_cfg.starterPermission)) return;
                    lock (Gate)
                    {
                        // The active and cooldown checks and the start all happen under one lock,
                        // so two racing commands can't both start a round.
                        if (_active) { cph.Reply(m.Platform, "A game is already running!"); return; }
                        if ((DateTime.UtcNow - _lastGameEndUtc).TotalSeconds < _cfg.cooldownSeconds) { cph.Reply(m.Platform, "Games are on cooldown."); return; }
                        StartGame(cph, type);
                    }
                    return;
                }
            }
            // answer check
            bool won = false; string gameType = null;
            // A message starting with ! that isn't one of the four game commands still reaches
            // this check. The round closes under Gate, so only the first matching message wins;
            // payout and broadcast run outside the lock.
            lock (Gate)
            {
                if (_active && MatchesAnswer(msg)) { won = true; gameType = _gameType; _active = false; _lastGameEndUtc = DateTime.UtcNow; }
            }
            if (won)
            {
                // The last argument tags the payout with the game type, e.g. "arcade:scramble".
                Vault.Award(cph, m.User, m.Display, _cfg.payout, "arcade:" + gameType);
                string who = string.IsNullOrEmpty(m.Display) ? m.User : m.Display;
                cph.Broadcast(string.Format("🎉 @{0} wins {1:N0} {2}! (answer: {3})", who, _cfg.payout, Vault.Config.currencyName, _answer));
            }
        }

        /// <summary>
        /// Trivia and bingo accept the answer anywhere in the message. Scramble and type need the
        /// whole trimmed message to equal it, ignoring case, so "pixel!" does not win a pixel
        /// scramble.
        /// </summary>
        private static bool MatchesAnswer(string msg)
        {
            string norm = msg.ToLowerInvariant();
            switch (_gameType)
            {
                case "trivia": return norm.Contains(_answer.ToLowerInvariant());
                case "bingo": return norm.Contains(_answer.ToLowerInvariant());
                default: return norm == _answer.ToLowerInvariant();
            }
        }

        /// <summary>
        /// Both callers hold Gate. Sets the round fields and broadcasts the prompt; an empty list
        /// falls back to one built-in item, so each of the four types still gets an answer.
        /// </summary>
        private static void StartGame(Cph cph, string type)
        {
            _gameType = type; _active = true;
            // Example: roundSeconds 5 gives a 10-second round, while 45 stays 45.
            _roundEndUtc = DateTime.UtcNow.AddSeconds(Math.Max(10, _cfg.roundSeconds));
            switch (type)
            {
                case "trivia":
                    var q = _cfg.trivia.Count > 0 ? _cfg.trivia[Roll(_cfg.trivia.Count)] : new TriviaQ { question = "2 + 2 = ?", answer = "4" };
                    _answer = q.answer;
                    cph.Broadcast("🧠 Trivia: " + q.question + " — first correct answer wins " + _cfg.payout.ToString("N0") + "!");
                    break;
                case "scramble":
                    string word = _cfg.words.Count > 0 ? _cfg.words[Roll(_cfg.words.Count)] : "stream";
                    _answer = word;
                    cph.Broadcast("🔤 Unscramble: " + Scramble(word) + " — type the word to win " + _cfg.payout.ToString("N0") + "!");
                    break;
                case "type":
                    string phrase = _cfg.typePhrases.Count > 0 ? _cfg.typePhrases[Roll(_cfg.typePhrases.Count)] : "go go go";
                    _answer = phrase;
                    cph.Broadcast("⌨️ First to type: \"" + phrase + "\" wins " + _cfg.payout.ToString("N0") + "!");
                    break;
                case "bingo":
                    string em = _cfg.bingoEmotes.Count > 0 ? _cfg.bingoEmotes[Roll(_cfg.bingoEmotes.Count)] : "PogChamp";
                    _answer = em;
                    cph.Broadcast("🎯 First to post " + em + " wins " + _cfg.payout.ToString("N0") + "!");
                    break;
                default: return;
            }
        }

        /// <summary>
        /// Fisher–Yates shuffle, retried up to eight times until the result differs from the word
        /// ignoring case; if every try matches, the word is reversed instead. Empty and one-letter
        /// words come back unchanged.
        /// </summary>
        private static string Scramble(string w)
        {
            if (w.Length < 2) return w;
            for (int attempt = 0; attempt < 8; attempt++)
            {
                var chars = w.ToCharArray();
                for (int i = chars.Length - 1; i > 0; i--) { int j = Roll(i + 1); char t = chars[i]; chars[i] = chars[j]; chars[j] = t; }
                string s = new string(chars);
                if (!s.Equals(w, StringComparison.OrdinalIgnoreCase)) return s;
            }
            return new string(w.Reverse().ToArray());
        }

        /// <summary>
        /// A null permission counts as mod; unknown text maps to 0, letting anyone start games.
        /// </summary>
        private static int NeedRank(string perm)
        {
            switch ((perm ?? "mod").ToLowerInvariant())
            {
                case "broadcaster": return 4; case "mod": return 3; case "vip": return 2; case "sub": return 1; default: return 0;
            }
        }
    }
}
