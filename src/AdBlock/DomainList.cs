namespace AlnoLio.AdBlock;

// A rule's list of sites: $domain=a.com|~b.a.com, or the a.com,~b.a.com in
// front of a cosmetic rule. "name.*" stands for name under any public suffix.
internal sealed class DomainList
{
    /// <summary>
    /// Entries keep their parse order and are lowercased; a name may end in ".*".
    /// </summary>
    readonly List<(string Name, bool Exclude)> _entries = [];

    public bool HasInclude { get; private set; }

    public IEnumerable<string> Includes => _entries.Where(e => !e.Exclude).Select(e => e.Name);

    public static DomainList Parse(string text, char sep)
    {
        var d = new DomainList();
        foreach (var raw in text.Split(sep))
        {
            var name = raw.Trim().ToLowerInvariant();
            bool exclude = name.StartsWith('~');
            if (exclude) name = name[1..].Trim();
            // uBO's /regex/ entries are not supported: they name nothing here,
            // but an included one still keeps the rule off every other site.
            if (name.StartsWith('/')) { d.HasInclude |= !exclude; continue; }
            if (name.Length == 0) continue;
            d._entries.Add((name, exclude));
            d.HasInclude |= !exclude;
        }
        return d;
    }

    // The longest entry that hits the host decides; on a tie the exclusion
    // wins. No hit means yes only for a list of exclusions.
    public bool Matches(string host, Suffixes psl)
    {
        string? bare = null;
        int longest = -1;
        // With no hit, a list of only exclusions says yes: "~b.com" matches every host but b.com
        // and its subdomains.
        bool result = !HasInclude;
        foreach (var (name, exclude) in _entries)
        {
            bool hit;
            if (name.EndsWith(".*"))
            {
                // Worked out once, and only if some entry ends in ".*".
                bare ??= psl.WithoutSuffix(host);
                var entity = name[..^2];
                hit = bare.Length > 0 && (bare == entity || bare.EndsWith("." + entity));
            }
            else hit = host == name || host.EndsWith("." + name);
            // With a.com and ~a.com both hitting x.a.com at length 5, the exclusion wins whatever
            // its order.
            if (!hit || name.Length < longest || (name.Length == longest && !exclude)) continue;
            longest = name.Length;
            result = !exclude;
        }
        return result;
    }
}
