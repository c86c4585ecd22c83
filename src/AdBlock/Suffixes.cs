using System.Globalization;
using System.Net;

namespace AlnoLio.AdBlock;

// Mozilla's public suffix list (ICANN and private sections), embedded as
// public_suffix_list.dat: tells which part of a host anyone can register
// under, so "bbc.co.uk" and "news.bbc.co.uk" count as one site.
public sealed class Suffixes
{
    sealed class Rules
    {
        public readonly HashSet<string> Normal = [], Wildcard = [], Exception = [];
    }

    // Every engine has its own Suffixes; the list is read once for all.
    static readonly Lazy<Rules> Shared = new(Load);

    readonly Rules _rules = Shared.Value;

    static Rules Load()
    {
        var rules = new Rules();
        var idn = new IdnMapping();
        using var stream = typeof(Suffixes).Assembly.GetManifestResourceStream("public_suffix_list.dat")!;
        using var reader = new StreamReader(stream);
        while (reader.ReadLine() is { } line)
        {
            // A rule runs to the first space; the rest of the line is ignored.
            var rule = line.Trim().Split(' ', '\t')[0];
            if (rule.Length == 0 || rule.StartsWith("//")) continue;
            var set = rules.Normal;
            if (rule.StartsWith('!')) { set = rules.Exception; rule = rule[1..]; }
            else if (rule.StartsWith("*.")) { set = rules.Wildcard; rule = rule[2..]; }
            // WebView2 hands over hosts in punycode, so the rules are kept that way.
            try { rule = idn.GetAscii(rule); } catch (ArgumentException) { }
            set.Add(rule.ToLowerInvariant());
        }
        return rules;
    }

    // How many labels at the end of the host are its public suffix. An
    // exception rule wins; an unknown top-level domain is one label.
    int SuffixLabels(string[] labels)
    {
        int n = labels.Length;
        for (int i = 0; i < n; i++)
        {
            var tail = string.Join('.', labels, i, n - i);
            if (_rules.Exception.Contains(tail)) return n - i - 1;
            if (i > 0 && _rules.Wildcard.Contains(tail)) return n - i + 1;
            if (_rules.Normal.Contains(tail)) return n - i;
        }
        return 1;
    }

    // eTLD+1: www.bbc.co.uk → bbc.co.uk. An IP address, a single label or
    // a bare suffix comes back as it is.
    public string Registrable(string host)
    {
        if (host.Length == 0 || IPAddress.TryParse(host, out _)) return host;
        var labels = host.Split('.');
        int keep = SuffixLabels(labels) + 1;
        return labels.Length <= keep ? host : string.Join('.', labels, labels.Length - keep, keep);
    }

    // The host without its public suffix: www.example.co.uk → www.example.
    // Nothing is left of an IP address or a bare suffix.
    public string WithoutSuffix(string host)
    {
        if (host.Length == 0 || IPAddress.TryParse(host, out _)) return "";
        var labels = host.Split('.');
        int rest = labels.Length - SuffixLabels(labels);
        return rest <= 0 ? "" : string.Join('.', labels, 0, rest);
    }
}
