/*
 * A fake host that turns each call into one string in Calls, so tests can compare exact sequences.
 * The lock lets a product record from another thread. The assembly attribute runs tests one at a
 * time, since products keep static state and share files under ApplicationData/Loadout.
 */
using System.Collections.Generic;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Loadout.Tests
{
    /// <summary>Records each host call as one line.</summary>
    sealed class RecordingCph : Cph
    {
        public readonly List<string> Calls = new List<string>();
        void Add(string s) { lock (Calls) Calls.Add(s); }
        public bool Has(string s) { lock (Calls) return Calls.Contains(s); }

        public override void SendMessage(string text, bool bot) { Add("twitch: " + text); }
        public override void SendYouTubeMessage(string text, bool bot) { Add("youtube: " + text); }
        public override void SendKickMessage(string text, bool bot) { Add("kick: " + text); }
        public override void SendTrovoMessage(string text, bool bot) { Add("trovo: " + text); }
        public override bool DeleteMessage(string platform, string messageId) { Add("delete " + platform + " " + messageId); return true; }
        public override void Ban(string platform, string user, string reason) { Add("ban " + platform + " " + user + " " + reason); }
        public override void Timeout(string platform, string user, int seconds, string reason) { Add("timeout " + platform + " " + user + " " + seconds + " " + reason); }
        /// <summary>
        /// The float is formatted with the current culture, so the expected "0.5" needs a dot as
        /// the decimal separator.
        /// </summary>
        public override void PlaySound(string file, float volume) { Add("sound " + file + " " + volume); }
        /// <summary>
        /// Info is dropped but errors are recorded, so a logged error breaks an exact-list
        /// assertion.
        /// </summary>
        public override void LogInfo(string text) { }
        public override void LogError(string text) { Add("error " + text); }

        static int _id;
        /// <summary>
        /// Ranks 1 to 4 set just the flag that ChatMsg.Rank maps back to that number; any other
        /// value sets none. Ids come from a counter shared by all tests.
        /// </summary>
        public static ChatMsg Msg(string user, string text, int rank = 0)
        {
            return new ChatMsg { User = user, Display = user, Message = text, MessageId = "m" + (++_id), Platform = "twitch",
                IsBroadcaster = rank == 4, IsModerator = rank == 3, IsVip = rank == 2, IsSubscribed = rank == 1 };
        }
    }
}
