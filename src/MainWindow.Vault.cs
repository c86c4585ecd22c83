using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace AlnoLio;

// The saved-passwords window's dialogs, the login page script, leak-check state and watched e-mails.
// Saving, filling and the window itself are in MainWindow.Identity.cs; the leak checks in MainWindow.StarBar.cs.
public partial class MainWindow
{
    /// <summary>Finds login forms and posts pw-form / pw-submit, offers new passwords on sign-up
    /// forms (pw-newfocus, pw-generated, pw-genrules) and provides __ptFill and __ptGenShow (passwords.js).</summary>
    static readonly Lazy<string> PasswordScript = new(() =>
    {
        // The resource is read once, on first use. If it is missing, the stream is null and that
        // first use throws.
        using var r = new StreamReader(typeof(MainWindow).Assembly.GetManifestResourceStream("passwords.js")!);
        return r.ReadToEnd();
    });

    // Sites in this window already offered "Unlock" for their login form, so it isn't offered on every page.
    readonly HashSet<string> _unlockAskedFor = new();

    // Leak checks: started once per run, never two at once; each site's warning once per window.
    static bool _leakCheckStarted, _leakChecking;
    readonly HashSet<string> _leakWarned = new();

    /// <summary>Changes a saved login's username or password. A new username replaces the login,
    /// leaving a tombstone for the old one so sync removes it elsewhere.</summary>
    void OpenEditLogin(Window owner, string origin, Login l, TextBlock status)
    {
        var w = Ui.MakeWindow(owner, "Edit login for " + l.Host, 440, 260);
        w.ResizeMode = ResizeMode.NoResize;
        var user = new TextBox { Text = l.Username, Padding = new Thickness(4) };
        var pass = new TextBox { Text = l.Password, Padding = new Thickness(4) };
        var save = Ui.Btn("Save", () =>
        {
            // The username is trimmed but the password is kept exactly as typed, spaces included.
            string u = user.Text.Trim(), p = pass.Text;
            // Empty passwords are refused here. Deleting is the only way to drop a login.
            if (p.Length == 0) { Ui.Bad(w, "The password can't be empty. To forget this login, use Delete."); return; }
            bool renamed = u != l.Username;
            if (renamed)
            {
                // The question appears only when another login on this origin already has the new
                // username. "No" leaves both logins untouched.
                if (Vault.For(origin).Any(x => x.Username == u) && MessageBox.Show(w,
                        "There is already a login for " + (u.Length > 0 ? u : "(no username)") + " on this site. Replace it?",
                        "Passwords", MessageBoxButton.YesNo) != MessageBoxResult.Yes) return;
                // The old login is removed only after the replace question has been answered.
                Vault.Remove(origin, l);
            }
            Vault.Put(origin, u, p);
            status.Text = renamed ? "Saved the new username for " + l.Host + "." : "Saved the new password for " + l.Host + ".";
            w.Close();
        });
        save.IsDefault = true;
        var cancel = Ui.Btn("Cancel", w.Close);
        cancel.IsCancel = true;
        var buttons = Ui.Row(save, cancel);
        buttons.HorizontalAlignment = HorizontalAlignment.Right;
        var panel = new StackPanel { Margin = new Thickness(16) };
        panel.Children.Add(new TextBlock { Text = "Username" });
        panel.Children.Add(user);
        panel.Children.Add(new TextBlock { Text = "Password", Margin = new Thickness(0, 8, 0, 0) });
        panel.Children.Add(pass);
        panel.Children.Add(buttons);
        w.Content = panel;
        w.ShowDialog();
    }

    /// <summary>Checks every saved password against known leaks now, unlocking first if need be.</summary>
    Task CheckAllAsync(TextBlock status) => new LeakWatch { main = this, status = status }.CheckPasswords();

    /// <summary>The sites Bothy was told never to offer saving for; removing one lets it offer again
    /// (with a tombstone, so sync doesn't bring the "never" back).</summary>
    void ManageNever(Window owner, Action refresh)
    {
        var w = Ui.MakeWindow(owner, "Sites never saved", 480, 420);
        var rows = new StackPanel();
        void Fill()
        {
            rows.Children.Clear();
            if (Vault.NeverSites.Count == 0) rows.Children.Add(Ui.Para("None: Bothy offers to save your password on every site."));
            foreach (var site in Vault.NeverSites.ToList())
                rows.Children.Add(Ui.Entry(HostOf(site), Ui.Btn("Remove", () =>
                {
                    // Any older tombstone for the site is dropped before a fresh one is added, so
                    // each site keeps at most one.
                    Vault.Data!.NeverSites.Remove(site);
                    Vault.Data.NeverGone.RemoveAll(g => g.Key == site);
                    Vault.Data.NeverGone.Add(new Gone { Key = site, At = DateTime.Now });
                    Vault.Save();
                    // The list is rebuilt after each removal, so the empty-state note appears when
                    // the last site goes.
                    Fill();
                }), new TextBlock()));
        }
        Fill();
        var note = Ui.Note("Bothy never offers to save passwords on these sites. Remove one to be asked again.");
        DockPanel.SetDock(note, Dock.Top);
        w.Content = new DockPanel { Margin = new Thickness(14), Children = { note,
            new ScrollViewer { Content = rows, VerticalScrollBarVisibility = ScrollBarVisibility.Auto } } };
        // The calling window refreshes however this one closes.
        w.Closed += (_, _) => refresh();
        w.ShowDialog();
    }

    /// <summary>Brings the Windows Hello prompt in front of Bothy while it waits (CredentialLift).</summary>
    static void LiftHelloPrompt(DispatcherTimer lift, ref int tries)
    {
        var step = new CredentialLift { lift = lift, tries = tries };
        step.Tick(lift, EventArgs.Empty);
        // The count goes through the step and back, so the caller's `tries` advances.
        tries = step.tries;
    }

    /// <summary>Asks the account service about the watched e-mail addresses (a paid-plan service, so
    /// the service decides) and says what turned up that wasn't seen before.</summary>
    async Task<string> CheckEmailsAsync()
    {
        // The empty-list check comes first, so no sign-in hint is shown without addresses to
        // watch.
        if (S.BreachEmails.Count == 0) return "Add an email address to watch first.";
        if (AccountToken() == null) return "Watching email addresses comes with a paid plan: ⚙ menu → Sign in to Bothy / Upgrade.";
        JsonElement r;
        try { r = await CallAccount("/breaches", new { emails = S.BreachEmails }); }
        catch (Exception ex) when (ex is HttpRequestException or InvalidOperationException or TaskCanceledException)
        {
            return "Could not check right now: " + ex.Message;
        }
        var news = new List<string>();
        if (r.TryGetProperty("results", out var results) && results.ValueKind == JsonValueKind.Array)
            foreach (var one in results.EnumerateArray())
            {
                string email = Str(one, "email").ToLowerInvariant();
                // Reply entries for addresses not on the watched list are ignored.
                if (!S.BreachEmails.Contains(email)) continue;
                // The check time is recorded even when an entry has no breaches list.
                S.BreachChecked[email] = DateTime.Now;
                if (!one.TryGetProperty("breaches", out var list) || list.ValueKind != JsonValueKind.Array) continue;
                foreach (var b in list.EnumerateArray())
                    if (b.ValueKind == JsonValueKind.String && !S.BreachSeen.Contains(email + "|" + b.GetString()))
                    {
                        S.BreachSeen.Add(email + "|" + b.GetString());
                        news.Add(email + " (" + b.GetString() + ")");
                    }
            }
        // Settings are saved even when nothing is new, so the check times persist.
        S.Save();
        return news.Count == 0 ? "Checked: no new leaks for your watched addresses."
            : "New leaks: " + string.Join(", ", news) + ". Change the passwords you use with these addresses.";
    }
}
