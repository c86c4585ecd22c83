using System.Speech.Synthesis;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;

namespace AlnoLio;

// The AI helper's and autofill's own state and scripts; the jobs themselves are in MainWindow.AiAndAutofill.cs.
public partial class MainWindow
{
    /// <summary>The page the chat memory belongs to; a different page starts a new chat.</summary>
    private string? _chatUrl;

    /// <summary>Made on the first read aloud, then kept so Stop can cancel it.</summary>
    private SpeechSynthesizer? _voice;

    private void Read_Click(object sender, RoutedEventArgs e) => ReadAloud();

    /// <summary>Finds address and card forms, offers saved ones under a box and fills them (autofill.js).</summary>
    static readonly Lazy<string> AutofillScript = new(() =>
    {
        // The script is read from the assembly once, on first use. A missing resource makes the
        // StreamReader throw there.
        using var r = new StreamReader(typeof(MainWindow).Assembly.GetManifestResourceStream("autofill.js")!);
        return r.ReadToEnd();
    });

    // The boxes of the form on screen, numbered so the AI's answer can name them, as a JSON string.
    // Passwords, files and card codes are left out: they never go to the AI.
    const string CollectFieldsJs = """
        (() => {
          const out = [];
          let n = 0;
          // numbers from an earlier look would clash with this one's
          document.querySelectorAll('[data-pt-field]').forEach(e => e.removeAttribute('data-pt-field'));
          for (const el of document.querySelectorAll('input, select, textarea')) {
            const type = (el.type || '').toLowerCase();
            if (['hidden', 'password', 'file', 'submit', 'button', 'reset', 'image'].includes(type) || el.disabled || el.readOnly) continue;
            if (/cc-csc|cvv|cvc|security.?code/i.test((el.autocomplete || '') + ' ' + el.name + ' ' + el.id)) continue;
            const r = el.getBoundingClientRect();
            if (r.width === 0 && r.height === 0) continue;
            const id = String(n++);
            el.setAttribute('data-pt-field', id);
            let label = el.labels && el.labels.length ? el.labels[0].innerText : '';
            if (!label && el.getAttribute('aria-labelledby')) {
              const l = document.getElementById(el.getAttribute('aria-labelledby'));
              if (l) label = l.innerText;
            }
            const f = { id, label: (label || el.getAttribute('aria-label') || '').trim().slice(0, 200),
              name: el.name || el.id || '', type: el.tagName === 'INPUT' ? type : el.tagName.toLowerCase(),
              placeholder: el.placeholder || '', autocomplete: el.getAttribute('autocomplete') || '',
              required: !!el.required, filled: type === 'checkbox' || type === 'radio' ? el.checked : !!el.value };
            if (type === 'radio' || type === 'checkbox') f.value = el.value;
            if (el.tagName === 'SELECT') f.options = [...el.options].map(o => o.text.trim()).slice(0, 300);
            out.push(f);
          }
          return JSON.stringify(out);
        })()
        """;

    // Called with the AI's answer: [{id, value}] or {id: value}. Fills those boxes, marks them yellow, never
    // submits, and returns how many it filled.
    const string ApplyFieldsJs = """
        function (m) {
          const list = Array.isArray(m) ? m : Object.entries(m || {}).map(([id, value]) => ({ id, value }));
          let count = 0;
          for (const x of list) {
            if (!x || x.value === undefined || x.value === null) continue;
            const el = document.querySelector('[data-pt-field="' + String(x.id).replace(/"/g, '') + '"]');
            if (!el) continue;
            const v = String(x.value), type = (el.type || '').toLowerCase();
            if (type === 'checkbox' || type === 'radio') {
              el.checked = type === 'radio' ? true : !/^(false|no|0|)$/i.test(v.trim());
            } else if (el.tagName === 'SELECT') {
              const o = [...el.options].find(o => o.value === v || o.text.trim().toLowerCase() === v.trim().toLowerCase());
              if (!o) continue;
              el.value = o.value;
            } else {
              const proto = el.tagName === 'TEXTAREA' ? HTMLTextAreaElement.prototype : HTMLInputElement.prototype;
              Object.getOwnPropertyDescriptor(proto, 'value').set.call(el, v);
            }
            el.dispatchEvent(new Event('input', { bubbles: true }));
            el.dispatchEvent(new Event('change', { bubbles: true }));
            el.style.backgroundColor = '#fff59d';
            count++;
          }
          return count;
        }
        """;

    /// <summary>Makes this site a disposable address of its own and puts it in the email box.</summary>
    private async Task UseHiddenAddressAsync(BrowserTab tab)
    {
        // Only https pages get an address; anything else ends here with no bar.
        if (!Uri.TryCreate(tab.View.CoreWebView2?.Source, UriKind.Absolute, out var u) || u.Scheme != "https") return;
        if (AccountToken() == null)
        {
            ShowBar(tab, "af", "Hidden addresses come with a Bothy account: ⚙ menu → Sign in to Bothy.");
            return;
        }
        try
        {
            // The account service keeps one address per site, so the same site gets the same address again.
            var address = Str(await CallAccount("/hiddenmail", new { site = u.Host }), "address");
            // The tab may have closed while waiting for the service, so it is checked again after
            // the await.
            if (address.Length == 0 || !TabAlive(tab)) return;
            // Serialize turns the address into a quoted script literal. The call does nothing when
            // the page hasn't set window.__ptAfFill.
            await tab.View.CoreWebView2!.ExecuteScriptAsync("window.__ptAfFill && window.__ptAfFill(" + JsonSerializer.Serialize(new { Email = address }) + ")");
            ShowBar(tab, "af", address + " is filled in. Emails to it arrive in ✉ Hidden mail.");
        }
        catch (Exception e) { ShowBar(tab, "af", "A hidden address couldn't be made just now: " + e.Message); }
    }

    /// <summary>Add or edit a card. The security code is never asked for, so it is never kept.</summary>
    private void EditCard(Window owner, SavedCard? c, Action done)
    {
        var w = Ui.MakeWindow(owner, c == null ? "Add a card" : "Edit your card", 460, 520);
        var (sp, f) = FormPanel();
        var label = f("Name this card (e.g. Personal, Work)", c?.Label ?? "");
        var holder = f("Name on the card", c?.NameOnCard ?? "");
        // The number is never shown again: left empty, the saved one stays.
        var number = f(c == null ? "Card number" : $"Card number (leave empty to keep {c.Masked})", "");
        var month = f("Expiry month (1-12)", c == null ? "" : c.ExpMonth.ToString("00"));
        var year = f("Expiry year (e.g. 2029)", c == null ? "" : c.ExpYear.ToString());

        sp.Children.Add(Ui.Row(Ui.Btn("Save", () =>
        {
            // Only digits are kept, so spaces and dashes typed between groups drop out: "1234
            // 5678-9012 3456" gives 16 digits.
            var digits = new string(number.Text.Where(char.IsDigit).ToArray());
            // Empty when editing keeps the saved number. Empty when adding fails the length check
            // below.
            if (digits.Length == 0 && c != null) digits = c.Number;
            if (digits.Length is < 12 or > 19) { MessageBox.Show(w, "Please type the long number from the front of the card.", "Cards"); return; }
            if (!int.TryParse(month.Text.Trim(), out var mm) || mm is < 1 or > 12) { MessageBox.Show(w, "The expiry month is a number from 1 to 12.", "Cards"); return; }
            if (!int.TryParse(year.Text.Trim(), out var yy) || yy < 0) { MessageBox.Show(w, "Please type the expiry year, e.g. 2029.", "Cards"); return; }
            // A two-digit year is taken as this century: 29 becomes 2029. Three or more digits
            // stay as typed.
            if (yy < 100) yy += 2000;
            // A new card's id is the first 10 hex characters of a fresh Guid.
            var e = c ?? new SavedCard { Id = Guid.NewGuid().ToString("N")[..10] };
            e.Label = label.Text.Trim(); e.NameOnCard = holder.Text.Trim(); e.Number = digits;
            e.ExpMonth = mm; e.ExpYear = yy; e.Updated = DateTime.Now;
            // An edited card is already the object in the list, so only a new one is added.
            if (c == null) Vault.Data!.Cards.Add(e);
            Vault.Save();
            // Saved locally first, then a sync is queued.
            SyncSoon();
            w.Close();
            // done runs after the window closes, so the caller can redraw its list.
            done();
        })));
        sp.Children.Add(Ui.Note("The 3-digit security code is never saved: you type it in the form yourself."));
        w.Content = new ScrollViewer { Content = sp, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        w.ShowDialog();
    }
}
