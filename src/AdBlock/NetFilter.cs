using System;
using System.Text.RegularExpressions;

namespace AlnoLio.AdBlock
{
    // One ad/popup blocking rule. Network options (blocking, redirecting) and
    // cosmetic options (element hiding) live in the same structure.

    internal sealed class NetFilter
    {
        /// <summary>The rule's raw line, as its list gives it.</summary>
        public string Text = "";
        public bool Exception;          // @@ prefix
        public bool Important;          // $important
        public bool MatchCase;          // $match-case / $matchCase
        public sbyte Party = 0;         // 0 any, 1 first-party only ($first-party/$1p), 3 third-party only ($third-party/$3p)

        public ReqType Types = ReqType.AllNormal;
        public DomainList? Domains;     // $domain / $from / $from=  (initiator domains)
        public DomainList? To;          // $to = (target domains)

        // $denyAllow=domain1|domain2
        public string[]? DenyAllow;

        // $redirect / $redirect-rule: serve a neutralized local resource instead
        // of cancelling.
        public string? Redirect;
        public bool RedirectRule;
        public int RedirectPriority;        // ,priority=N ranking among redirect rules
        public bool RedirectNone;           // $redirect=none: an exception that only cancels redirects

        // Cosmetic side:
        public bool ElemHide;           // $elemhide
        public bool GenericHide;        // $generichide
        public bool SpecificHide;       // $specifichide
        public bool WholeDocument;      // $document
        public string? Method;          // $method=get|post|head...

        // Matching pattern:
        public string? HostOnly;        // set when the pattern is a pure ||host
        public string? Literal;         // plain substring pattern
        public string? RxSource;        // regex source, compiled lazily
        public bool IsRegexRule;
        public string? Prefilter;       // literal fragment of the pattern, cheap
                                        // reject before Regex

        public bool Bad;

        private Regex? _rx;
        private bool _rxFailed;

        public bool PatternMatches(string url, string urlRaw, string host)
        {
            // url = lowercase form, urlRaw = raw URL
            // (for $match-case rules, which must keep query casing).
            if (HostOnly != null)
                return host == HostOnly || (host.EndsWith(HostOnly, StringComparison.Ordinal)
                                            && host[host.Length - HostOnly.Length - 1] == '.');

            string u = MatchCase ? urlRaw : url;
            if (Literal != null)
                return u.Contains(Literal, StringComparison.Ordinal);

            // Cheap reject before Regex when a literal fragment was extracted.
            if (Prefilter != null && !u.Contains(Prefilter, StringComparison.Ordinal))
                return false;

            if (RxSource == null)
                return true;
            if (_rx == null)
            {
                if (_rxFailed) return false;
                try
                {
                    RegexOptions opt = RegexOptions.CultureInvariant;
                    if (!MatchCase) opt |= RegexOptions.IgnoreCase;
                    _rx = new Regex(RxSource, opt, TimeSpan.FromMilliseconds(20));
                }
                catch
                {
                    _rxFailed = true;
                    return false;
                }
            }
            try { return _rx.IsMatch(u); }
            catch (RegexMatchTimeoutException) { return false; }
        }
    }
}
