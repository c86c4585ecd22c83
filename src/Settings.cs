using System.Text.Json;
using System.Text.Json.Serialization;

namespace AlnoLio;

/// <summary>Everything the user chooses, kept as JSON in the data folder (<c>MainWindow.S</c>).
/// No WPF type here, so the tests can load and save it.</summary>
internal sealed class Settings
{
    /// <summary>
    /// One options object serves every Save, and WriteIndented puts one property on each line of
    /// the file.
    /// </summary>
    static readonly JsonSerializerOptions Json = new() { WriteIndented = true };
    /// <summary>
    /// A private field, so the serialiser neither writes nor reads it. Load sets it and Save writes
    /// there.
    /// </summary>
    string _path = "";

    // Start-up, pages and windows
    public string OpenWith { get; set; } = "start";   // "start" | "last" | "page"
    public string HomePage { get; set; } = "";
    public string SearchEngine { get; set; } = "";   // key into SearchEngines; "" = the first
    public bool AskBeforeClosingTabs { get; set; } = true;
    public bool FullScreenInTab { get; set; }
    public bool BookmarksBar { get; set; } = true;   // shown only once there is a bookmark
    /// <summary>
    /// DateTime.MinValue is earlier than any real date, so any comparison with the clock finds it
    /// already passed.
    /// </summary>
    public DateTime AskDefaultAfter { get; set; } = DateTime.MinValue;
    public bool NeverAskDefault { get; set; }
    public bool CountUsers { get; set; }   // nothing is sent unless the user allows it
    public string SeenVersion { get; set; } = "";   // the version that last started, for what's new

    // Tour and tips
    public string TourState { get; set; } = "";   // "" | "offered" | "skipped" | "part:N" | "done"
    public bool Tips { get; set; } = true;
    public List<string> TipsSeen { get; set; } = new();
    public List<string> HelpVoted { get; set; } = new();

    // Privacy: pop-ups, trackers, DNS, history, site permissions
    public bool BlockPopups { get; set; } = true;
    public List<string> PopupAllowed { get; set; } = new();
    public string TrackingLevel { get; set; } = "balanced";   // "balanced" | "strict" | "basic"
    public string CookieBanners { get; set; } = "essentials";   // "essentials" | "all" | "ask"
    public string SecureDns { get; set; } = "cloudflare";   // "cloudflare" | "quad9" | "off"
    public string HistoryKeep { get; set; } = "close";   // "close" | "1" | "7" | "30" | "forever"
    public bool SignOutWhenDeleting { get; set; }
    public Dictionary<string, Dictionary<string, string>> SitePermissions { get; set; } = new();   // origin -> kind -> "allow" | "ask" ...
    public bool MWayLocation { get; set; }   // location stays denied until allowed

    // Ad blocker
    public bool AdBlock { get; set; } = true;
    public bool AdAnnoyances { get; set; }
    public bool AdShowPage { get; set; } = true;
    public bool AdShowToday { get; set; } = true;
    public bool AdShowAll { get; set; }
    public List<string> AdAllowedSites { get; set; } = new();

    // Dark pages: the town is kept for the sunset mode; no town picked = null
    public string DarkPages { get; set; } = "off";   // "off" | "on" | "windows" | "sunset"
    public List<string> DarkLightSites { get; set; } = new();
    public string DarkTown { get; set; } = "";
    public string DarkZone { get; set; } = "";   // TimeZoneInfo id of the town
    public double? DarkLat { get; set; }
    public double? DarkLon { get; set; }

    // Passwords, autofill and leak checks
    public bool OfferToSavePasswords { get; set; } = true;
    public bool PwGenAuto { get; set; } = true;
    public Dictionary<string, PwRule> PwGenRules { get; set; } = new();   // https origin -> what it accepts
    public bool KeepUnlocked { get; set; }
    public bool CheckPasswordLeaks { get; set; } = true;
    public DateTime LeakCheckLast { get; set; } = DateTime.MinValue;
    public List<string> LeakedLogins { get; set; } = new();
    public int ClipboardClearSeconds { get; set; } = 30;
    public int PasswordAutohideSeconds { get; set; } = 30;
    public bool AutofillOn { get; set; } = true;
    public string CardCheck { get; set; } = "hello";   // "hello" | "passphrase"
    public bool HiddenMailOn { get; set; }
    public List<string> BreachEmails { get; set; } = new();
    public Dictionary<string, DateTime> BreachChecked { get; set; } = new();   // email -> last weekly check
    public List<string> BreachSeen { get; set; } = new();   // "email|breach"
    /// <summary>
    /// JsonIgnore keeps the list from being saved twice. It hands back the same list object as
    /// BreachEmails, so an add or remove through either name changes both.
    /// </summary>
    [JsonIgnore] public List<string> WatchEmails => BreachEmails;   // the same watched list under LeakWatch's name

    // Sync
    public bool SyncOn { get; set; }
    public DateTime? LastSync { get; set; }

    // Devices and phone
    public string Camera { get; set; } = "";   // "" = Windows chooses
    public string Microphone { get; set; } = "";
    public bool OfferPhoneForFiles { get; set; } = true;
    public bool PhoneMirror { get; set; }   // listens on the network, so only when asked
    public bool AssistantPort { get; set; }   // lets a local program drive the tabs, so only when asked
    public bool PipAuto { get; set; }
    public string VoicemailKeep { get; set; } = "forever";   // "heard" | "30" | "90" | "365" | "forever"

    // Side strip, messengers and containers
    public bool MWayIcon { get; set; } = true;
    public List<MessengerInfo> Messengers { get; set; } = new();
    public List<ContainerInfo> Containers { get; set; } = new();
    public Dictionary<string, string> ContainerSites { get; set; } = new();   // site -> container Id

    // Translation
    public bool TranslateOn { get; set; } = true;
    public string? TranslateTo { get; set; }   // null: the Windows language
    public List<string> TranslateAlways { get; set; } = new();
    public List<string> TranslateNever { get; set; } = new();
    public List<string> TranslateNeverSites { get; set; } = new();
    public Dictionary<string, string> TranslateNeverLang { get; set; } = new();   // lang -> when ("o")
    public TranslateDetails? TranslateDetails { get; set; }

    /// <summary>The settings in <paramref name="path"/>; the defaults when it is missing or unreadable.</summary>
    public static Settings Load(string path)
    {
        Settings? s = null;
        // Keys missing from the file keep the defaults set above, so a file with fewer settings
        // still loads. A file holding just JSON null gives null, which the next line covers.
        try { s = JsonSerializer.Deserialize<Settings>(File.ReadAllText(path)); }
        catch { }   // no file yet, or a damaged one: start afresh rather than not start
        s ??= new Settings();
        s._path = path;
        return s;
    }

    /// <summary>Writes the settings back where they came from.</summary>
    public void Save()
    {
        // A bare file name has no directory part; then nothing is created and the file goes in the
        // current directory.
        if (Path.GetDirectoryName(_path) is { Length: > 0 } dir) Directory.CreateDirectory(dir);
        // Write beside it and swap, so a crash mid-write never leaves half a file.
        var tmp = _path + ".tmp";
        // A .tmp left by an earlier failed save is simply overwritten here.
        File.WriteAllText(tmp, JsonSerializer.Serialize(this, Json));
        // Overwrite true lets the move replace the file already there; without it the move throws
        // once a file exists.
        File.Move(tmp, _path, true);
    }
}
