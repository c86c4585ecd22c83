namespace AlnoLio.AdBlock;

public sealed partial class FilterEngine
{
    // Rules whose only key is a domain= option are filed under each site
    // they name, as long as they name no more than 40.
    static bool FileBySite(NetFilter f, Dictionary<string, List<NetFilter>> map)
    {
        // Lists of only exclusions, or over 40 sites, return false and the caller files the rule
        // elsewhere.
        if (f.Domains is not { HasInclude: true } || f.Domains.Includes.Count() > 40) return false;
        foreach (var inc in f.Domains.Includes)
        {
            if (!map.TryGetValue(inc, out var l)) map[inc] = l = [];
            l.Add(f);
        }
        return true;
    }

    IEnumerable<NetFilter> BySite(Dictionary<string, List<NetFilter>> map, string pageHost)
    {
        // Skips the host walk, and with it the suffix lookup, when nothing is filed by site.
        if (map.Count == 0) yield break;
        // HostKeys also yields "name.*" keys, so entries such as example.* filed above are found.
        foreach (var k in HostKeys(pageHost))
            if (map.TryGetValue(k, out var l)) foreach (var f in l) yield return f;
    }

    IEnumerable<NetFilter> AllRedirects =>
        _rdHost.Values.SelectMany(x => x).Concat(_rdTok.Values.SelectMany(x => x)).Concat(_rdAny).Concat(_rdSite.Values.SelectMany(x => x));
}
