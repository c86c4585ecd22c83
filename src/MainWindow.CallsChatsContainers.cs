/*
 * Small helper classes nested in MainWindow hold the state a UI callback needs and hand the real
 * work to the window: call-menu actions, outgoing-call buttons, ad-list downloads, group and
 * member comparisons, contact column mapping, and the containers dialog with its per-row handlers.
 * The containers dialog rebuilds its whole list from S.Containers and S.ContainerSites each time
 * Refresh runs. Each handler that edits those collections saves S and then calls Refresh, so the
 * view always matches the stored settings. AdListFetch keeps its meta dictionary across calls so
 * that later downloads can send conditional headers. Row objects hold a reference back to their
 * dialog to reach its window and owner.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace AlnoLio;

public partial class MainWindow
{
    private sealed partial class CallsMenuActions
    {
        /// <summary>
        /// Puts the current call code field on the clipboard and confirms it in the active tab's
        /// bar.
        /// </summary>
        internal void CopyCallCode()
        {
            Clipboard.SetText(code);
            owner.ShowBar(owner._active, "call", "Your call code " + code + " is copied. Send it to people you want to be able to ring you.");
        }

        internal void CallSomeone()
        {
            owner.CallSomeoneAsync();
        }

        internal void OpenMessages()
        {
            owner.OpenMessagesAsync();
        }

        internal void OpenPhone()
        {
            owner.OpenPhoneAsync(null);
        }

        internal void OpenPhoneNumberPage()
        {
            owner.OpenPhoneNumberPageAsync();
        }

        /// <summary>
        /// Does exactly what OpenPhoneNumberPage does; both open the same page.
        /// </summary>
        internal void OpenPhoneNumberPageAgain()
        {
            owner.OpenPhoneNumberPageAsync();
        }

        internal void MakeLink()
        {
            owner.MakeLinkAsync();
        }

        /// <summary>
        /// Sends the flipped dnd flag to /me. The bar text is chosen from dnd as read after the
        /// await: "off" when it is true, "on" when it is false.
        /// </summary>
        internal async void ToggleDoNotDisturb()
        {
            try
            {
                await CallsCall("/me", new { dnd = !dnd }, false);
                owner.ShowBar(owner._active, "call", dnd ? "Do Not Disturb is off: calls will ring." : "Do Not Disturb is on: callers will see \"not available\".");
            }
            catch (Exception ex)
            {
                // The method is async void, so errors are caught and shown here rather than left
                // to escape.
                MessageBox.Show(owner, ex.Message, "Calls");
            }
        }

        internal async void SetCallName()
        {
            // The prompt is prefilled with the current name from me. A blank or cancelled answer
            // returns early and leaves the name unchanged.
            string name = Ui.Ask(owner, "Your name for calls", "The name people see when you call them:", Str(me, "name"), false);
            if (string.IsNullOrWhiteSpace(name))
            {
                return;
            }
            try
            {
                await CallsCall("/me", new { name }, false);
            }
            catch (Exception ex)
            {
                MessageBox.Show(owner, ex.Message, "Calls");
            }
        }

        internal async void NewCallCode()
        {
            // Asks first because the old code stops working at once. Anything but Yes cancels.
            if (MessageBox.Show(owner, "Make a new call code? Your old code will stop working straight away, so people will need the new one.", "New call code", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            {
                return;
            }
            try
            {
                // The reply to /newcode carries the new code under "code", which is then copied
                // and shown.
                string newCode = Str(await CallsCall("/newcode", null, true), "code");
                Clipboard.SetText(newCode);
                owner.ShowBar(owner._active, "call", "Your new call code is " + newCode + " (copied).");
            }
            catch (Exception ex)
            {
                MessageBox.Show(owner, ex.Message, "Calls");
            }
        }
    }

    /// <summary>
    /// Pairs the window with the call being placed, so the call screen's buttons can act on that
    /// call. HangUp and CancelCall both end up in HangUpAsync.
    /// </summary>
    private sealed class OutgoingCallScope
    {
        public MainWindow owner;
        public OutgoingCall call;

        internal void HangUp()
        {
            owner.HangUpAsync();
        }

        internal void LeaveMessage()
        {
            // Leaving a message needs the callee's code and the tab the call was made from, both
            // taken from the stored call.
            owner.LeaveMessageAsync(call.Code, call.Tab);
        }

        internal void CancelCall()
        {
            owner.HangUpAsync();
        }
    }

    /// <summary>
    /// meta is keyed by list URL and shared between fetches. force skips the freshness check.
    /// </summary>
    private sealed class AdListFetch
    {
        public Dictionary<string, AdMeta> meta;
        public bool force;

        /// <summary>
        /// Returns true only when the file on disk was replaced with new content. For example, if a
        /// list was checked 5 hours ago, its file exists and force is false, the method returns
        /// false without making a request.
        /// </summary>
        internal async Task<bool> UpdateListAsync(string url, string file, bool expandIncludes)
        {
            // m stays null when the URL has never been fetched.
            meta.TryGetValue(url, out AdMeta m);
            if (!force && m != null && File.Exists(file) && DateTime.UtcNow - m.Checked < TimeSpan.FromHours(23))
            {
                return false;
            }
            try
            {
                using (HttpRequestMessage req = new HttpRequestMessage(HttpMethod.Get, url))
                {
                    req.Headers.UserAgent.ParseAdd("AlnoLio/" + typeof(MainWindow).Assembly.GetName().Version?.ToString(3));
                    // The validators are sent only when the file exists, because a 304 answer is
                    // useful only if there is a local copy to keep.
                    if (m?.ETag != null && File.Exists(file))
                    {
                        req.Headers.TryAddWithoutValidation("If-None-Match", m.ETag);
                    }
                    if (m?.Modified != null && File.Exists(file))
                    {
                        req.Headers.TryAddWithoutValidation("If-Modified-Since", m.Modified);
                    }
                    using (HttpResponseMessage res = await AdHttp.SendAsync(req))
                    {
                        // The new record starts with the old validators and a fresh Checked time.
                        // On 304 only Checked moves on, so the next request waits another 23
                        // hours.
                        AdMeta nm = new AdMeta { Checked = DateTime.UtcNow, ETag = m?.ETag, Modified = m?.Modified };
                        if (res.StatusCode == HttpStatusCode.NotModified)
                        {
                            meta[url] = nm;
                            return false;
                        }
                        // On an error status meta is left alone, so an earlier Checked time (or no
                        // entry at all) means the next call tries again.
                        if (!res.IsSuccessStatusCode)
                        {
                            return false;
                        }
                        string body = await res.Content.ReadAsStringAsync();
                        // A body under 10 characters counts as a failed download, which keeps the
                        // old file and meta.
                        if (body.Length < 10)
                        {
                            return false;
                        }
                        if (expandIncludes)
                        {
                            body = await ExpandIncludesAsync(url, body);
                        }
                        // The body is written to a side file and then moved over the target. If
                        // the write fails, the old list stays in place.
                        File.WriteAllText(file + ".new", body);
                        File.Move(file + ".new", file, true);
                        // The validators stored come from this response. "R" formats the date in
                        // the RFC 1123 form that If-Modified-Since uses.
                        nm.ETag = res.Headers.ETag?.ToString();
                        nm.Modified = res.Content.Headers.LastModified?.ToString("R");
                        meta[url] = nm;
                        return true;
                    }
                }
            }
            catch
            {
                // Any failure, whether network or file, gives false and leaves meta unchanged.
                return false;
            }
        }
    }

    /// <summary>
    /// seen holds the group ids from the latest group listing.
    /// </summary>
    private sealed class GroupFilter
    {
        public HashSet<string> seen;

        internal bool IsNoLongerListed(ChatConv c)
        {
            // Only group chats (non-empty Gid) can match. A chat whose Gid is missing from seen is
            // reported unless the user has already left it.
            return c.Gid.Length > 0 && !seen.Contains(c.Gid) && !c.Left;
        }
    }

    /// <summary>
    /// Compares the stored member list c.Members with the freshly fetched list now. Only the
    /// "member" state counts as being in the group.
    /// </summary>
    private sealed class MemberChange
    {
        public ChatConv c;
        public List<GroupMember> now;

        internal bool IsAdded(GroupMember x)
        {
            // x is new if no old entry has the same Pid in the "member" state. So an old entry for
            // that Pid in another state still counts x as added.
            return x.State == "member" && !c.Members.Any(o => o.Pid == x.Pid && o.State == "member");
        }

        internal bool IsRemoved(GroupMember o)
        {
            // The mirror of IsAdded: an old member whose Pid has no "member" entry in now is
            // reported as removed.
            return o.State == "member" && !now.Any(x => x.Pid == o.Pid && x.State == "member");
        }
    }

    private sealed class ContactColumns
    {
        public List<string> headers;
        /// <summary>
        /// Each int is a column index from Find, and is -1 when no header matched.
        /// </summary>
        public int name;
        public int first;
        public int last;
        public int mob;
        public int home;
        public int work;

        internal int Find(params string[] names)
        {
            // Returns the first header that equals, or starts with, any given name
            // (case-sensitive). For example, Find("Mobile") matches "Mobile Phone".
            return headers.FindIndex(x => names.Any(n => x == n || x.StartsWith(n)));
        }

        internal Contact ToContact(List<string> r)
        {
            // The name column wins when it is non-empty. Otherwise first and last names are joined
            // and trimmed, so first "Ann" with an empty last name gives "Ann".
            return new Contact
            {
                Name = FieldAt(r, name).Length > 0 ? FieldAt(r, name) : (FieldAt(r, first) + " " + FieldAt(r, last)).Trim(),
                Mobile = FieldAt(r, mob),
                Home = FieldAt(r, home),
                Work = FieldAt(r, work)
            };
        }
    }

    private sealed class ContainersDialog
    {
        public StackPanel list;
        public Window w;
        public MainWindow owner;

        internal void Refresh()
        {
            // The whole list is cleared and rebuilt on every call, so rows never go stale.
            list.Children.Clear();
            if (S.Containers.Count == 0)
            {
                list.Children.Add(Ui.Note("You haven't made any containers yet."));
            }
            foreach (ContainerInfo container in S.Containers.ToList())
            {
                ContainerRow row = new ContainerRow();
                row.dialog = this;
                row.c = container;
                DockPanel d = new DockPanel { Margin = new Thickness(0, 4, 0, 4) };
                Ellipse dot = new Ellipse { Width = 14, Height = 14, Margin = new Thickness(0, 0, 8, 0), VerticalAlignment = VerticalAlignment.Center };
                try
                {
                    // A colour string that cannot be parsed leaves the dot without a fill instead
                    // of failing the refresh.
                    dot.Fill = new SolidColorBrush((Color)ColorConverter.ConvertFromString(row.c.Colour));
                }
                catch
                {
                }
                DockPanel.SetDock(dot, Dock.Left);
                d.Children.Add(dot);
                StackPanel buttons = new StackPanel { Orientation = Orientation.Horizontal };
                // The dot and the buttons are docked first, so the name TextBlock, added last,
                // fills the space left in the middle.
                DockPanel.SetDock(buttons, Dock.Right);
                buttons.Children.Add(SmallBtn("Rename", row.Rename));
                buttons.Children.Add(SmallBtn("Colour", row.PickColour));
                buttons.Children.Add(SmallBtn("Clear", row.Clear));
                buttons.Children.Add(SmallBtn("Delete", row.Delete));
                d.Children.Add(buttons);
                d.Children.Add(new TextBlock { Text = row.c.Name, FontSize = 15, VerticalAlignment = VerticalAlignment.Center });
                list.Children.Add(d);
            }
            // Site mappings whose container no longer exists are hidden here but stay in
            // S.ContainerSites.
            List<KeyValuePair<string, string>> sites = S.ContainerSites.Where(kv => ContainerById(kv.Value) != null).ToList();
            if (sites.Count > 0)
            {
                list.Children.Add(new TextBlock { Text = "Sites that always open in a container:", FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 12, 0, 4) });
                // Each entry deconstructs into the site key and its container id.
                foreach (var (site, id) in sites)
                {
                    SiteRow siteRow = new SiteRow();
                    siteRow.dialog = this;
                    siteRow.site = site;
                    DockPanel n = new DockPanel { Margin = new Thickness(0, 2, 0, 2) };
                    Button remove = new Button { Content = "Remove", Padding = new Thickness(6, 1, 6, 1) };
                    remove.Click += siteRow.Remove_Click;
                    DockPanel.SetDock(remove, Dock.Right);
                    n.Children.Add(remove);
                    // ContainerById(id) is non-null here because the list was filtered on it
                    // above.
                    n.Children.Add(new TextBlock { Text = siteRow.site + "  →  " + ContainerById(id).Name, VerticalAlignment = VerticalAlignment.Center });
                    list.Children.Add(n);
                }
            }
        }

        internal void AddContainer()
        {
            // Ask can return null, hence the null-conditional Trim. Cancel or an empty name does
            // nothing.
            string name = Ui.Ask(w, "New container", "Name it (e.g. Personal, ADF, Dating):", "", false)?.Trim();
            if (string.IsNullOrEmpty(name))
            {
                return;
            }
            // Picks the first palette colour no container uses. When all are taken, FirstOrDefault
            // yields a default tuple whose hex is null, so the first colour is reused.
            HashSet<string> used = S.Containers.Select(c => c.Colour).ToHashSet();
            string colour = ContainerColours.FirstOrDefault(c => !used.Contains(c.hex)).hex ?? ContainerColours[0].hex;
            // The id is the first 8 hex digits of a new GUID. Names are capped at 30 characters.
            S.Containers.Add(new ContainerInfo { Id = Guid.NewGuid().ToString("N").Substring(0, 8), Name = name.Substring(0, Math.Min(30, name.Length)), Colour = colour });
            S.Save();
            Refresh();
        }
    }

    private sealed class ContainerRow
    {
        public ContainerInfo c;
        public ContainersDialog dialog;

        internal void Rename()
        {
            string name = Ui.Ask(dialog.w, "Rename container", "A new name for \"" + c.Name + "\":", c.Name, false)?.Trim();
            if (!string.IsNullOrEmpty(name))
            {
                // Uses the same 30-character cap as AddContainer.
                c.Name = name.Substring(0, Math.Min(30, name.Length));
                S.Save();
                dialog.Refresh();
                RepaintStripes();
            }
        }

        internal void PickColour()
        {
            // Opens the colour menu at the current colour and passes SetColour as the callback.
            ShowContainerMenu(c.Colour, SetColour);
        }

        internal void SetColour(string hex)
        {
            c.Colour = hex;
            S.Save();
            dialog.Refresh();
            RepaintStripes();
        }

        internal async void Clear()
        {
            if (MessageBox.Show(dialog.w, "Clear \"" + c.Name + "\"? It signs out of every site in this container and forgets its cookies. Your other containers aren't touched.", "Clear this container", MessageBoxButton.YesNo) != MessageBoxResult.Yes)
            {
                return;
            }
            // Clearing wipes the container's stored data but keeps the container and its site
            // mappings.
            await dialog.owner.ClearContainerAsync(c.Id);
            MessageBox.Show(dialog.w, "\"" + c.Name + "\" is cleared.", "Containers");
        }

        internal async void Delete()
        {
            // Open tabs are counted only to mention them in the warning.
            int open = AllTabs.Count(t => t.ContainerId == c.Id);
            if (MessageBox.Show(dialog.w, $"Delete \"{c.Name}\"?{(open > 0 ? $" Its {open} open tab(s) will close." : "")} Everything it remembered (logins, cookies) is wiped.", "Delete container", MessageBoxButton.YesNo) != MessageBoxResult.Yes)
            {
                return;
            }
            // The steps run in order: close the container's tabs, wipe its data, then drop the
            // container and its site mappings, and save.
            foreach (BrowserTab tab in AllTabs.Where(t => t.ContainerId == c.Id).ToList())
            {
                tab.Win.CloseTab(tab, false);
            }
            await dialog.owner.ClearContainerAsync(c.Id);
            S.Containers.Remove(c);
            // Matching keys are collected first, so entries are not removed while the mapping is
            // being enumerated.
            foreach (string site in S.ContainerSites.Where(kv => kv.Value == c.Id).Select(kv => kv.Key).ToList())
            {
                S.ContainerSites.Remove(site);
            }
            S.Save();
            dialog.Refresh();
        }
    }

    private sealed class SiteRow
    {
        public string site;
        public ContainersDialog dialog;

        internal void Remove_Click(object sender, RoutedEventArgs e)
        {
            // Removes only this site's mapping; the container itself is kept.
            S.ContainerSites.Remove(site);
            S.Save();
            dialog.Refresh();
        }
    }

    private sealed partial class DarkPagesPanel
    {
        /// <summary>
        /// The panel's controls are kept as fields so its methods can read and update them after
        /// they are built.
        /// </summary>
        public TextBlock times;
        public TextBox townBox;
        public ListBox picks;
        public ComboBox modeBox;
        public StackPanel sunsetPanel;
        public ListBox lightSites;
    }
}
