namespace AlnoLio.AdBlock;

public sealed partial class FilterEngine
{
    void AddCosmetic(string domains, string body, bool exception, char kind, bool trusted)
    {
        if (kind is '$' or '%') { SkippedCount++; return; } // not handled
        if (body.StartsWith('^')) { SkippedCount++; return; } // HTML-filtering syntax, not CSS
        body = body.Trim();
        if (body.Length == 0) return;

        var d = domains.Length > 0 ? DomainList.Parse(domains, ',') : null;
        // This is counted before the scriptlet checks, so rules rejected below are still counted
        // here.
        CosmeticCount++;

        // Scriptlet rule: +js(name, args...).
        bool scriptlet = body.StartsWith("+js(") && body.EndsWith(')');
        // Untrusted lists may not use trusted- scriptlets.
        if (scriptlet && !trusted && body.Contains("trusted-")) { SkippedCount++; return; }
        if (scriptlet)
        {
            var parsed = ScriptletArgs(body);
            if (parsed is null) { SkippedCount++; return; }
            // For example, the args set and a,b become "+js(set, a\,b)".
            body = Canon(parsed); // key on the parsed call, not list quoting
        }
        bool procedural = kind == '?' || (!scriptlet && IsProcedural(body));
        // The prefix keeps scriptlets ("+js("), procedural ("?") and plain ("#") selectors apart
        // in one string.
        string selector =
            scriptlet ? body :
            procedural ? "?" + body :
            "#" + body;

        // No includes means either no domains at all or only exclusions; both count as generic
        // rules.
        if (d is null || !d.HasInclude)
        {
            if (exception)
            {
                // Selector exceptions only matter as hide suppressions; scriptlet
                // exceptions matter while the page is being modified (too late).
                if (d is null && !scriptlet) _genericSelectorExceptAll.Add(body);
                return;
            }
            if (scriptlet)
            {
                if (d is null) _genericScriptlets.Add(body);
                return;
            }
            if (procedural) { SkippedCount++; return; }
            if (d is not null)
            {
                _genericExcept.Add((d, body));
                return;
            }
            // Duplicate generic selectors stop here, so each is indexed once.
            if (!_genericSeen.Add(body)) return;
            // For example, ".ad-box > a" is keyed as ".ad-box", while "#a\:b" and a bare "." get
            // no key and fall into the complex list.
            var key = SimpleKey(body);
            if (key is not null)
            {
                if (!_genericByKey.TryGetValue(key, out var l)) _genericByKey[key] = l = [];
                l.Add(body);
            }
            else _genericComplex.Add(body);
            return;
        }

        // Scoped to one or more entities
        var map = exception ? _specificEx : _specific;
        foreach (var inc in d.Includes)
        {
            if (!map.TryGetValue(inc, out var l)) map[inc] = l = [];
            // The whole domain list is stored with each entry, so its exclusions stay attached to
            // it.
            l.Add((d, selector));
        }
    }

    static bool IsProcedural(string sel)
    {
        foreach (var op in ProceduralOps)
            if (sel.Contains(op, StringComparison.Ordinal)) return true;
        return false;
    }

    // Canonical form: single-space commas, \, escape kept as-is.
    public static string Canon(string[] args)
        => "+js(" + string.Join(", ", args.Select(a => a.Replace(",", @"\,"))) + ")";

    static string? SimpleKey(string sel)
    {
        if (sel.Length < 2) return null;
        char k = sel[0];
        if (k != '.' && k != '#') return null;
        int i = 1;
        while (i < sel.Length && (char.IsLetterOrDigit(sel[i]) || sel[i] == '-' || sel[i] == '_')) i++;
        // Needs a real class/id name, not a bare "." or "#".
        if (i == 1 || (i < sel.Length && sel[i] == '\\')) return null; // escaped char
        return sel[..i];
    }

}
