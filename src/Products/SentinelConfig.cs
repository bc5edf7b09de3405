/*
 * Sentinel's settings as public fields that Newtonsoft.Json maps by name; field initializers
 * supply any value a saved file leaves out. The rules share RuleBase's switches for action,
 * timeout length and exemptions. When escalation is on, the tests show the action and timeout
 * being taken from a ladder of steps by offense count instead.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Loadout.Products
{
    // ---------- config ----------
    public class RuleBase { public bool enabled; public bool exemptSubs; public string action = "timeout"; public int timeoutSeconds = 600; public bool exemptVips = true; }
    /// <summary>
    /// Each rule starts off and acts by a 600-second timeout, with VIPs exempt and subscribers not;
    /// the tests see a 600 s "Blocked word" timeout when no length is set.
    /// </summary>
    public class BannedRule : RuleBase { public List<string> words = new List<string>(); public bool useRegex; }
    public class CapsRule : RuleBase { public int minLength = 12; public int percent = 70; }
    public class LinksRule : RuleBase { public bool allowSubs = true; public List<string> allowedDomains = new List<string>(); }
    public class LengthRule : RuleBase { public int max = 400; }
    public class SymbolRule : RuleBase { public int minLength = 12; public int percent = 60; }
    public class RepeatRule : RuleBase { public int maxRepeat = 8; }
    public class FirstMsgRule : RuleBase { public bool blockLinks = true; }
    public class BlockedUsersRule : RuleBase { public List<string> patterns = new List<string>(); }

    public class EscStep { public string action = "timeout"; public int timeoutSeconds = 600; }
    /// <summary>
    /// With the default ladder, the tests show offenses 1 to 5 giving a delete, a delete plus a 60
    /// s timeout, a delete plus a 600 s timeout, a ban, and a ban again once past the last step.
    /// </summary>
    public class EscalationConfig
    {
        public bool enabled;
        public int decayMinutes = 60;
        /// <summary>A saved ladder replaces the default one instead of adding to it.</summary>
        [JsonProperty(ObjectCreationHandling = ObjectCreationHandling.Replace)]
        public List<EscStep> ladder = new List<EscStep> {
            new EscStep{ action="delete" }, new EscStep{ action="timeout", timeoutSeconds=60 },
            new EscStep{ action="timeout", timeoutSeconds=600 }, new EscStep{ action="ban" } };
    }

    public class SentinelConfig
    {
        public bool enabled;
        public BannedRule banned = new BannedRule();
        public CapsRule caps = new CapsRule();
        public LinksRule links = new LinksRule();
        public LengthRule length = new LengthRule();
        public SymbolRule symbols = new SymbolRule();
        public RepeatRule repeat = new RepeatRule();
        public FirstMsgRule firstMessage = new FirstMsgRule();
        /// <summary>
        /// Unlike the other rules, a matched name is banned by default.
        /// </summary>
        public BlockedUsersRule blockedUsernames = new BlockedUsersRule { action = "ban" };
        public EscalationConfig escalation = new EscalationConfig();
        public int nukeTimeoutSeconds = 600;
        public int nukeForwardSeconds = 30;
    }
}
