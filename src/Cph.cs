namespace Loadout
{
    /// <summary>The products' way to the chat-bot host, which hands in its own subclass.</summary>
    public abstract class Cph
    {
        public abstract void SendMessage(string text, bool bot);
        public abstract void SendYouTubeMessage(string text, bool bot);
        public abstract void SendKickMessage(string text, bool bot);
        public abstract void SendTrovoMessage(string text, bool bot);
        public abstract bool DeleteMessage(string platform, string messageId);
        public abstract void Ban(string platform, string user, string reason);
        public abstract void Timeout(string platform, string user, int seconds, string reason);
        public abstract void PlaySound(string file, float volume);
        public abstract void LogInfo(string text);
        public abstract void LogError(string text);

        /// <summary>Sends as the bot on the message's platform; any other name sends on twitch.</summary>
        public void Reply(string platform, string text)
        {
            switch ((platform ?? "").ToLowerInvariant())
            {
                case "youtube": SendYouTubeMessage(text, true); break;
                case "kick": SendKickMessage(text, true); break;
                case "trovo": SendTrovoMessage(text, true); break;
                default: SendMessage(text, true); break;
            }
        }

        /// <summary>Sends as the bot on twitch, youtube, kick and trovo.</summary>
        public void Broadcast(string text)
        {
            foreach (var p in new[] { "twitch", "youtube", "kick", "trovo" }) Reply(p, text);
        }
    }
}
