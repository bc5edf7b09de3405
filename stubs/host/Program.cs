// Stand-in for the streaming chat-bot host that loads Loadout, which is not on these machines.
// It hands a Cph that prints each action, and feeds each standard input line to Entry.OnChat as
// "platform user roles text", roles being - or a comma list of broadcaster, mod, vip, sub.
using System;
using System.Linq;
using Loadout;

namespace Host
{
    sealed class ConsoleCph : Cph
    {
        public override void SendMessage(string text, bool bot) { Console.WriteLine("[twitch] send: " + text); }
        public override void SendYouTubeMessage(string text, bool bot) { Console.WriteLine("[youtube] send: " + text); }
        public override void SendKickMessage(string text, bool bot) { Console.WriteLine("[kick] send: " + text); }
        public override void SendTrovoMessage(string text, bool bot) { Console.WriteLine("[trovo] send: " + text); }
        public override bool DeleteMessage(string platform, string messageId) { Console.WriteLine("[" + platform + "] delete message " + messageId); return true; }
        public override void Ban(string platform, string user, string reason) { Console.WriteLine("[" + platform + "] ban " + user + ": " + reason); }
        public override void Timeout(string platform, string user, int seconds, string reason) { Console.WriteLine("[" + platform + "] timeout " + user + " " + seconds + "s: " + reason); }
        public override void PlaySound(string file, float volume) { Console.WriteLine("sound " + file + " at volume " + volume); }
        public override void LogInfo(string text) { Console.WriteLine("info: " + text); }
        public override void LogError(string text) { Console.WriteLine("error: " + text); }
    }

    static class Program
    {
        static void Main(string[] args)
        {
            var cph = new ConsoleCph();
            if (args.Contains("--window")) Entry.ShowWindow(cph);
            string line; int id = 0;
            while ((line = Console.ReadLine()) != null)
            {
                string[] p = line.Split(new[] { ' ' }, 4);
                if (p.Length < 4) { Console.WriteLine("expected: platform user roles text"); continue; }
                string[] roles = p[2].ToLowerInvariant().Split(',');
                Entry.OnChat(cph, new ChatMsg
                {
                    Platform = p[0], User = p[1], Display = p[1], Message = p[3], MessageId = (++id).ToString(),
                    IsBroadcaster = roles.Contains("broadcaster"), IsModerator = roles.Contains("mod"),
                    IsVip = roles.Contains("vip"), IsSubscribed = roles.Contains("sub"),
                });
            }
        }
    }
}
