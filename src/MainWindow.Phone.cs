using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace AlnoLio;

// The phone's shared state and what starts it, pops it out and parks it; contacts for it and for texts.
public partial class MainWindow
{
    // One phone page for every window, so all of this is app-wide.
    static string _phoneShown = "";
    static Grid? _phoneGrid;
    static Window? _phoneWin;
    static WebView2? _phoneView;
    static bool _phoneQuitting, _phonePopped;
    static DateTime _phoneReloaded;
    /// <summary>
    /// _phoneRing repeats the sound, _phoneRingStop caps how long a ring lasts, and _phoneCheck
    /// retries the start every minute.
    /// </summary>
    static DispatcherTimer? _phoneRing, _phoneRingStop, _phoneCheck;
    /// <summary>
    /// The start in progress, shared so that callers arriving together wait on one page instead of
    /// creating two.
    /// </summary>
    static Task? _phoneStarting;

    /// <summary>Starts the phone page once, for a signed-in account; true when it is ready.</summary>
    async Task<bool> StartPhoneIfWantedAsync()
    {
        if (_phoneView?.CoreWebView2 != null) return true;
        // Without an account token, no start is attempted.
        if (AccountToken() == null) return false;
        // ??= makes concurrent callers await the same task.
        try { await (_phoneStarting ??= CreatePhoneWindowAsync("")); }
        catch (Exception e) { _phoneStarting = null; LogError("Phone start: " + e.Message); }   // tried again later
        // Success is judged by the engine being ready, not by the task finishing.
        return _phoneView?.CoreWebView2 != null;
    }

    // The page must be loaded for calls to ring, so it starts with the browser and, after a
    // sign-in, within a minute.
    void StartPhoneChecks()
    {
        // One timer per run, made by whichever window calls first.
        if (_phoneCheck != null) return;
        _phoneCheck = new DispatcherTimer { Interval = TimeSpan.FromMinutes(1) };
        // Works through Host, not the window that made the timer, which may have closed. It only
        // retries while no phone view exists.
        _phoneCheck.Tick += async (_, _) => { if (_phoneView == null && Host is { } h) await h.StartPhoneIfWantedAsync(); };
        _phoneCheck.Start();
        // The first attempt is made now, not a minute later.
        _ = StartPhoneIfWantedAsync();
    }

    /// <summary>Page script: getUserMedia uses the camera picked in Settings, found by its name.</summary>
    static string CameraInjection() => DeviceInjection("video", "videoinput", S.Camera);

    /// <summary>Page script: getUserMedia asks for the device of this kind whose name is <paramref name="want"/>.</summary>
    static string DeviceInjection(string media, string kind, string want) => """
        (() => {
          const want = __WANT__, media = __MEDIA__;
          const md = navigator.mediaDevices;
          if (!want || !md || !md.getUserMedia) return;
          const orig = md.getUserMedia.bind(md);
          md.getUserMedia = async c => {
            if (c && c[media]) {
              try {
                const dev = (await md.enumerateDevices()).find(d => d.kind === __KIND__ && d.label === want);
                if (dev) c = { ...c, [media]: { ...(typeof c[media] === 'object' ? c[media] : {}), deviceId: { exact: dev.deviceId } } };
              } catch (e) {}
            }
            return orig(c);
          };
        })();
        """.Replace("__WANT__", JsonSerializer.Serialize(want)).Replace("__MEDIA__", JsonSerializer.Serialize(media))
        .Replace("__KIND__", JsonSerializer.Serialize(kind));

    /// <summary>A Windows notice about a call or message; clicking it brings the browser forward.</summary>
    static void CallToast(string title, string body)
    {
        MainWindow? w = Host;
        // Without a notifier, no notice is shown and nothing is logged.
        var notifier = w?.Notifier();
        if (notifier == null) return;
        try
        {
            var xml = new Windows.Data.Xml.Dom.XmlDocument();
            // Title and body are escaped, so a caller name containing < or & cannot break the XML.
            xml.LoadXml($"<toast><visual><binding template=\"ToastGeneric\"><text>{XmlEscape(title)}</text><text>{XmlEscape(body)}</text>"
                + "<text placement=\"attribution\">Bothy phone</text></binding></visual></toast>");
            var toast = new Windows.UI.Notifications.ToastNotification(xml);
            // The notice's Activated event is not raised on the WPF thread, so the call is queued
            // to UiThread. Host is read at click time.
            toast.Activated += (_, _) => UiThread.BeginInvoke(new Action(() => Host?.BringForward()));
            notifier.Show(toast);
        }
        catch (Exception e) { LogError("Call notice: " + e.Message); }
    }

    // ---- docked, popped out, parked ------------------------------------------

    /// <summary>Moves the phone out of the side bar into a window of its own.</summary>
    void PopOutPhone()
    {
        // Nothing happens until the phone window exists.
        if (_phoneGrid == null || _phoneWin == null) return;
        // An element can have only one parent, so the page is detached from its dock before it
        // moves.
        DetachPhone();
        _phoneWin.Content = _phoneGrid;
        _phonePopped = true;
        // Every dock is collapsed, since only one place shows the phone at a time.
        foreach (var w in _windows) w.PhonePanel.Visibility = Visibility.Collapsed;
        _phoneWin.Show();
        _phoneWin.Activate();
        UpdateCaptureBlock();
    }

    /// <summary>A window closing with the phone docked hands it back to the hidden phone
    /// window, so the page (and a call on it) carries on.</summary>
    static void ParkPhone()
    {
        // Static so that any closing window can park it, whichever one holds it.
        if (_phoneGrid == null || _phoneWin == null) return;
        DetachPhone();
        // Only the content moves. The window stays hidden, and _phonePopped is not changed.
        _phoneWin.Content = _phoneGrid;
    }

    void PhonePopOut_Click(object sender, RoutedEventArgs e) => PopOutPhone();

    void PhoneClose_Click(object sender, RoutedEventArgs e) => HidePhone();

    // ---- contacts ---------------------------------------------------------------

    // The vault's contacts as last read: names for numbers, and the list for the phone page.
    static List<Contact> _contactsCache = new();

    // Every vault save (sync included) refreshes them; straight away on this thread, so a
    // contact just saved is in the list sent next.
    void StartContacts()
    {
        RefreshContacts();
        Action changed = () =>
        {
            void Again()
            {
                // Host is preferred; the window that subscribed may have closed since.
                var w = Host ?? this;
                w.RefreshContacts();
                if (_phoneView?.CoreWebView2 is { } core) w.SendContacts(core);
            }
            // Vault events can arrive off the UI thread. On the UI thread the update runs at once,
            // so the next list sent is current.
            if (UiThread.CheckAccess()) Again(); else UiThread.BeginInvoke(new Action(Again));
        };
        Vault.Changed += changed;
        Vault.Opened += changed;   // unlocking the vault opens its contacts too
    }

    void RefreshContacts()
    {
        // With the vault locked, the cache keeps the contacts last read rather than emptying.
        if (Vault.Data is { } d) _contactsCache = d.Contacts.ToList();
        bool renamed = false;
        // TextConv is called for its effect on c.Name; a rename is found by comparing the name
        // before and after.
        foreach (var c in Chats().Convs.Where(c => c.Phone.Length > 0).ToList())
        {
            var was = c.Name;
            TextConv(c.Phone);
            renamed |= was != c.Name;
        }
        // Saved and pushed only when at least one name changed.
        if (renamed) { SaveChats(); PushChats(); }
    }

    /// <summary>Contacts requests from the phone page; false when the message is about something else.</summary>
    bool OnPhoneContactsMessage(CoreWebView2 core, JsonElement j)
    {
        string locked = "Unlock your vault (⚙ → Saved passwords) to change contacts.";
        switch (Str(j, "type"))
        {
            case "contacts-get":
                RefreshContacts();
                SendContacts(core);
                return true;
            case "contact-save":
                // With the vault locked, nothing changes. The list still goes back with the
                // notice, and the message counts as handled.
                if (Vault.Data == null) { SendContacts(core, locked); return true; }
                // A missing or malformed contact is ignored, but the list is still sent so the
                // page stays in step.
                if (j.TryGetProperty("contact", out var c) && c.ValueKind == JsonValueKind.Object && c.Deserialize<Contact>() is { } contact)
                    SaveContact(contact);
                SendContacts(core);
                return true;
            case "contact-delete":
                if (Vault.Data == null) { SendContacts(core, locked); return true; }
                DeleteContact(Str(j, "id"));
                SendContacts(core);
                return true;
            case "contacts-import":
                if (Vault.Data == null) { SendContacts(core, locked); return true; }
                int n = ImportContacts();
                // A negative count sends the list with no notice. For example, 1 gives "1 contact
                // added." and 3 gives "3 contacts added.".
                SendContacts(core, n < 0 ? null : n == 1 ? "1 contact added." : $"{n} contacts added.");
                return true;
        }
        // False leaves the message to OnPhoneMessage.
        return false;
    }

    /// <summary>Contacts from a CSV export (Outlook, Google and the like), by its header row.</summary>
    List<Contact> ContactsFromCsv(string text)
    {
        // Accepts both \n and \r\n. Blank lines are dropped, so the header is the first non-blank
        // line.
        var lines = text.Split('\n').Select(l => l.TrimEnd('\r')).Where(l => l.Trim().Length > 0).ToList();
        // Empty text or a header alone gives no contacts.
        if (lines.Count < 2) return new();
        // Headers are trimmed and lowercased, so the Find names match in any case.
        var cols = new ContactColumns { headers = SplitCsv(lines[0]).Select(x => x.Trim().ToLowerInvariant()).ToList() };
        cols.name = cols.Find("name", "full name", "display name");
        cols.first = cols.Find("first name", "given name");
        cols.last = cols.Find("last name", "family name", "surname");
        cols.mob = cols.Find("mobile", "cell");
        cols.home = cols.Find("home phone");
        cols.work = cols.Find("business phone", "work phone");
        // A generic phone column is used, as the mobile number, only when no typed one was found.
        if (cols.mob < 0 && cols.home < 0 && cols.work < 0) cols.mob = cols.Find("phone 1 - value", "phone number", "telephone");
        // One contact per data row.
        return lines.Skip(1).Select(l => cols.ToContact(SplitCsv(l))).ToList();
    }

    /// <summary>Contacts from a vCard file (one or many cards).</summary>
    static List<Contact> ContactsFromVcf(string text)
    {
        var list = new List<Contact>();
        Contact? c = null;
        // A line that starts with a space or tab carries on the one before.
        foreach (var raw in Regex.Replace(text.Replace("\r\n", "\n"), "\n[ \t]", "").Split('\n'))
        {
            int colon = raw.IndexOf(':');
            if (colon < 0) continue;
            var key = raw[..colon].ToUpperInvariant();
            // The escapes \n, \, and \; are undone after trimming.
            var val = raw[(colon + 1)..].Trim().Replace("\\n", " ").Replace("\\,", ",").Replace("\\;", ";");
            var name = key.Split(';')[0];
            // With no dot, IndexOf gives -1 and the +1 makes it 0, so the whole name is kept.
            name = name[(name.IndexOf('.') + 1)..];                     // "item1.TEL" is a TEL
            // Only BEGIN:VCARD starts a card. Any other BEGIN is ignored.
            if (name == "BEGIN") { if (val.Equals("VCARD", StringComparison.OrdinalIgnoreCase)) c = new Contact(); continue; }
            // Lines outside a card are skipped.
            if (c == null) continue;
            // A card is kept only on END; one without END is dropped. N is used only while no FN
            // has been seen: "Doe;Jane" gives "Jane Doe". An FN that comes later overwrites it.
            if (name == "END") { list.Add(c); c = null; }
            else if (name == "FN") c.Name = val;
            else if (name == "N" && c.Name.Length == 0) { var p = val.Split(';'); c.Name = ((p.Length > 1 ? p[1] : "") + " " + p[0]).Trim(); }
            else if (name == "NOTE") c.Note = val;
            else if (name == "TEL")
            {
                // The "tel:" prefix is stripped, so a URI value stores only the number.
                if (val.StartsWith("tel:", StringComparison.OrdinalIgnoreCase)) val = val[4..];
                // The type is looked for anywhere in the key, e.g. "TEL;TYPE=CELL". The first
                // number of each type wins. An untyped or extra number goes to Mobile only if
                // Mobile is empty; otherwise it is dropped.
                if (key.Contains("CELL") && c.Mobile.Length == 0) c.Mobile = val;
                else if (key.Contains("HOME") && c.Home.Length == 0) c.Home = val;
                else if (key.Contains("WORK") && c.Work.Length == 0) c.Work = val;
                else if (c.Mobile.Length == 0) c.Mobile = val;
            }
        }
        return list;
    }
}
