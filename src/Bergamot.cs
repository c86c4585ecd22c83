namespace AlnoLio;

public partial class MainWindow
{
    /// <summary>The Settings page's view of page translation (the Bergamot engine): a thin layer
    /// over the manifest functions, so there is one engine and one set of language files.</summary>
    internal static class Bergamot
    {
        // Pairs the model server has checked
        public static List<TranslateHub.Pair> Pairs =>
            (TrManifestNow()?.pairs.Values ?? Enumerable.Empty<TrPair>()).Where(p => p.@checked != null)
                .Select(p => new TranslateHub.Pair(p.from, p.to)).ToList();

        // Everything that can be translated through English: a leg into English, then a leg out of it
        public static List<TranslateHub.Pair> PivotablePairs
        {
            get
            {
                var ps = Pairs;
                var into = ps.Where(p => p.To == "en").Select(p => p.From).Append("en").Distinct().ToList();
                var outOf = ps.Where(p => p.From == "en").Select(p => p.To).Append("en").Distinct().ToList();
                return into.SelectMany(a => outOf.Where(b => b != a).Select(b => new TranslateHub.Pair(a, b))).ToList();
            }
        }

        public static bool CanTranslate(string to) => LangInstalled(to);

        public static void Remove(string to) => RemoveLang(to);

        // English is built in and the target language is in use
        public static bool RemovalDisallowed(string to) => to == "en" || to == TrTarget();

        public static async Task DownloadAsync(string to)
        {
            if (!await DownloadLangAsync(to)) throw new IOException(TrName(to) + " didn't download. Check the internet connection and try again.");
        }
    }
}
