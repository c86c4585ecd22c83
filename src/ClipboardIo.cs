using System.Windows;
using System.Windows.Threading;

namespace AlnoLio;

/// <summary>Copies secrets (passwords) so they don't linger: the clipboard is emptied after
/// S.ClipboardClearSeconds, unless something else has been copied since.</summary>
static class ClipboardIo
{
    static DispatcherTimer? _clear;

    public static void SetSecret(string s)
    {
        try { Clipboard.SetText(s); }
        catch (System.Runtime.InteropServices.COMException) { return; }   // another program holds the clipboard
        _clear?.Stop();
        var t = _clear = new DispatcherTimer { Interval = TimeSpan.FromSeconds(Math.Max(1, MainWindow.S.ClipboardClearSeconds)) };
        t.Tick += (_, _) =>
        {
            t.Stop();
            try { if (Clipboard.ContainsText() && Clipboard.GetText() == s) Clipboard.Clear(); }
            catch (System.Runtime.InteropServices.COMException) { }
        };
        t.Start();
    }
}
