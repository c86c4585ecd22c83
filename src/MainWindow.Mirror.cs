using System.Diagnostics;
using System.Text.Json;
using System.Windows;
using Windows.Devices.Geolocation;

namespace AlnoLio;

// State for the phone-screen helper, meeting pages, M-Way Radio and web notifications;
// the jobs themselves are in MainWindow.MeetMirror.cs.
public partial class MainWindow
{
    // The CyvaVoMirror helper (one for the app), the secret it was handed on stdin, and what it last said.
    static Process? _mirror;
    static string? _shareSecret;
    static string _mirrorState = "off";

    static string MirrorExe => Path.Combine(AppContext.BaseDirectory, "mirror", "CyvaVoMirror.exe");

    // Only ever talks to the helper on this computer, which answers at once or not at all.
    static readonly HttpClient MirrorHttp = new() { Timeout = TimeSpan.FromSeconds(5) };

    // When a meeting page in each tab last asked to share the phone (its helper page then may ask for local access).
    static readonly Dictionary<BrowserTab, DateTime> _phoneShareAsked = new();

    // M-Way Radio. Testers get the player with its map; everyone else the public site, until the apps are in the stores.
    const string MWaySite = "https://mway-radio.example/";
    const string MWayApp = MWaySite + "app";
    const string MWayPlayer = MWaySite + "player";
    const string MWayAppStore = "";       // not in the App Store yet
    const string MWayStoreAndroid = "";   // nor on Google Play
    static bool _mwayTester;

    /// <summary>Before the sat nav: when its location is allowed (Settings) but Windows has location
    /// off for apps, say so and offer Windows' switch.</summary>
    async Task CheckLocationAsync()
    {
        if (!S.MWayLocation) return;   // not allowed: the sat nav works without it
        try { if (await Geolocator.RequestAccessAsync() != GeolocationAccessStatus.Denied) return; }
        catch (Exception ex) { LogError("Location check: " + ex.Message); return; }
        if (MessageBox.Show(this, "Windows has location switched off for apps, so the sat nav can't see where you are.\n\nOpen Windows settings to turn it on?",
                "Sat nav", MessageBoxButton.YesNo, MessageBoxImage.Information) != MessageBoxResult.Yes) return;
        try { Process.Start(new ProcessStartInfo("ms-settings:privacy-location") { UseShellExecute = true }); }
        catch (Exception ex) { LogError("Location settings: " + ex.Message); }
    }

    // The app id the toasts are shown under when Bothy isn't installed from the Store.
    static string? _aumid;

    static string XmlEscape(string? s) => System.Security.SecurityElement.Escape(s ?? "") ?? "";
}
