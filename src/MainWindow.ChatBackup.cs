namespace AlnoLio;

// State of the chats' tidying and backup (MainWindow.CallsAndBackup.cs); chats are app-wide.
public partial class MainWindow
{
    /// <summary>
    /// Static, so every window shares them, as it shares the chats.
    /// </summary>
    static DateTime _lastPrune;   // the last tidy, so it runs at most hourly
    static bool _backingUp;       // a backup is on its way: don't start another
}
