using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using Newtonsoft.Json;

namespace Loadout.Products
{
    public sealed class VaultConfig
    {
        public bool enabled;
        public int bonusTikTokLike;
        public int bonusTikTokShare;
        public string currencyName = "points";
        public int perMessage = 1; public int messageCooldownSeconds = 20;
        public int perMinute = 5; public int activeWindowMinutes = 10;
        public int bonusFollow = 50, bonusSub = 200, bonusCheerPer100Bits = 100, bonusRaidPerViewer = 2;
        public int minBet = 10, maxBet = 100000, gambleWinPercent = 48, gameCooldownSeconds = 5;
        public int dailyBonus = 100, dailyCooldownHours = 24, duelTimeoutSeconds = 60;
        /// <summary>
        /// The Replace setting makes a saved rank list take the place of these four defaults when
        /// loading, instead of being added after them.
        /// </summary>
        [JsonProperty(ObjectCreationHandling = ObjectCreationHandling.Replace)]
        public List<Rank> ranks = new List<Rank> { new Rank { name = "Newcomer", minutes = 0 }, new Rank { name = "Regular", minutes = 300 }, new Rank { name = "Veteran", minutes = 1500 }, new Rank { name = "Legend", minutes = 6000 } };
        public List<Reward> rewards = new List<Reward>();
    }
    public sealed class Rank { public string name = "Viewer"; public int minutes; }
    public sealed class Reward { public string id; public string name = "Reward"; public long cost = 100; public string actionName = ""; }

    public sealed class UserPoints
    {
        public string name;
        public long amount;
        public long totalMinutes;
        public DateTime lastDailyUtc = DateTime.MinValue;
        /// <summary>
        /// These three ignored timestamps are not written to the file, so they start at
        /// DateTime.MinValue again after every load.
        /// </summary>
        [JsonIgnore] public DateTime lastMsgAwardUtc = DateTime.MinValue;
        [JsonIgnore] public DateTime lastSeenUtc = DateTime.MinValue;
        [JsonIgnore] public DateTime lastGameUtc = DateTime.MinValue;
    }
    public sealed class VaultData
    {
        public VaultConfig config = new VaultConfig();
        /// <summary>
        /// Keys compare without regard to case, so "Alice" and "alice" share one balance.
        /// </summary>
        public Dictionary<string, UserPoints> points = new Dictionary<string, UserPoints>(StringComparer.OrdinalIgnoreCase);
    }

    sealed class CmdResult { public string reply; public string runAction; }

    /// <summary>Viewer points; the data is loaded once on first use.</summary>
    public static class Vault
    {
        /// <summary>
        /// Loading, balance changes and saving all lock on this one object.
        /// </summary>
        private static readonly object Gate = new object();
        private static VaultData _data;

        private static string DataPath { get { return Paths.File("vault.json"); } }
        /// <summary>
        /// Reading Config loads the data file first if it has not been loaded yet.
        /// </summary>
        public static VaultConfig Config { get { EnsureLoaded(); return _data.config; } }

        private static void EnsureLoaded()
        {
            lock (Gate)
            {
                if (_data != null) return;
                // A missing file leaves _data null, and the next line then uses defaults. A file
                // that fails to parse is copied to a ".bad" file, replacing any earlier copy, and
                // defaults are used in its place.
                try { if (File.Exists(DataPath)) _data = JsonConvert.DeserializeObject<VaultData>(File.ReadAllText(DataPath)); }
                catch { File.Copy(DataPath, DataPath + ".bad", true); }
                if (_data == null) _data = new VaultData();
            }
        }
        /// <summary>
        /// The whole data set is written as indented JSON on each call, replacing the file's
        /// earlier contents.
        /// </summary>
        public static void Save() { lock (Gate) File.WriteAllText(DataPath, JsonConvert.SerializeObject(_data, Formatting.Indented)); }

        /// <summary>Adds the amount to the user's balance and saves it.</summary>
        public static void Award(Cph cph, string user, string display, long amount, string reason)
        {
            EnsureLoaded();
            lock (Gate)
            {
                UserPoints p;
                // A new entry takes the display name, or the user key when the display name is
                // null or empty. Later awards keep the name first stored.
                if (!_data.points.TryGetValue(user, out p)) _data.points[user] = p = new UserPoints { name = string.IsNullOrEmpty(display) ? user : display };
                // The amount is added as given, so a negative amount lowers the balance without
                // any floor.
                p.amount += amount;
            }
            // Save runs after the lock is released and then takes the lock again itself.
            Save();
            cph.LogInfo("[Vault] " + user + " +" + amount + " " + Config.currencyName + " (" + reason + ")");
        }
    }
}
