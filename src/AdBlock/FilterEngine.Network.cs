using System.Text;
using System.Text.RegularExpressions;

namespace AlnoLio.AdBlock;

public sealed partial class FilterEngine
{
    void AddNetwork(string line)
    {
        var f = new NetFilter { Text = line };
        string body = line;

        if (body.StartsWith("@@"))
        {
            f.Exception = true;
            body = body[2..];
        }

        // Options follow the LAST unescaped $. Regex rules can contain $ inside
        // the pattern, so only accept it if what follows looks like options.
        string? optStr = null;
        int i = body.LastIndexOf('$');
        while (i >= 0)
        {
            var tail = body[(i + 1)..];
            // A $ whose prefix opens a /regex/ that the body closes later is inside the pattern:
            // in "/a$b/" the prefix "/a" is unclosed, so an earlier $ is tried.
            if (OptionsShape.IsMatch(tail) && !(body[..i].StartsWith('/') && body[..i].Length > 1 && !body[..i].EndsWith('/') && body.EndsWith('/')))
            { optStr = tail; body = body[..i]; break; }
            // The i > 0 guard keeps the start index from going negative.
            i = i > 0 ? body.LastIndexOf('$', i - 1) : -1;
        }

        bool badFilter = false;
        bool hadType = false;
        ReqType typeOn = 0, typeOff = 0;

        if (optStr is not null)
            foreach (var raw in SplitOptions(optStr))
            {
                var opt = raw.Trim();
                if (opt.Length == 0) continue;
                bool neg = opt.StartsWith('~');
                string name = neg ? opt[1..] : opt;
                string? val = null;
                int eq = name.IndexOf('=');
                // eq > 0 means an option that begins with '=' keeps its whole text as the name and
                // ends as unknown.
                if (eq > 0) { val = name[(eq + 1)..]; name = name[..eq]; }
                name = name.ToLowerInvariant();

                ReqType t = name switch
                {
                    "script" => ReqType.Script,
                    "image" => ReqType.Image,
                    "stylesheet" or "css" => ReqType.Stylesheet,
                    "object" or "object-subrequest" => ReqType.Object,
                    "xhr" or "xmlhttprequest" => ReqType.Xhr,
                    "frame" or "subdocument" => ReqType.SubDocument,
                    "beacon" or "ping" => ReqType.Ping,
                    "media" => ReqType.Media,
                    "font" => ReqType.Font,
                    "websocket" => ReqType.WebSocket,
                    "webrtc" or "other" => ReqType.Other,
                    "doc" or "document" => ReqType.Document,
                    "popup" => ReqType.Popup,
                    _ => ReqType.None,
                };
                if (t != 0)
                {
                    // $document (or $doc) on an exception means "whitelist the
                    // whole page", which is the same thing as $generichide.
                    if (t == ReqType.Document && f.Exception && !neg) { f.WholeDocument = true; continue; }
                    // A negated type only subtracts, and hadType stays false so the base set
                    // becomes AllNormal.
                    if (neg) typeOff |= t; else { typeOn |= t; hadType = true; }
                    continue;
                }
                switch (name)
                {
                    case "__" or "_": break;
                    case "all":
                        hadType = true;
                        typeOn |= ReqType.Other | ReqType.Script | ReqType.Image | ReqType.Stylesheet
                            | ReqType.Object | ReqType.Xhr | ReqType.SubDocument | ReqType.Document
                            | ReqType.Ping | ReqType.Media | ReqType.Font | ReqType.WebSocket | ReqType.Popup;
                        break;
                    // Party 1 limits to first-party requests, 3 to third-party, so "~third-party"
                    // means first-party only.
                    case "third-party" or "3p": f.Party = neg ? (sbyte)1 : (sbyte)3; break;
                    case "first-party" or "1p": f.Party = neg ? (sbyte)3 : (sbyte)1; break;
                    case "strict1p": f.Party = 1; break;
                    case "strict3p": f.Party = 3; break;
                    case "match-case": f.MatchCase = true; break;
                    case "important": f.Important = true; break;
                    case "domain" or "from": f.Domains = DomainList.Parse(val ?? "", '|'); break;
                    case "to": f.To = DomainList.Parse(val ?? "", '|'); break;
                    case "denyallow": f.DenyAllow = (val ?? "").ToLowerInvariant().Split('|', StringSplitOptions.RemoveEmptyEntries); break;
                    case "badfilter": badFilter = true; break;
                    // On a blocking rule these page options drop the whole rule.
                    case "elemhide" or "ehide": if (f.Exception) f.ElemHide = true; else return; break;
                    case "generichide" or "ghide": if (f.Exception) f.GenericHide = true; else return; break;
                    case "shide" or "specifichide": if (f.Exception) f.SpecificHide = true; else return; break;
                    case "redirect" or "redirect-rule":
                        // $redirect=name[:priority].
                        string rv = val ?? "";
                        int colon = rv.LastIndexOf(':');
                        // "noopjs:5" gives name "noopjs", priority 5; a suffix that is not a
                        // number stays part of the name.
                        if (colon > 0 && int.TryParse(rv[(colon + 1)..], out int prio))
                        { f.RedirectPriority = prio; rv = rv[..colon]; }
                        if (rv == "none" || rv.Length == 0) { f.RedirectNone = true; }
                        else { f.Redirect = rv; }
                        // When several redirect options appear, the last one decides this flag.
                        f.RedirectRule = name == "redirect-rule";
                        break;
                    // Legacy aliases.
                    case "empty": f.Redirect = "empty"; break;
                    case "mp4": f.Redirect = "noopmp4-1s"; break;
                    case "rewrite":
                        // $rewrite=abp-resource:name, uBO's resource-path rewrite.
                        if (val is not null && val.StartsWith("abp-resource:"))
                            f.Redirect = val[13..];
                        else return;
                        break;
                    case "method": f.Method = val?.ToLowerInvariant(); break;
                    // The rule is dropped rather than applied without the option.
                    default: return; // unknown option: drop the rule
                }
            }

        if (hadType || typeOff != 0)
        {
            // Only negations: "$~script" means AllNormal minus Script.
            if (!hadType) typeOn = ReqType.AllNormal;
            f.Types = typeOn & ~typeOff;
            // All types cancelled leaves nothing to match, though a $document exception still goes
            // on.
            if (f.Types == 0 && !f.WholeDocument) return;
            // A rule for popups only has nothing to block here.
            if (f.Types == ReqType.Popup) return;
            f.Types &= ~ReqType.Popup;
        }

        if (badFilter)
        {
            // $badfilter names the rule it disables (raw text after the marker).
            _badFilters.Add(line.Replace(",badfilter", "").Replace("$badfilter,", "$").Replace("$badfilter", ""));
            // A $badfilter line is only recorded; it is never parsed, counted or filed.
            return;
        }

        // A pattern with a regex that fails to compile drops the rule before it is counted.
        if (!ParsePattern(f, body)) return;
        NetworkCount++;

        // Redirect rules block and serve a replacement; a bare $redirect
        // without "rule" keyword blocks as usual.
        if (f.Redirect is not null || f.RedirectNone)
        {
            // Redirect maps follow the same host, token, site and generic order as the blocking
            // maps.
            if (f.HostOnly is not null)
            { if (!_rdHost.TryGetValue(f.HostOnly, out var rd)) _rdHost[f.HostOnly] = rd = []; rd.Add(f); }
            else
            {
                string? rt = BestToken(body, f);
                if (rt is not null)
                { if (!_rdTok.TryGetValue(rt, out var rd)) _rdTok[rt] = rd = []; rd.Add(f); }
                else if (!FileBySite(f, _rdSite)) _rdAny.Add(f);
            }
            // A plain $redirect falls through and is also filed as an ordinary blocking rule.
            if (f.RedirectRule || f.Exception) return; // rule form injects, exception permits
        }

        if (f.Exception && (f.WholeDocument || f.ElemHide || f.GenericHide || f.SpecificHide))
        {
            _pageAllow.Add(f);
            // A page exception that also lists types is filed again as a normal exception.
            if (!hadType) return;
        }

        // ||host^ shape: host is the leading label; anything but a plain
        // hostname in front of ^ falls through to the generic bucket.
        if (f.HostOnly is not null)
        {
            var m = f.Exception ? _hostAllow : _hostBlock;
            if (!m.TryGetValue(f.HostOnly, out var l)) m[f.HostOnly] = l = [];
            l.Add(f);
            return;
        }

        string? best = BestToken(body, f);
        if (best is not null)
        {
            var m = f.Exception ? _tokAllow : _tokBlock;
            if (!m.TryGetValue(best, out var l)) m[best] = l = [];
            l.Add(f);
        }
        else if (!FileBySite(f, f.Exception ? _siteAllow : _siteBlock))
            (f.Exception ? _anyAllow : _anyBlock).Add(f);
    }

    // Split $options on commas, keeping commas inside /regex/ values.
    static IEnumerable<string> SplitOptions(string opts)
    {
        List<string> parts = [];
        var cur = new StringBuilder();
        bool inRe = false;
        for (int i = 0; i < opts.Length; i++)
        {
            char c = opts[i];
            // Because && binds before ||, a '/' just after '=' opens a regex and, once inside, any
            // '/' closes it: "domain=/a,b/,script" splits into "domain=/a,b/" and "script".
            if (c == '/' && (i > 0 && opts[i - 1] == '=' || inRe)) inRe = !inRe;
            if (c == ',' && !inRe) { parts.Add(cur.ToString()); cur.Clear(); }
            else cur.Append(c);
        }
        parts.Add(cur.ToString());
        return parts;
    }

    // C# regexes mis-handle a couple of ABP constructs. Reject the rule rather
    // than let one bad pattern throw later at match time.
    static bool ValidRegex(string src, bool matchCase)
    {
        // The Regex is built only to test the pattern and is then thrown away; any exception
        // rejects it.
        try { _ = new Regex(src, RxOpts | (matchCase ? 0 : RegexOptions.IgnoreCase), RxTimeout); return true; }
        catch { return false; }
    }

    bool ParsePattern(NetFilter f, string p)
    {
        if (p.Length == 0 || p == "*") return true; // matches everything

        // /regex/ form — just compile it.
        if (p.Length > 2 && p[0] == '/' && p[^1] == '/')
        {
            var raw = p[1..^1];
            if (!ValidRegex(raw, f.MatchCase)) return false;
            f.RxSource = raw;
            f.IsRegexRule = true;
            f.Prefilter = RegexLiteral(raw, f.MatchCase);
            return true;
        }

        // Match lowercases the URL it matches against, so patterns are lowercased too unless
        // match-case.
        if (!f.MatchCase) p = p.ToLowerInvariant();

        // ||host^ with nothing else: pure host lookup, no regex needed.
        if (p.StartsWith("||"))
        {
            var rest = p[2..];
            string? host =
                rest.EndsWith("^|") ? rest[..^2] :
                rest.EndsWith('^') ? rest[..^1] : null;
            // || can also anchor a path (||doubleclick.net/path). Only a
            // pure hostname indexes as a host bucket; anything else falls
            // through to the regex matcher.
            if (host is not null && host.Length > 0 &&
                host.All(c => char.IsLetterOrDigit(c) || c == '.' || c == '-' || c == '_') &&
                !host.StartsWith('.'))
            { f.HostOnly = host.ToLowerInvariant(); return true; }
        }

        // No wildcards or anchors at all: substring, no regex.
        if (p.IndexOfAny(['*', '^', '|']) < 0)
        { f.Literal = p; return true; }

        // General case: compile to a regex.
        var sb = new StringBuilder();
        int start = 0;
        if (p.StartsWith("||"))
        {
            // Host anchor: match at a label boundary after the scheme.
            sb.Append(@"^[a-z][a-z0-9+.\-]*:(?://)?(?:[^/?#]*\.)?");
            start = 2;
        }
        else if (p.StartsWith('|')) { sb.Append('^'); start = 1; }

        // p.Length > start keeps a lone "|" as just "^" instead of both anchors.
        bool endAnchor = p.Length > start && p.EndsWith('|');
        int end = endAnchor ? p.Length - 1 : p.Length;

        for (int i = start; i < end; i++)
        {
            char c = p[i];
            switch (c)
            {
                case '*':
                    // Collapse runs; each * is a greedy wildcard.
                    if (sb.Length == 0 || !sb.ToString().EndsWith(".*")) sb.Append(".*");
                    break;
                case '^':
                    // Separator: anything that isn't letter, digit, or one of . - % or end of string
                    sb.Append(@"(?:[^\w\-.%]|$)");
                    break;
                default:
                    sb.Append(Regex.Escape(c.ToString()));
                    break;
            }
        }
        if (endAnchor) sb.Append('$');

        f.RxSource = sb.ToString();

        // Literal fragment for prefiltering: the longest run of plain chars.
        string lit = "";
        // Anchors split off too: "||ads.example.com/banner*.gif" yields "ads.example.com/banner".
        foreach (var part in p.Split('*', '^', '|'))
            if (part.Length > lit.Length) lit = part;
        // Runs shorter than 3 chars are too common to prefilter with.
        if (lit.Length >= 3) f.Prefilter = lit;

        return true;
    }

    // Best effort: a literal chain inside a regex source, for prefiltering.
    // Anything fancier is left unfiltered.
    static string? RegexLiteral(string src, bool matchCase)
    {
        // Alternation at the top level means no single required literal.
        if (src.Contains('|')) return null;
        string best = "";
        var cur = new StringBuilder();
        void Flush() { if (cur.Length > best.Length) best = cur.ToString(); cur.Clear(); }
        int bracket = 0, paren = 0;
        for (int i = 0; i < src.Length; i++)
        {
            char c = src[i];
            // An escape and the char after it both end the run, so "ab\dcd" yields runs "ab" and
            // "cd".
            if (c == '\\') { Flush(); i++; continue; }
            if (c == '[') { bracket++; Flush(); continue; }
            if (c == ']') { bracket--; continue; }
            if (c == '(') { paren++; Flush(); continue; }   // groups may be optional/alternated
            if (c == ')') { paren--; Flush(); continue; }
            if (bracket > 0 || paren > 0) continue;
            if (c is '*' or '?' || c == '{')
            {   // quantified char is optional, and a {n,m} count is no literal
                // In "abc*" the run keeps only "ab", since 'c' may be absent.
                if (cur.Length > 0) cur.Length--; Flush();
                // IndexOf gives -1 for a missing '}', and Math.Max then leaves i where it is.
                if (c == '{') i = Math.Max(i, src.IndexOf('}', i));
                continue;
            }
            if (c is '$' or '+' or '.' or '^') { Flush(); continue; }
            if (char.IsLetterOrDigit(c) || c is '!' or '"' or '#' or '%' or '&' or '\'' or ',' or '-' or '/' or ':' or ';' or '=' or '@' or '_' or '~') cur.Append(c);
            else Flush();
        }
        Flush();
        if (best.Length < 3) return null;
        return matchCase ? best : best.ToLowerInvariant();
    }

    // Widest literal run in a rule, scored the way uBO scores tokens:
    // a token every rule will share is a bad bucket to live in.
    static string? BestToken(string pattern, NetFilter f)
    {
        // Regex rules can't be prefiltered on a literal token; the
        // Prefilter field already does that work at match time.
        if (f.IsRegexRule) return null;
        if (pattern.Length == 0) return null;
        // URL tokens come from the lowercased URL, so the rule's must too.
        string p = pattern.ToLowerInvariant();
        // Score is the token length, less 50 for common tokens, so any other bound token of 2+
        // chars wins, but a common one is used when nothing else is bound.
        string? best = null; int score = -1;
        int i = 0;
        // A leading | anchor counts as a boundary.
        bool leadAnchor = p.StartsWith('|');
        while (i < p.Length)
        {
            if (!IsTokChar(p[i])) { i++; continue; }
            int s = i;
            while (i < p.Length && IsTokChar(p[i])) i++;
            char lb = s == 0 ? (leadAnchor ? '|' : '\0') : p[s - 1];
            // A token reaching either end of the pattern counts as unbound and is skipped.
            char rb = i >= p.Length ? (p.EndsWith('|') ? '|' : '\0') : p[i];
            // A token with an open end or a * beside it may be cut short,
            // so it is no good for indexing.
            bool leftBound = lb != '\0' && lb != '*';
            bool rightBound = rb != '\0' && rb != '*';
            if (!leftBound || !rightBound) continue;
            var t = p[s..i];
            // Single-char tokens are never produced from URLs either, so they could never be
            // probed.
            if (t.Length < 2) continue;
            // In "||example.com/ads/" the bound tokens are example (7), com (3) and ads (3), so
            // example wins unless common.
            int tokenScore = t.Length + (CommonTokens.Contains(t) ? -50 : 0);
            if (tokenScore > score) { score = tokenScore; best = t; }
        }
        return best;
    }

    static bool IsTokChar(char c) =>
        c is >= 'a' and <= 'z' or >= '0' and <= '9' or '%';

    sealed class Req
    {
        public string Url = "", UrlRaw = "", Host = "", PageHost = "";
        public ReqType Type;
        public string Method = "get";
        public bool ThirdParty;
        public List<string>? Tokens;
    }

    public static string HostOf(string url)
    {
        int s = url.IndexOf("://", StringComparison.Ordinal);
        // A URL without "://" has no host.
        if (s < 0) return "";
        s += 3;
        int e = s;
        while (e < url.Length && url[e] != '/' && url[e] != '?' && url[e] != '#') e++;
        var h = url[s..e];
        int at = h.LastIndexOf('@');
        if (at >= 0) h = h[(at + 1)..];
        if (h.StartsWith('['))
        {
            // IPv6 literal: "[::1]:8080" — drop brackets and port.
            int close = h.IndexOf(']');
            // An unclosed bracket returns the text as is, not lowercased.
            return close > 0 ? h[1..close].ToLowerInvariant() : h;
        }
        int c = h.IndexOf(':');
        if (c >= 0) h = h[..c];
        return h.ToLowerInvariant().TrimEnd('.');
    }

    public Verdict Match(string url, string pageUrl, ReqType type, string method = "GET")
    {
        // Only http(s) and ws(s) URLs are checked; anything else is allowed.
        if (!(url.StartsWith("http", StringComparison.OrdinalIgnoreCase)
              || url.StartsWith("ws", StringComparison.OrdinalIgnoreCase))) return Verdict.Allow;
        var req = new Req
        {
            UrlRaw = url, Url = url.ToLowerInvariant(),
            Host = HostOf(url), PageHost = HostOf(pageUrl),
            Type = type, Method = method.ToLowerInvariant(),
        };
        // With no page URL the request is its own page, so it counts as first-party.
        if (req.PageHost.Length == 0) req.PageHost = req.Host;
        req.ThirdParty = Psl.Registrable(req.Host) != Psl.Registrable(req.PageHost);

        // Blocking hit? $important blocks override exceptions outright.
        var important = Find(req, _hostBlock, _tokBlock, _anyBlock, importantOnly: true);
        var block = important
                 ?? Find(req, _hostBlock, _tokBlock, _anyBlock, importantOnly: false);
        if (block is null)
        {
            // No blocking rule. Maybe a redirect rule wants the request.
            var rd = BestRedirect(req, requireBlocking: false);
            return rd is { RedirectRule: false } && Find(req, _hostAllow, _tokAllow, _anyAllow, false) is null
                ? new Verdict { Block = true, Redirect = rd.Redirect, Filter = rd.Text } : Verdict.Allow;
        }
        if (important is null && Find(req, _hostAllow, _tokAllow, _anyAllow, false) is { }) return Verdict.Allow; // exception wins

        var rule = BestRedirect(req, requireBlocking: true);
        // The verdict names the blocking rule even when the replacement comes from another rule.
        return new Verdict { Block = true, Redirect = rule?.Redirect, Filter = block.Text };
    }

    NetFilter? BestRedirect(Req r, bool requireBlocking)
    {
        NetFilter? best = null;
        bool excepted = false;
        List<NetFilter> pool = [];
        string h = r.Host;
        while (h.Length > 0)
        {
            // "a.b.com" probes "a.b.com", "b.com", then "com".
            if (_rdHost.TryGetValue(h, out var l)) pool.AddRange(l);
            int dot = h.IndexOf('.');
            if (dot < 0) break;
            h = h[(dot + 1)..];
        }
        if (_rdTok.Count > 0)
        {
            r.Tokens ??= Tokens(r.Url);
            foreach (var t in r.Tokens)
                if (_rdTok.TryGetValue(t, out var l)) pool.AddRange(l);
        }
        pool.AddRange(_rdAny);
        pool.AddRange(BySite(_rdSite, r.PageHost));
        foreach (var f in pool)
        {
            if (f.Bad || !Applies(f, r) || !f.PatternMatches(r.Url, r.UrlRaw, r.Host)) continue;
            // Any matching exception clears every redirect for this request.
            if (f.Exception || f.RedirectNone) { if (f.Exception) excepted = true; continue; }
            if (!requireBlocking && f.RedirectRule) continue;
            // Strictly higher priority replaces; on a tie the first found stays, in host, token,
            // generic, site order.
            if (best is null || f.RedirectPriority > best.RedirectPriority) best = f;
        }
        return excepted ? null : best;
    }

    // Walk ||-anchored hosts from most to least specific, then probe token
    // buckets, then the generic pool. Stops at the first hit.
    NetFilter? Find(Req r, Dictionary<string, List<NetFilter>> hosts,
                    Dictionary<string, List<NetFilter>> toks, List<NetFilter> any, bool importantOnly)
    {
        string h = r.Host;
        while (h.Length > 0)
        {
            // Host buckets need no pattern test; Applies checks the HostOnly domain.
            if (hosts.TryGetValue(h, out var l))
                foreach (var f in l)
                    if (!importantOnly || f.Important)
                        if (!f.Bad && Applies(f, r)) return f;
            int dot = h.IndexOf('.');
            if (dot < 0) break;
            h = h[(dot + 1)..];
        }
        if (toks.Count > 0)
        {
            r.Tokens ??= Tokens(r.Url);
            foreach (var t in r.Tokens)
                if (toks.TryGetValue(t, out var l))
                    foreach (var f in l)
                        if (!importantOnly || f.Important)
                            if (!f.Bad && Applies(f, r) && f.PatternMatches(r.Url, r.UrlRaw, r.Host)) return f;
        }
        foreach (var f in any)
            if (!importantOnly || f.Important)
                if (!f.Bad && Applies(f, r) && f.PatternMatches(r.Url, r.UrlRaw, r.Host)) return f;
        // The first hit wins, not the most specific; the site map is picked by which generic list
        // was passed.
        foreach (var f in BySite(ReferenceEquals(any, _anyBlock) ? _siteBlock : _siteAllow, r.PageHost))
            if (!importantOnly || f.Important)
                if (!f.Bad && Applies(f, r) && f.PatternMatches(r.Url, r.UrlRaw, r.Host)) return f;
        return null;
    }

    // Tokenise once per URL; probe every bucket the URL could possibly be in.
    static List<string> Tokens(string url)
    {
        var list = new List<string>();
        var seen = new HashSet<string>();
        int i = 0;
        while (i < url.Length)
        {
            if (!IsTokChar(url[i])) { i++; continue; }
            int s = i;
            while (i < url.Length && IsTokChar(url[i])) i++;
            // Under 2 chars is skipped, as BestToken also does, and seen keeps each token once.
            if (i - s < 2) continue;
            var t = url[s..i];
            if (seen.Add(t)) list.Add(t);
        }
        return list;
    }

    bool Applies(NetFilter f, Req r)
    {
        if ((f.Types & r.Type) == 0) return false;
        if (f.Party == 1 && r.ThirdParty) return false;
        if (f.Party == 3 && !r.ThirdParty) return false;
        // "~post" bars only POST; "get|head" allows only those two, since any positive entry makes
        // the list exclusive.
        var methods = f.Method?.Split('|');   // ~name: every method but that one
        if (methods is not null && (methods.Contains("~" + r.Method)
            || methods.Any(m => !m.StartsWith('~')) && !methods.Contains(r.Method))) return false;
        if (f.Domains is not null && !f.Domains.Matches(r.PageHost, Psl)) return false;
        if (f.To is not null && !f.To.Matches(r.Host, Psl)) return false;
        if (f.DenyAllow is not null)
            foreach (var d in f.DenyAllow)
                if (r.Host == d || r.Host.EndsWith("." + d)) return false;
        // ||host hostname shape: filter host itself or any subdomain of it.
        if (f.HostOnly is not null)
        {
            // Checking the char before the suffix keeps "xa.com" from matching "a.com".
            if (r.Host != f.HostOnly && !(r.Host.EndsWith(f.HostOnly) && r.Host[r.Host.Length - f.HostOnly.Length - 1] == '.')) return false;
        }
        return true;
    }

    (bool WholeDoc, bool ElemHide, bool Generic, bool SpecificHide) PageExceptions(string pageUrl)
    {
        bool off = false, h = false, gh = false, sh = false;
        var url = pageUrl.ToLowerInvariant();
        // The page itself is tested; type and party are not checked here.
        var req = new Req { UrlRaw = pageUrl, Url = url, Host = HostOf(pageUrl), Type = ReqType.Document };
        req.PageHost = req.Host;
        foreach (var f in _pageAllow)
        {
            if (f.Bad) continue;
            if (f.Domains is not null && !f.Domains.Matches(req.Host, Psl)) continue;
            if (!f.PatternMatches(url, pageUrl, req.Host)) continue;
            if (f.HostOnly is not null && req.Host != f.HostOnly && !req.Host.EndsWith("." + f.HostOnly)) continue;
            // Flags are ORed over every matching exception.
            off |= f.WholeDocument; h |= f.ElemHide; gh |= f.GenericHide; sh |= f.SpecificHide;
        }
        return (off, h, gh, sh);
    }

    public bool PageIsOff(string pageUrl) => PageExceptions(pageUrl).WholeDoc;

    // Everything the content script needs for one page load.
    public PageRules RulesFor(string pageUrl)
    {
        var pr = new PageRules();
        var host = HostOf(pageUrl);
        var (off, eh, gh, sh) = PageExceptions(pageUrl);
        // A whole-page exception returns nothing else: no CSS, no scriptlets.
        if (off) { pr.Off = true; return pr; }

        // generichide or elemhide turns off the generic catalogue.
        pr.GenericHide = gh || eh;

        // First: gather the exception selectors that apply here.
        // They only ever un-hide, and we drop matching hide rules below.
        // An empty +js() exception turns off every scriptlet here.
        var exSet = new HashSet<string>(StringComparer.Ordinal);
        bool noScripts = false;
        foreach (var key in HostKeys(host))
        {
            if (!_specificEx.TryGetValue(key, out var l)) continue;
            foreach (var (doms, sel) in l)
            {
                if (doms is not null && !doms.Matches(host, Psl)) continue;
                if (sel == "+js()") noScripts = true;
                // Stored without the leading # or ? so hide rules can be compared by bare
                // selector; "+js()" itself is stored as is.
                exSet.Add(sel.StartsWith('#') || sel.StartsWith('?') ? sel[1..] : sel);
            }
        }

        var css = new StringBuilder();
        var emitted = new HashSet<string>();

        if (!eh && !sh)
            foreach (var key in HostKeys(host))
            {
                if (!_specific.TryGetValue(key, out var l)) continue;
                foreach (var (doms, sel) in l)
                {
                    if (doms is not null && !doms.Matches(host, Psl)) continue;
                    // The same selector reached through several host keys is emitted once.
                    if (!emitted.Add(sel)) continue;
                    var bare = sel.StartsWith('#') || sel.StartsWith('?') ? sel[1..] : sel;
                    if (exSet.Contains(bare) || _genericSelectorExceptAll.Contains(bare)) continue;
                    if (sel.StartsWith("+js("))
                    { if (!noScripts && !exSet.Contains(sel)) AddScriptlet(pr, sel, exSet); }
                    else if (sel[0] == '?') pr.Procedural.Add(bare);
                    else css.Append(bare).Append("{display:none!important}\n");
                }
            }

        // On hide-exempt pages the site's scriptlets still run.
        else if (!noScripts)
            foreach (var key in HostKeys(host))
            {
                if (!_specific.TryGetValue(key, out var l)) continue;
                foreach (var (doms, sel) in l)
                {
                    if (doms is not null && !doms.Matches(host, Psl)) continue;
                    if (!emitted.Add(sel)) continue;
                    var bare = sel.StartsWith('#') || sel.StartsWith('?') ? sel[1..] : sel;
                    if (!sel.StartsWith("+js(") || noScripts || exSet.Contains(sel) || exSet.Contains(bare)) continue;
                    AddScriptlet(pr, sel, exSet);
                }
            }

        // Generic scriptlets run even on hide-exempt pages.
        if (!noScripts)
            foreach (var s in _genericScriptlets)
                if (!exSet.Contains(s))
                    AddScriptlet(pr, s, exSet);

        if (!pr.GenericHide && !eh)
        {
            foreach (var s in _genericComplex)
                if (!exSet.Contains(s) && !_genericSelectorExceptAll.Contains(s))
                    css.Append(s).Append("{display:none!important}\n");
            foreach (var (doms, sel) in _genericExcept)
                if (doms.Matches(host, Psl) && !exSet.Contains(sel))
                    css.Append(sel).Append("{display:none!important}\n");
        }

        pr.Css = css.ToString();

        // Procedural rules limited to :style() are valid CSS here.
        for (int i = pr.Procedural.Count - 1; i >= 0; i--)
        {
            var op = pr.Procedural[i];
            int k = op.LastIndexOf(":style(", StringComparison.Ordinal);
            // k <= 0 means no ":style(" or no selector before it: "div.ad:style(color:red)"
            // becomes "div.ad{color:red}".
            if (k <= 0 || !op.EndsWith(')') || IsProcedural(op[..k])) continue;
            // 7 is the length of ":style(".
            pr.Css += $"{op[..k]}{{{op[(k + 7)..^1]}}}\n";
            pr.Procedural.RemoveAt(i);
        }
        return pr;
    }

    void AddScriptlet(PageRules pr, string rule, HashSet<string> exceptions)
    {
        var args = ScriptletArgs(rule);
        if (args is null || args.Length == 0 || args[0].Length == 0) return;
        // An exception naming just the scriptlet, as in "+js(name)", disables it with any
        // arguments.
        if (exceptions.Contains("+js(" + args[0] + ")")) return;
        // Skipped only when name and every argument match.
        if (pr.Scriptlets.Any(s => s.SequenceEqual(args))) return; // dedupe generic vs specific
        pr.Scriptlets.Add(args);
    }

    // Split a ##+js(name, args) rule into its name + argument strings.
    // Commas inside quotes don't split.
    public static string[]? ScriptletArgs(string rule)
    {
        if (!rule.StartsWith("+js(") || !rule.EndsWith(')')) return null;
        var inner = rule[4..^1];
        // +js accepts quoted and unquoted forms; quotes are stripped.
        var args = new List<string>();
        var cur = new StringBuilder();
        int i = 0;
        // The <= lets an empty body or a trailing comma still add a last empty argument: "+js()"
        // gives [""], which AddScriptlet rejects.
        while (i <= inner.Length)
        {
            while (i < inner.Length && inner[i] == ' ' && cur.Length == 0) i++;
            if (i < inner.Length && inner[i] is '\'' or '"' or '`' && cur.Length == 0)
            {
                var q = inner[i]; var qs = new StringBuilder();
                int j = i + 1;
                for (; j < inner.Length && inner[j] != q; j++)
                { if (inner[j] == '\\' && j + 1 < inner.Length && inner[j + 1] == q) j++; qs.Append(inner[j]); }
                int k = j + 1; while (k < inner.Length && inner[k] == ' ') k++;
                // If anything but a comma follows the closing quote, the code below re-reads the
                // argument from the opening quote, quotes and all.
                if (k >= inner.Length || inner[k] == ',')
                { args.Add(qs.ToString()); if (k >= inner.Length) break; i = k + 1; continue; }
                // not a pure quoted arg
            }
            if (i >= inner.Length) { args.Add(cur.ToString().Trim()); break; }
            if (inner[i] == '\\' && i + 1 < inner.Length && inner[i + 1] == ',') { cur.Append(','); i += 2; }
            else if (inner[i] == ',') { args.Add(cur.ToString().Trim()); cur.Clear(); if (++i < inner.Length) continue; args.Add(""); break; }
            else { cur.Append(inner[i]); i++; }
        }
        // Library names optionally carry ".js"; accept both "set-constant" and
        // "set-constant.js".
        if (args.Count > 0) args[0] = args[0].EndsWith(".js") ? args[0][..^3] : args[0];
        // "+js(set-constant.js, a, 'b,c')" gives ["set-constant", "a", "b,c"].
        return args.ToArray();
    }

    // Walk a host from specific to general, then to suffix-normalised,
    // so rules scoped to a TLD ("example.com$cosmetic") still match
    // regardless of which sibling TLD the site is served from.
    IEnumerable<string> HostKeys(string host)
    {
        var h = host;
        while (h.Length > 0)
        {
            yield return h;
            int dot = h.IndexOf('.');
            if (dot < 0) break;
            h = h[(dot + 1)..];
        }

        // Suffix-normalised: www.example.com → www.example.* → example.*
        var ns = Psl.WithoutSuffix(host);
        // The exact host keys come first, then the ".*" keys.
        while (ns.Length > 0)
        {
            yield return ns + ".*";
            int dot = ns.IndexOf('.');
            if (dot < 0) break;
            ns = ns[(dot + 1)..];
        }
    }

    // Only the buckets a page's own classes/ids name. The caller asks with
    // everything the DOM currently has so a page that calls classList.add
    // later still picks up its element-hiding rules.
    public string GenericFor(string pageUrl, IEnumerable<string> keys)
    {
        var host = HostOf(pageUrl);
        var sb = new StringBuilder();
        HashSet<string>? ex = null;
        foreach (var key in keys)
        {
            if (!_genericByKey.TryGetValue(key, out var list)) continue;
            foreach (var sel in list)
            {
                if (_genericSelectorExceptAll.Contains(sel)) continue;
                // Site exceptions are built lazily, once a selector survives the global
                // exceptions.
                ex ??= SiteSelectorExceptions(host);
                if (ex.Contains(sel)) continue;
                sb.Append(sel).Append("{display:none!important}\n");
            }
        }
        return sb.ToString();
    }

    HashSet<string> SiteSelectorExceptions(string host)
    {
        var ex = new HashSet<string>(StringComparer.Ordinal);
        foreach (var key in HostKeys(host))
            if (_specificEx.TryGetValue(key, out var l))
                foreach (var (doms, sel) in l)
                    if ((doms is null || doms.Matches(host, Psl)) && sel.StartsWith('#'))
                        ex.Add(sel[1..]);
        return ex;
    }

    public int GenericKeyCount => _genericByKey.Count;
    public string Sizes => $"hostBlock {_hostBlock.Count}, hostAllow {_hostAllow.Count}, tokBlock {_tokBlock.Count} ({_tokBlock.Values.Sum(l => l.Count)}), tokAllow {_tokAllow.Count}, anyBlock {_anyBlock.Count}, anyAllow {_anyAllow.Count}, redirects {AllRedirects.Count()} (any {_rdAny.Count}), siteBlock {_siteBlock.Count}, pageAllow {_pageAllow.Count}, biggest token buckets: " + string.Join(", ", _tokBlock.OrderByDescending(kv => kv.Value.Count).Take(8).Select(kv => $"{kv.Key}={kv.Value.Count}"));
    public string Why(string url, string page, ReqType t)
    {
        // Method keeps its "get" default, and $important and page exceptions are left out; the
        // first block and first allow are reported side by side.
        var r = new Req { UrlRaw = url, Url = url.ToLowerInvariant(), Host = HostOf(url), PageHost = HostOf(page), Type = t };
        r.ThirdParty = Psl.Registrable(r.Host) != Psl.Registrable(r.PageHost);
        var b = Find(r, _hostBlock, _tokBlock, _anyBlock, false);
        var x = Find(r, _hostAllow, _tokAllow, _anyAllow, false);
        return $"block={b?.Text} allow={x?.Text} 3p={r.ThirdParty}";
    }
    public int GenericComplexCount => _genericComplex.Count;
}
