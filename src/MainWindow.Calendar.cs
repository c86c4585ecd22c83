using System.Text.Json;
using Microsoft.Web.WebView2.Wpf;
using Windows.UI.Notifications;

namespace AlnoLio;

// The calendar panel's page and its reminders; the panel itself is in MainWindow.StarBar.cs.
public partial class MainWindow
{
    // The calendar page in this window's side panel, made when the panel first opens signed in.
    WebView2? _calView;

    // One reminder poll for the app, and the time (Unix ms) up to which reminders have been shown.
    static System.Windows.Threading.DispatcherTimer? _calRemindTimer;
    /// <summary>
    /// Starts at 0, so the first poll after launch asks for everything due up to now.
    /// </summary>
    static long _calRemindFrom;

    /// <summary>Shows the reminders that came due since the last poll as Windows notifications;
    /// clicking one opens the calendar in a tab.</summary>
    async Task CheckCalendarRemindersAsync()
    {
        if (AccountToken() == null) return;
        long until = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        JsonElement r;
        try { r = await CallAccount($"/calendar/reminders?from={_calRemindFrom}&to={until}", null); }
        catch (Exception ex) when (ex is HttpRequestException or InvalidOperationException or TaskCanceledException)
        {
            return;   // offline: the same window is asked again next minute
        }
        // Moved on only after a reply arrives, so a failed call asks for the same window again. A
        // reply without a list, or no notifier, still counts as shown.
        _calRemindFrom = until;
        if (!r.TryGetProperty("reminders", out var list) || list.ValueKind != JsonValueKind.Array) return;
        if (Notifier() is not { } notifier) return;
        foreach (var rem in list.EnumerateArray())
        {
            string title = Str(rem, "title"), when = Str(rem, "when");
            try
            {
                var xml = new Windows.Data.Xml.Dom.XmlDocument();
                // Title and time go into XML text, so they are escaped; a raw '<' or '&' would
                // make LoadXml throw.
                xml.LoadXml("<toast><visual><binding template=\"ToastGeneric\">"
                    + $"<text>📅 {XmlEscape(title)}</text><text>{XmlEscape(when)}</text>"
                    + "</binding></visual></toast>");
                var toast = new ToastNotification(xml);
                // The handler goes through UiThread before touching the window, since activation
                // isn't assumed to arrive on the UI thread.
                toast.Activated += (_, _) => UiThread.BeginInvoke(() => { BringForward(); _ = OpenFullCalendarAsync(); });
                notifier.Show(toast);
            }
            catch (Exception ex) { LogError("Calendar reminder: " + ex.Message); }
        }
    }
}
