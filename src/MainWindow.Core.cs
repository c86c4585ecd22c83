namespace AlnoLio;

// The window's shared core that needs no WPF type, so the tests can link it on its own.
public partial class MainWindow
{
    static Settings? _settings;

    /// <summary>The user's settings, read on first use: Profile.Init has set the data folder by then.</summary>
    internal static Settings S => _settings ??= Settings.Load(Path.Combine(Profile.DataDir, "settings.json"));
}
