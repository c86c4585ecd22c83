using Xunit;

namespace AlnoLio.Tests;

public class SettingsTests : IDisposable
{
    readonly string _dir = Directory.CreateTempSubdirectory("bothy-settings-").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    [Fact]
    public void What_is_saved_loads_back_the_same()
    {
        // A folder that isn't there yet: Save makes it.
        var path = Path.Combine(_dir, "new", "settings.json");
        var s = Settings.Load(path);
        var synced = new DateTime(2025, 3, 14, 9, 26, 53);
        s.HomePage = "https://www.bbc.co.uk/news";
        s.AskBeforeClosingTabs = false;
        s.AdAllowedSites.Add("example.org");
        s.SitePermissions["https://a.example"] = new() { ["camera"] = "allow" };
        s.PwGenRules["https://b.example"] = new PwRule { Length = 12, Symbols = false };
        s.LastSync = synced;
        s.DarkLat = 57.48;
        s.Save();

        var back = Settings.Load(path);
        Assert.Equal("https://www.bbc.co.uk/news", back.HomePage);
        Assert.False(back.AskBeforeClosingTabs);
        Assert.Equal(["example.org"], back.AdAllowedSites);
        Assert.Equal("allow", back.SitePermissions["https://a.example"]["camera"]);
        Assert.Equal(12, back.PwGenRules["https://b.example"].Length);
        Assert.False(back.PwGenRules["https://b.example"].Symbols);
        Assert.Equal(synced, back.LastSync);
        Assert.Equal(57.48, back.DarkLat);
        Assert.Null(back.DarkLon);
        Assert.False(File.Exists(path + ".tmp"));
    }

    [Fact]
    public void A_missing_or_damaged_file_gives_the_defaults()
    {
        var path = Path.Combine(_dir, "settings.json");
        foreach (var s in new[] { Settings.Load(path), Damaged(path) })
        {
            // What the code relies on: the recommended choices, and lists it can add to at once.
            Assert.Equal("close", s.HistoryKeep);
            Assert.Equal("start", s.OpenWith);
            Assert.Equal("cloudflare", s.SecureDns);
            Assert.True(s.AskBeforeClosingTabs);
            Assert.Equal("", s.TourState);
            Assert.Null(s.LastSync);
            Assert.Null(s.DarkLat);
            Assert.Empty(s.TipsSeen);
            Assert.Empty(s.SitePermissions);
        }

        // The defaults save to the path they were asked for.
        Settings.Load(path).Save();
        Assert.True(File.Exists(path));
    }

    static Settings Damaged(string path)
    {
        File.WriteAllText(path, "{ not json");
        var s = Settings.Load(path);
        File.Delete(path);
        return s;
    }
}
