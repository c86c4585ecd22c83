using System.Text.RegularExpressions;

namespace AlnoLio.AdBlock;

/// <summary>
/// Compiled EasyList set. Block/exception are separated so a match is O(1)
/// dictionary probes rather than a scan of 90k rules. Most network rules
/// are anchored at ||host^ — those go into _hostBlock keyed by host; the
/// rest are bucketed by token. Cosmetic rules go into generic and
/// per-site tables.
/// </summary>
public sealed partial class FilterEngine
{
    public readonly Suffixes Psl = new();

    // ||host^ rules keyed by host suffix. A hit for "ads.doubleclick.net"
    // also probes "doubleclick.net" and "net" — covers the host itself and
    // every parent domain the rule might have targetted.
    readonly Dictionary<string, List<NetFilter>> _hostBlock = [];
    readonly Dictionary<string, List<NetFilter>> _hostAllow = [];

    // Non-host-anchored rules, bucketed by their best literal token. A URL
    // looks up only the buckets its own tokens name, so the cost is
    // independent of ruleset size (~12k regex rules → a few dozen tested).
    readonly Dictionary<string, List<NetFilter>> _tokBlock = [];
    readonly Dictionary<string, List<NetFilter>> _tokAllow = [];
    readonly List<NetFilter> _anyBlock = [];
    readonly List<NetFilter> _anyAllow = [];

    // Rules with no host or token to key on but with a domain= option, so
    // they only ever apply on the sites named there. Keyed by each of those
    // sites; the lookup also probes "domain.*" entries.
    readonly Dictionary<string, List<NetFilter>> _siteBlock = [];
    readonly Dictionary<string, List<NetFilter>> _siteAllow = [];

    // Same treatment for $redirect and $redirect-rule filters (uBO's
    // redirect engine). Redirects are sorted by priority, so every bucket
    // they might come from is gathered before the winner is picked.
    readonly Dictionary<string, List<NetFilter>> _rdSite = [];
    readonly Dictionary<string, List<NetFilter>> _rdHost = [];
    readonly Dictionary<string, List<NetFilter>> _rdTok = [];
    readonly List<NetFilter> _rdAny = [];
    readonly List<NetFilter> _pageAllow = [];          // generichide / elemhide / document
    readonly HashSet<string> _badFilters = [];

    // Cosmetic, by scope:
    //   GENERIC  — no domain restriction, applies everywhere. The bulk.
    //              Keyed by the selector's leading class/id so a page only
    //              probes paths for classes it actually has.
    //   SPECIFIC — domain-listed so only matters for hosts that match.
    //              Indexed by entity; lookup probes each suffix.
    //   EXCEPT   — ~domain##sel rules: generic except on the hosts named.
    readonly Dictionary<string, List<string>> _genericByKey = []; // ".ad-banner" → [selector]
    readonly List<string> _genericComplex = [];        // selectors with no simple key
    readonly HashSet<string> _genericSeen = [];
    readonly List<(DomainList Domains, string Sel)> _genericExcept = []; // ~domain## scoped
    readonly Dictionary<string, List<(DomainList? Domains, string Sel)>> _specific = [];
    readonly Dictionary<string, List<(DomainList? Domains, string Sel)>> _specificEx = [];
    readonly List<string> _genericScriptlets = [];
    readonly HashSet<string> _genericSelectorExceptAll = [];

    // Off: network blocking only, no element hiding.
    bool _cosmetic = true;

    static readonly RegexOptions RxOpts =
        RegexOptions.CultureInvariant;
    static readonly TimeSpan RxTimeout = TimeSpan.FromMilliseconds(20);

    static readonly string[] ProceduralOps =
    [
        ":has-text(", ":-abp-contains(", ":contains(", ":upward(", ":remove()",
        ":matches-css(", ":matches-css-before(", ":matches-css-after(",
        ":min-text-length(", ":xpath(", ":matches-path(", ":watch-attr(",
        ":matches-attr(", ":remove-attr(", ":remove-class(", ":matches-prop(",
        ":-abp-has(", ":others(", ":style(", ":matches-media(", ":nth-ancestor(",
        ":if(", ":if-not(", ":-abp-properties("
    ];

    static bool Env(string token) => token
        is "env_chromium" or "ext_ublock" or "cap_user_stylesheet" or "env_edge";

    static readonly Regex OptionsShape =
        new(@"^~?[A-Za-z0-9_\-]+(=|,|$)", RegexOptions.CultureInvariant);

    public void AddList(string text, bool trusted = true, bool cosmetic = true)
    {
        _cosmetic = cosmetic;
        var pre = new Stack<bool>();
        bool skip = false;
        foreach (var raw in text.Split('\n'))
        {
            var line = raw.Trim();
            if (line.Length == 0) continue;
            // uBO preprocessor: lists toggle rules on environment conditions.
            if (line.StartsWith("!#if "))
            {
                pre.Push(skip);
                skip = skip || !EvalCondition(line[5..].Trim());
                continue;
            }
            if (line.StartsWith("!#else")) { skip = (pre.Count > 0 && pre.Peek()) || !skip; continue; }
            if (line.StartsWith("!#endif")) { skip = pre.Count > 0 && pre.Pop(); continue; }
            if (skip) continue;
            if (line[0] == '!' || line[0] == '[' || line.StartsWith("# ") || line == "#")
                continue;
            try { AddLine(line, trusted); }
            catch { SkippedCount++; }   // one bad rule never kills the list
        }
    }

    // uBO preprocessor: !#if / !#else / !#endif use a tiny boolean language
    // over the env_* tokens. Evaluate it rather than assuming.
    static bool EvalCondition(string expr)
    {
        // Recursive descent: ! && || and parens. Env(...) leaves.
        int i = 0;
        try { return ParseOr(); } catch { return false; }

        bool ParseOr() { var v = ParseAnd(); while (Skip() && At("||")) { i += 2; v |= ParseAnd(); } return v; }
        bool ParseAnd() { var v = ParseNot(); while (Skip() && At("&&")) { i += 2; v &= ParseNot(); } return v; }
        bool ParseNot()
        {
            Skip();
            if (i < expr.Length && expr[i] == '!') { i++; return !ParseNot(); }
            if (i < expr.Length && expr[i] == '(') { i++; var v = ParseOr(); Skip(); if (i < expr.Length && expr[i] == ')') i++; return v; }
            int s = i;
            while (i < expr.Length && (char.IsLetterOrDigit(expr[i]) || expr[i] == '_')) i++;
            return Env(expr[s..i]);
        }
        bool Skip() { while (i < expr.Length && expr[i] == ' ') i++; return true; }
        bool At(string t) => string.CompareOrdinal(expr, i, t, 0, t.Length) == 0;
    }

    public int NetworkCount, CosmeticCount, SkippedCount;

    // Called once after all lists are loaded. Resolves $badfilter: rules named
    // by badfilter= are dead, they were written to remove earlier ones.
    public void Finish()
    {
        if (_badFilters.Count == 0) return;
        foreach (var bucket in _hostBlock.Values.Concat(_hostAllow.Values)
            .Concat(_tokBlock.Values).Concat(_tokAllow.Values)
            .Concat(_siteBlock.Values).Concat(_siteAllow.Values)
            .Append(_anyBlock).Append(_anyAllow).Append(_pageAllow))
            foreach (var f in bucket)
                if (_badFilters.Contains(f.Text)) f.Bad = true;
        foreach (var f in AllRedirects)
            if (_badFilters.Contains(f.Text)) f.Bad = true;
    }

    void AddLine(string line, bool trusted)
    {
        int sep = CosmeticSep(line, out int len, out bool ex, out char kind);
        if (sep >= 0)
        {
            if (_cosmetic)
                AddCosmetic(line[..sep], line[(sep + len)..], ex, kind, trusted);
            return;
        }
        AddNetwork(line);
    }

    // Separator or -1. kind: '#' selector, '?' extended, '$' snippet,
    // '%' property. A domain part holding / | ^ $ ? or = belongs to a
    // network rule, so such a line is not taken as cosmetic.
    static int CosmeticSep(string l, out int len, out bool ex, out char kind)
    {
        int Head(string d, int i)
        {
            if (i > 0 && d.AsSpan(0, i).ContainsAny("/|^$?="))
                return -1;
            return i;
        }
        len = 0; ex = false; kind = '#';
        for (int i = 0; i < l.Length - 1; i++)
        {
            if (l[i] != '#') continue;
            // A $ in front of # is never a cosmetic filter.
            if (i > 0 && l[i - 1] == '$') return -1;
            var s = l.AsSpan(i);
            if (s.StartsWith("##")) { len = 2; return Head(l, i); }
            if (s.StartsWith("#@#")) { len = 3; ex = true; return Head(l, i); }
            if (s.StartsWith("#?#")) { len = 3; kind = '?'; return Head(l, i); }
            if (s.StartsWith("#@?#")) { len = 4; ex = true; kind = '?'; return Head(l, i); }
            if (s.StartsWith("#$#")) { len = 3; kind = '$'; return Head(l, i); }
            if (s.StartsWith("#@$#")) { len = 4; ex = true; kind = '$'; return Head(l, i); }
            if (s.StartsWith("#%#") || s.StartsWith("#@%#"))
            { len = s.StartsWith("#%#") ? 3 : 4; ex = len == 4; kind = '%'; return Head(l, i); }
        }
        return -1;
    }

    static readonly HashSet<string> CommonTokens = ["http", "https", "www", "com", "net", "org", "js", "html", "php", "co", "uk", "static", "cdn"];
}
