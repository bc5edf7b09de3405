/*
 * Moderates chat by checking each message against rules read from a JSON config. OnChat first
 * handles the mod commands !permit and !nuke and exempts mods and the broadcaster. It then checks
 * an active nuke phrase, blocked usernames and an ordered list of rules, acting only on the first
 * hit. The action comes from the rule or, with escalation on, from a per-user offense ladder, and
 * Act applies it and logs to a short in-memory list. All shared state lives in static collections
 * guarded by Gate and lasts only until the process ends.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using Newtonsoft.Json;

namespace Loadout.Products
{
    public static class Sentinel
    {
        /// <summary>
        /// Guards every collection and field below, including config swaps.
        /// </summary>
        static readonly object Gate = new object();
        /// <summary>
        /// Lowercased user name mapped to the UTC time its !permit runs out.
        /// </summary>
        static readonly Dictionary<string, DateTime> Permits = new Dictionary<string, DateTime>();
        /// <summary>
        /// Newest-first activity log, capped at 60 lines.
        /// </summary>
        static readonly LinkedList<string> Logs = new LinkedList<string>();
        /// <summary>
        /// Users seen since startup, so a user's first message after a restart counts as a first
        /// message.
        /// </summary>
        static readonly HashSet<string> Seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// One-element array per user so the count can be bumped in place.
        /// </summary>
        static readonly Dictionary<string, int[]> Offenses = new Dictionary<string, int[]>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Time of each user's latest offense, used to forget old counts.
        /// </summary>
        static readonly Dictionary<string, DateTime> OffenseAt = new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// The last 150 messages that carried an id, newest first, kept for !nuke.
        /// </summary>
        static readonly LinkedList<string[]> Recent = new LinkedList<string[]>();
        /// <summary>
        /// End of the window in which new messages containing the nuke phrase are timed out.
        /// </summary>
        static DateTime _nukeUntil = DateTime.MinValue;
        static readonly Regex UrlRx = new Regex(@"(https?://|www\.)\S+|\b[a-z0-9-]+\.(com|net|org|tv|gg|io|co|me|live|xyz|link|info|shop|stream|club)\b", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        static SentinelConfig _cfg;
        /// <summary>
        /// Lowercased phrase of the last !nuke; it stays set after the window ends but is then
        /// ignored.
        /// </summary>
        static string _nukePhrase;

        static string ConfigPath { get { return Paths.File("sentinel.json"); } }

        public static SentinelConfig Config { get { EnsureLoaded(); return _cfg; } }

        /// <summary>
        /// Returns a copy, newest line first.
        /// </summary>
        public static string[] RecentLog()
        {
            lock (Gate) return Logs.ToArray();
        }
        static void EnsureLoaded()
        {
            lock (Gate)
            {
                if (_cfg != null) return;
                // A missing or malformed file falls through to defaults; one that fails to load is
                // first kept as sentinel.json.bad, and if even that copy fails the load throws and
                // is tried again on the next call.
                try { if (File.Exists(ConfigPath)) _cfg = JsonConvert.DeserializeObject<SentinelConfig>(File.ReadAllText(ConfigPath)); }
                catch { File.Copy(ConfigPath, ConfigPath + ".bad", true); }
                if (_cfg == null) _cfg = new SentinelConfig();
                // Sub-rules that the checks below dereference are filled in when missing; a new
                // blocked-username rule defaults to ban.
                if (_cfg.escalation == null) _cfg.escalation = new EscalationConfig();
                if (_cfg.firstMessage == null) _cfg.firstMessage = new FirstMsgRule();
                if (_cfg.blockedUsernames == null) _cfg.blockedUsernames = new BlockedUsersRule { action = "ban" };
            }
        }
        public static void Save()
        {
            lock (Gate) File.WriteAllText(ConfigPath, JsonConvert.SerializeObject(_cfg, Formatting.Indented));
        }
        public static void Apply(SentinelConfig c)
        {
            lock (Gate) _cfg = c ?? new SentinelConfig();
            Save();
        }

        static void Log(Cph cph, string s)
        {
            // Local time, unlike the UTC times used for permits, offenses and nukes.
            string line = DateTime.Now.ToString("HH:mm:ss") + "  " + s;
            lock (Gate) { Logs.AddFirst(line); while (Logs.Count > 60) Logs.RemoveLast(); }
            cph.LogInfo("[Sentinel] " + s);
        }

        public static void OnChat(Cph cph, ChatMsg m)
        {
            if (m.IsEmpty) return;
            EnsureLoaded();
            if (!_cfg.enabled) return;

            // The lowercased login is the key for first-message tracking, permits and offenses.
            string userKey = (m.User ?? "").ToLowerInvariant();
            bool first;
            lock (Gate)
            {
                // A message with an empty user always counts as first, since the empty key is
                // never stored.
                first = !Seen.Contains(userKey);
                if (!string.IsNullOrEmpty(userKey)) Seen.Add(userKey);
                if (!string.IsNullOrEmpty(m.MessageId))
                {
                    // Stores id, user, lowercased text and platform; messages without an id can't
                    // be deleted later, so they are not kept.
                    Recent.AddFirst(new[] { m.MessageId, userKey, m.Message.ToLowerInvariant(), m.Platform });
                    while (Recent.Count > 150) Recent.RemoveLast();
                }
            }

            // !permit <user> / !nuke <phrase>, mods and broadcaster only
            string trimmed = m.Message.TrimStart();
            // Only rank 3 or higher; anyone else's !permit falls through to moderation like any
            // other message.
            if (trimmed.StartsWith("!permit", StringComparison.OrdinalIgnoreCase) && m.Rank() >= 3)
            {
                string[] parts = m.Message.Trim().Split(' ');
                if (parts.Length > 1)
                {
                    // A permit lasts 120 seconds and covers any number of links in that time; a
                    // repeat permit restarts the window.
                    lock (Gate) Permits[parts[1].TrimStart('@').ToLowerInvariant()] = DateTime.UtcNow.AddSeconds(120);
                    cph.Reply(m.Platform, "@" + parts[1] + " you may post a link (120s).");
                }
                return;
            }
            if (trimmed.StartsWith("!nuke", StringComparison.OrdinalIgnoreCase) && m.Rank() >= 3)
            {
                // Drops the five characters of "!nuke", so "!nuke Free Followers" gives "free
                // followers".
                string phrase = m.Message.Trim().Substring(5).Trim().ToLowerInvariant();
                if (phrase.Length > 0) Nuke(cph, phrase);
                return;
            }
            // Broadcaster and mods are exempt from moderation entirely
            if (m.IsModerator || m.IsBroadcaster) return;

            // Runs before every rule and ignores sub and VIP exemptions; it is always a timeout of
            // at least 1 second, without escalation.
            if (NukeActive(m.Message)) { Act(cph, m, "timeout", Math.Max(1, _cfg.nukeTimeoutSeconds), "Nuked phrase"); return; }

            // Worst first, links last
            if (_cfg.blockedUsernames != null && _cfg.blockedUsernames.enabled && UsernameBlocked(userKey))
            { Act(cph, m, _cfg.blockedUsernames.action, _cfg.blockedUsernames.timeoutSeconds, "Blocked username"); return; }

            // Rules run in this fixed order and only the first hit counts; the first-message rule
            // also needs the user to be unseen since startup.
            RuleBase hit = null; string reason = null;
            if (Eligible(_cfg.banned, m) && BannedHit(_cfg.banned, m.Message)) { hit = _cfg.banned; reason = "Blocked word"; }
            else if (Eligible(_cfg.firstMessage, m) && first && _cfg.firstMessage.blockLinks && UrlRx.IsMatch(m.Message)) { hit = _cfg.firstMessage; reason = "First-message link"; }
            else if (Eligible(_cfg.caps, m) && CapsHit(_cfg.caps, m.Message)) { hit = _cfg.caps; reason = "Excessive caps"; }
            else if (Eligible(_cfg.symbols, m) && SymbolHit(_cfg.symbols, m.Message)) { hit = _cfg.symbols; reason = "Symbol spam"; }
            else if (Eligible(_cfg.repeat, m) && RepeatHit(_cfg.repeat, m.Message)) { hit = _cfg.repeat; reason = "Repeated characters"; }
            else if (Eligible(_cfg.length, m) && m.Message.Length > _cfg.length.max) { hit = _cfg.length; reason = "Message too long"; }
            else if (Eligible(_cfg.links, m) && LinkHit(_cfg.links, m)) { hit = _cfg.links; reason = "Links not allowed"; }
            if (hit == null) return;

            string act; int tm;
            // With escalation on, the rule's own action is ignored and the user's offense count
            // picks a ladder step; the count is read after NextStep, so it includes this offense.
            if (_cfg.escalation != null && _cfg.escalation.enabled)
            {
                EscStep s = NextStep(userKey);
                act = s.action; tm = s.timeoutSeconds;
                reason = reason + " (offense " + OffenseCount(userKey) + ")";
            }
            else { act = hit.action; tm = hit.timeoutSeconds; }
            Act(cph, m, act, tm, reason);
        }

        /// <summary>
        /// Forgets a count whose last offense is older than decayMinutes, adds one offense and
        /// returns the matching ladder step, staying on the last step past its end. Example: with
        /// three steps, offenses 1, 2 and 3 or more get steps 1, 2 and 3.
        /// </summary>
        static EscStep NextStep(string user)
        {
            lock (Gate)
            {
                DateTime last;
                if (OffenseAt.TryGetValue(user, out last) && (DateTime.UtcNow - last).TotalMinutes > _cfg.escalation.decayMinutes) Offenses.Remove(user);
                int[] n;
                if (!Offenses.TryGetValue(user, out n)) Offenses[user] = n = new[] { 0 };
                n[0]++;
                OffenseAt[user] = DateTime.UtcNow;
                List<EscStep> ladder = _cfg.escalation.ladder;
                return ladder[Math.Min(n[0] - 1, ladder.Count - 1)];
            }
        }
        static int OffenseCount(string user) { lock (Gate) { int[] n; return Offenses.TryGetValue(user, out n) ? n[0] : 0; } }

        /// <summary>
        /// Case-insensitive substring match, active up to and including _nukeUntil.
        /// </summary>
        static bool NukeActive(string msg)
        {
            lock (Gate) return _nukePhrase != null && DateTime.UtcNow <= _nukeUntil && msg.ToLowerInvariant().Contains(_nukePhrase);
        }
        /// <summary>
        /// Opens the forward window and deletes already-posted matches among the last 150 messages,
        /// whoever sent them; the !nuke message itself holds the phrase and is deleted too. Deletes
        /// run outside Gate, and only successful ones are counted.
        /// </summary>
        static void Nuke(Cph cph, string phrase)
        {
            int n = 0; List<string[]> hits;
            lock (Gate)
            {
                _nukePhrase = phrase;
                // A negative forward time becomes 0, so only past messages are hit.
                _nukeUntil = DateTime.UtcNow.AddSeconds(Math.Max(0, _cfg.nukeForwardSeconds));
                hits = Recent.Where(r => r[2].Contains(phrase)).Select(r => new[] { r[0], r.Length > 3 ? r[3] : "twitch" }).ToList();
            }
            foreach (string[] h in hits) if (!string.IsNullOrEmpty(h[0]) && cph.DeleteMessage(h[1], h[0])) n++;
            Log(cph, "!nuke '" + phrase + "' removed " + n + " recent message(s), catching for " + _cfg.nukeForwardSeconds + "s");
        }

        /// <summary>
        /// Each pattern is tried first as a lowercased substring, then as a case-insensitive regex;
        /// blank patterns are skipped and invalid regexes count as no match.
        /// </summary>
        static bool UsernameBlocked(string user)
        {
            List<string> pats = _cfg.blockedUsernames.patterns;
            if (pats == null) return false;
            foreach (string p in pats)
            {
                if (string.IsNullOrWhiteSpace(p)) continue;
                if (user.Contains(p.ToLowerInvariant())) return true;
                try { if (Regex.IsMatch(user, p, RegexOptions.IgnoreCase)) return true; } catch { }
            }
            return false;
        }

        // A rule applies unless the user earns the relevant exemption.
        static bool Eligible(RuleBase r, ChatMsg m)
        {
            // A missing or disabled rule never applies, and either exemption alone is enough to
            // skip it.
            if (r == null || !r.enabled) return false;
            if (r.exemptSubs && m.IsSubscribed) return false;
            if (r.exemptVips && m.IsVip) return false;
            return true;
        }
        /// <summary>
        /// In regex mode each word is a pattern tried on the original text ignoring case, with
        /// invalid patterns skipped; otherwise it is a plain case-insensitive substring check.
        /// </summary>
        static bool BannedHit(BannedRule r, string msg)
        {
            if (r.words == null) return false;
            string low = msg.ToLowerInvariant();
            foreach (string w in r.words)
            {
                if (string.IsNullOrWhiteSpace(w)) continue;
                if (r.useRegex) { try { if (Regex.IsMatch(msg, w, RegexOptions.IgnoreCase)) return true; } catch { } continue; }
                if (low.Contains(w.ToLowerInvariant())) return true;
            }
            return false;
        }
        /// <summary>
        /// Hits when the uppercase share of letters, rounded down to a whole percent, is r.percent
        /// or more, once the message has at least minLength letters.
        /// </summary>
        static bool CapsHit(CapsRule r, string msg)
        {
            char[] letters = msg.Where(char.IsLetter).ToArray();
            if (letters.Length == 0 || letters.Length < r.minLength) return false;
            // Integer percent of letters that are uppercase; e.g. 7 of 10 letters gives 70, a hit
            // when percent is 70 or less. Non-letters are ignored, and a message without letters
            // never hits.
            return (letters.Count(char.IsUpper) * 100) / letters.Length >= r.percent;
        }
        /// <summary>
        /// Same test over non-whitespace characters, counting those that are neither letter nor
        /// digit. Example: "!!!??ab" has 7 such characters, 5 of them symbols, giving 71.
        /// </summary>
        static bool SymbolHit(SymbolRule r, string msg)
        {
            char[] c = msg.Where(ch => !char.IsWhiteSpace(ch)).ToArray();
            if (c.Length == 0 || c.Length < r.minLength) return false;
            return (c.Count(ch => !char.IsLetterOrDigit(ch)) * 100) / c.Length >= r.percent;
        }
        /// <summary>
        /// The pattern is a character followed by at least n copies, n = max(2, maxRepeat), so a
        /// run of n+1 hits. Example: maxRepeat 4 hits "aaaaa" but not "aaaa".
        /// </summary>
        static bool RepeatHit(RepeatRule r, string msg)
        {
            try { return Regex.IsMatch(msg, "(.)\\1{" + Math.Max(2, r.maxRepeat) + ",}"); } catch { return false; }
        }
        static bool LinkHit(LinksRule r, ChatMsg m)
        {
            // A link passes for subscribers when allowSubs is set, or while the user holds an
            // unexpired permit; an expired permit is removed here.
            if (!UrlRx.IsMatch(m.Message)) return false;
            if (r.allowSubs && m.IsSubscribed) return false;
            string key = (m.User ?? "").ToLowerInvariant();
            lock (Gate)
            {
                DateTime until;
                if (Permits.TryGetValue(key, out until))
                {
                    if (until > DateTime.UtcNow) return false;
                    Permits.Remove(key);
                }
            }
            if (r.allowedDomains != null && r.allowedDomains.Count > 0)
            {
                // Each link must hold an allowed domain (a plain substring check); one that holds
                // none is a hit even when another link in the message is allowed.
                foreach (Match u in UrlRx.Matches(m.Message))
                {
                    string low = u.Value.ToLowerInvariant();
                    if (!r.allowedDomains.Any(d => !string.IsNullOrWhiteSpace(d) && low.Contains(d.ToLowerInvariant()))) return true;
                }
                return false;
            }
            // With no allowed domains listed, any link is a hit.
            return true;
        }

        /// <summary>
        /// "delete" removes the message and "ban" bans; anything else, null included, deletes the
        /// message and times the user out for at least 1 second.
        /// </summary>
        static void Act(Cph cph, ChatMsg m, string action, int timeoutSeconds, string reason)
        {
            switch ((action ?? "timeout").ToLowerInvariant())
            {
                case "delete":
                    cph.DeleteMessage(m.Platform, m.MessageId);
                    Log(cph, reason + ": removed " + m.User + "'s message [" + m.Platform + "]");
                    break;
                case "ban":
                    cph.Ban(m.Platform, m.User, reason);
                    Log(cph, reason + ": BANNED " + m.User + " [" + m.Platform + "]");
                    break;
                default:
                    cph.DeleteMessage(m.Platform, m.MessageId);
                    cph.Timeout(m.Platform, m.User, Math.Max(1, timeoutSeconds), reason);
                    Log(cph, reason + ": timed out " + m.User + " " + timeoutSeconds + "s [" + m.Platform + "]");
                    break;
            }
        }
    }
}
