/*
 * Handles the window's settings dialogs. Privacy drop-downs write the chosen item's tag into the
 * shared settings object S and save it, then either offer a browser restart or re-apply privacy
 * through main. The vault section rebuilds its own button row after each action, so the buttons
 * always match Vault.HasVaultPassword. Sign-in is a two-step flow on one button: the first press
 * asks for an emailed code, and the second submits it, stores the returned token and refreshes
 * account state. The messenger editor builds cards from S.Messengers, and after any change it
 * saves and rebuilds the side strip of each window in _windows.
 */
using System;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Input;
using System.Windows.Threading;
using Microsoft.Win32;
using System.Net.Http;
using System.Net.WebSockets;
using Microsoft.Web.WebView2.Core;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Shell;
using System.Security.Cryptography;
using System.Windows.Media.Animation;
using System.Data;
using System.Reflection;
using Application    = System.Windows.Application;
using Binding        = System.Windows.Data.Binding;
using ButtonBase     = System.Windows.Controls.Primitives.ButtonBase;
using Button         = System.Windows.Controls.Button;
using ComboBox       = System.Windows.Controls.ComboBox;
using MessageBox     = System.Windows.MessageBox;
using MouseEventArgs = System.Windows.Input.MouseEventArgs;
using ToolTip      = System.Windows.Controls.ToolTip;

namespace AlnoLio
{
    public partial class MainWindow : Window
    {
      // Handlers behind the privacy and vault settings.
      private sealed partial class PrivacySettings
      {
        internal void OnSecureDnsChanged(object sender, SelectionChangedEventArgs e)
        {
          // Only items with a string Tag count. A null tag, or a tag equal to the stored value,
          // returns early, so picking the current choice again neither saves nor prompts.
          if (!(dnsBox.SelectedItem is ComboBoxItem item)) return;
          string tag = item.Tag as string;
          if (tag == null || tag == S.SecureDns) return;
          S.SecureDns = tag;
          S.Save();
          // The restart question is only asked when _vpn is null. Otherwise the new value is saved
          // but no restart is offered here.
          if (_vpn == null && MessageBox.Show(w, "The browser needs to restart for this (your tabs will reopen). Restart now?", "Secure DNS", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
            main.RestartBrowser();
        }

        /// <summary>
        /// Uses the same guard as secure DNS, but re-applies privacy through main after saving
        /// instead of restarting.
        /// </summary>
        internal async void OnCameraChanged(object sender, SelectionChangedEventArgs e)
        {
          if (!(camBox.SelectedItem is ComboBoxItem item)) return;
          string tag = item.Tag as string;
          if (tag == null || tag == S.Camera) return;
          S.Camera = tag;
          S.Save();
          await main.ReapplyPrivacyAsync();
        }

        /// <summary>
        /// Mirrors the camera handler for the Microphone setting.
        /// </summary>
        internal async void OnMicrophoneChanged(object sender, SelectionChangedEventArgs e)
        {
          if (!(micBox.SelectedItem is ComboBoxItem item)) return;
          string tag = item.Tag as string;
          if (tag == null || tag == S.Microphone) return;
          S.Microphone = tag;
          S.Save();
          await main.ReapplyPrivacyAsync();
        }

        internal void DeleteEverything()
        {
          // The returned task is not awaited, so this returns before the deletion finishes.
          main.DeleteEverythingNowAsync();
        }

        internal void ShowVaultState()
        {
          vaultNote.Text = Vault.HasVaultPassword
            ? "Vault: ON. Your passphrase is the same on every computer; it's needed to see your saved passwords. Your written-down recovery code opens them if you ever forget it."
            : "Vault: OFF. Saved passwords are locked to your Windows login only. Turn on the vault (free): a passphrase you choose, plus a recovery code to write down. It's needed for sync.";
          // The row is cleared and rebuilt on every call, so calling ShowVaultState after any
          // vault change swaps between the off and on button sets.
          vaultRow.Children.Clear();
          if (!Vault.HasVaultPassword)
          {
            vaultRow.Children.Add(Ui.Btn("Turn on the vault", TurnOnVault, null));
          }
          else
          {
            vaultRow.Children.Add(Ui.Btn("Change passphrase", ChangePassphrase, null));
            vaultRow.Children.Add(Ui.Btn("Make a new recovery code", () =>
            {
              if (MessageBox.Show(w, "This makes a brand-new recovery code. Your OLD code will stop working completely, and everything is re-locked with a fresh key.\n\nUse it if your code may have been seen or lost. Carry on?", "New recovery code", MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK) return;
              // Ui.Ask returns null when the user backs out, which ends the action with nothing
              // changed.
              string passphrase = Ui.Ask(w, "New recovery code", "Your passphrase:", "", true);
              if (passphrase == null) return;
              // A null code is read as a wrong passphrase; a non-null code is shown once for the
              // user to write down.
              string code = Vault.NewRecoveryCode(passphrase);
              if (code != null)
              {
                ShowRecoveryCode(w, code);
                MessageBox.Show(w, "Done. Only the new code works now. Your passphrase hasn't changed.", "New recovery code");
                return;
              }
              MessageBox.Show(w, "That isn't the right passphrase, so nothing has changed.", "New recovery code");
            }, null));
            vaultRow.Children.Add(Ui.Btn("Turn off", () =>
            {
              // The extra confirmation only appears while sync is on; with sync off, it goes
              // straight to the passphrase prompt.
              if (S.SyncOn && MessageBox.Show(w, "Sync needs the vault, so turning it off also stops sync on this computer. Carry on?", "Vault", MessageBoxButton.OKCancel) != MessageBoxResult.OK) return;
              string passphrase = Ui.Ask(w, "Turn off the vault", "Your passphrase:", "", true);
              if (passphrase == null) return;
              if (!Vault.TurnOffVault(passphrase))
              {
                MessageBox.Show(w, "That isn't the right passphrase.", "Vault");
              }
              else
              {
                // Sync is switched off only when TurnOffVault accepted the passphrase.
                S.SyncOn = false;
                S.Save();
              }
              // Refreshed on both outcomes so the row matches the vault's current state.
              ShowVaultState();
            }, null));
          }
          // Added in both the off and on states, as the last button.
          vaultRow.Children.Add(Ui.Btn("Saved passwords", main.ShowPasswords, null));
        }

        internal void TurnOnVault()
        {
          // Passing null as the current passphrase is the first-time setup path; ChangePassphrase
          // passes the entered passphrase instead.
          main.SetVaultPassword(w, null);
          ShowVaultState();
        }

        internal void ChangePassphrase()
        {
          string current = Ui.Ask(w, "Change passphrase", "Your current passphrase:", "", true);
          // A cancelled prompt (null) leaves the vault and the row untouched.
          if (current != null)
          {
            main.SetVaultPassword(w, current);
            ShowVaultState();
          }
        }
      }

      // One privacy drop-down whose choice is stored by a setter.
      private sealed class PrivacyChoice
      {
        public ComboBox Box;
        /// <summary>
        /// Writes the selected tag into the matching setting; the caller saves afterwards.
        /// </summary>
        public Action<string> Apply;
        public PrivacySettings Owner;

        /// <summary>
        /// Unlike the dedicated handlers, this does not compare the tag with the stored value, so
        /// every change to a string-tagged item saves and re-applies.
        /// </summary>
        internal async void OnChanged(object sender, SelectionChangedEventArgs e)
        {
          if (!(Box.SelectedItem is ComboBoxItem item)) return;
          if (!(item.Tag is string tag)) return;
          Apply(tag);
          S.Save();
          await Owner.main.ReapplyPrivacyAsync();
        }
      }

      // Sign-in window: first sends an emailed code, then checks it.
      private sealed class SignInDialog
      {
        public Window w;
        public Button go;
        public TextBlock msg;
        /// <summary>
        /// Null until a code has been sent; it marks which step the next press of go performs.
        /// </summary>
        public string email;
        public TextBox box;
        public TextBlock info;
        public TextBlock hint;
        public MainWindow Owner;
        /// <summary>
        /// Resolved true on a successful sign-in and false when the window closes. TrySetResult
        /// makes whichever comes second do nothing.
        /// </summary>
        public TaskCompletionSource<bool> done;
        public Button cancel;
        public StackPanel row;

        internal void CloseWindow()
        {
          w.Close();
        }

        internal async void SendOrCheck()
        {
          // go stays disabled while a request runs, so repeated presses or Enter during a call are
          // ignored.
          if (go == null || !go.IsEnabled) return;
          msg.Text = "";
          go.IsEnabled = false;
          // Captured so the finally block restores the label. Step one replaces it with "Sign in"
          // before returning, so the button then shows that.
          object label = go.Content;
          try
          {
            if (email == null)
            {
              go.Content = "Sending…";
              // email is set only after the call succeeds. If CallAccount throws, email stays null
              // and the next press tries sending again.
              await CallAccount("/signin", new { email = box.Text.Trim() }, null);
              email = box.Text.Trim();
              info.Text = "We've emailed a 6-digit code to " + email + ".";
              hint.Text = "You can use the browser while this window is open: open your email in a tab, then come back and type the code here. (Check Spam too.)";
              box.Text = "";
              box.Focus();
              label = "Sign in";
              return;
            }
            go.Content = "Checking…";
            JsonElement reply = await CallAccount("/code", new { email, code = box.Text.Trim(), device = Environment.MachineName }, "");
            // GetProperty throws if the reply has no token property; the catch then shows that
            // message and nothing is written.
            Protected.Write(AccountFile, reply.GetProperty("token").GetString());
            await RefreshAccountAsync();
            SetUpVpnButton();
            // Not awaited, so the dialog carries on while the allowance loads.
            Owner.ShowAllowanceAsync();
            info.Text = "✓ Signed in as " + _account?.email + ".";
            info.FontWeight = FontWeights.SemiBold;
            info.Foreground = new SolidColorBrush(Color.FromRgb(10, 122, 59));
            box.Visibility = Visibility.Collapsed;
            go.Visibility = Visibility.Collapsed;
            // Resolved before any close, so the later TrySetResult(false) in OnClosed has no
            // effect.
            done.TrySetResult(true);
            if (_account?.live ?? false)
            {
              hint.Text = "Your plan: " + _account.planName + ".";
              // Live accounts see their plan for 2.5 seconds before the window closes itself.
              // Other accounts keep the window open with an upgrades button.
              await Task.Delay(2500);
              w.Close();
            }
            else
            {
              hint.Text = "Bothy is free. You can add the VPN or the AI helper any time from ⚙.";
              cancel.Content = "Close";
              // Insert at index 0 puts the new button before the existing ones in the row.
              row.Children.Insert(0, Ui.Btn("See upgrades", SeeUpgrades, null));
            }
          }
          catch (Exception ex)
          {
            msg.Text = ex.Message;
          }
          finally
          {
            go.IsEnabled = true;
            go.Content = label;
          }
        }

        internal void SeeUpgrades()
        {
          w.Close();
          // The window closes first, then the upgrade starts without being awaited.
          Owner.UpgradeAsync("vpn");
        }

        internal void OnClosed(object sender, EventArgs e)
        {
          // Clears the shared reference so a new sign-in window can be made later.
          _signInWindow = null;
          done.TrySetResult(false);
        }

        internal void OnLoaded(object sender, RoutedEventArgs e)
        {
          box.Focus();
        }
      }

      // The list of messengers and sites on the side bar.
      private sealed class MessengerEditor
      {
        public StackPanel list;
        public ComboBox pick;
        public Window w;

        /// <summary>
        /// Saves the settings, rebuilds the side strip in every open window, then redraws this
        /// editor's list.
        /// </summary>
        internal void SaveAndRefresh()
        {
          S.Save();
          foreach (MainWindow window in _windows)
            window.BuildSideStrip();
          Rebuild();
        }

        internal void Rebuild()
        {
          // The whole list is thrown away and rebuilt from S.Messengers, so row objects never
          // outlive one Rebuild.
          list.Children.Clear();
          if (S.Messengers.Count == 0)
            list.Children.Add(Ui.Note("None yet. Add one below."));
          // Loops over a copy of the list.
          foreach (MessengerInfo messenger in S.Messengers.ToList())
          {
            MessengerRow entry = new MessengerRow();
            entry.editor = this;
            entry.m = messenger;
            MessengerRowPlace item = new MessengerRowPlace();
            item.row = entry;
            Border card = new Border { BorderBrush = new SolidColorBrush(Color.FromRgb(213, 218, 229)), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(8), Padding = new Thickness(10), Margin = new Thickness(0, 0, 0, 8) };
            StackPanel body = new StackPanel();
            DockPanel head = new DockPanel();
            StackPanel buttons = new StackPanel { Orientation = Orientation.Horizontal };
            DockPanel.SetDock(buttons, Dock.Right);
            // Records this messenger's position in S.Messengers as it stood when the list was
            // built; only the next Rebuild refreshes it.
            item.i = S.Messengers.IndexOf(item.row.m);
            buttons.Children.Add(IconBtn("↑", "Move up", item.MoveUp));
            buttons.Children.Add(IconBtn("↓", "Move down", item.MoveDown));
            buttons.Children.Add(IconBtn("Remove", "Take it off the side bar", item.row.Remove));
            head.Children.Add(buttons);
            head.Children.Add(new TextBlock { Text = IconFor(item.row.m) + "  " + item.row.m.Name, FontSize = 15, FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center });
            body.Children.Add(head);
            // A "cyvavo" entry gets only its header and buttons, with no container picker or alert
            // options.
            if (item.row.m.Kind != "cyvavo")
            {
              ContainerPicker container = new ContainerPicker();
              container.place = item;
              StackPanel containerRow = new StackPanel { Orientation = Orientation.Horizontal };
              containerRow.Margin = new Thickness(0, 6, 0, 0);
              containerRow.Children.Add(new TextBlock { Text = "Container: ", VerticalAlignment = VerticalAlignment.Center });
              container.cBox = new ComboBox { MinWidth = 150 };
              // The "(none)" entry has an empty tag and is selected when ContainerId is null. If
              // ContainerId matches no container, no item is selected.
              container.cBox.Items.Add(new ComboBoxItem { Content = "(none - normal browser)", Tag = "", IsSelected = container.place.row.m.ContainerId == null });
              foreach (ContainerInfo c in S.Containers)
                container.cBox.Items.Add(new ComboBoxItem { Content = c.Name, Tag = c.Id, IsSelected = c.Id == container.place.row.m.ContainerId });
              container.cBox.SelectionChanged += container.OnPicked;
              containerRow.Children.Add(container.cBox);
              body.Children.Add(containerRow);
              WrapPanel alerts = new WrapPanel();
              alerts.Margin = new Thickness(0, 6, 0, 0);
              alerts.Children.Add(new TextBlock { Text = "New messages: ", VerticalAlignment = VerticalAlignment.Center });
              alerts.Children.Add(Check("red number", container.place.row.m.AlertBadge, container.place.row.SetAlertBadge));
              alerts.Children.Add(Check("Windows pop-up", container.place.row.m.AlertPopup, container.place.row.SetAlertPopup));
              alerts.Children.Add(Check("icon flashes", container.place.row.m.AlertFlash, container.place.row.SetAlertFlash));
              alerts.Children.Add(Check("sound", container.place.row.m.AlertSound, container.place.row.SetAlertSound));
              alerts.Children.Add(Check("taskbar flashes", container.place.row.m.AlertTaskbar, container.place.row.SetAlertTaskbar));
              body.Children.Add(alerts);
            }
            card.Child = body;
            list.Children.Add(card);
          }
        }

        internal void AddPicked()
        {
          if (!(pick.SelectedItem is ComboBoxItem item)) return;
          if (!(item.Tag is string kind)) return;
          // The id is the first 8 of the GUID's 32 hex digits.
          MessengerInfo added = new MessengerInfo { Id = Guid.NewGuid().ToString("N").Substring(0, 8), Kind = kind };
          if (kind == "web")
          {
            string address = Ui.Ask(w, "Add a website", "Its address (e.g. https://mail.gmx.co.uk):", "", false)?.Trim();
            if (string.IsNullOrEmpty(address)) return;
            if (!address.StartsWith("http")) address = "https://" + address;
            if (!Uri.TryCreate(address, UriKind.Absolute, out Uri uri)) return;
            added.Url = uri.ToString();
            added.Name = uri.Host.StartsWith("www.") ? uri.Host.Substring(4) : uri.Host;
          }
          else
          {
            // Only one "cyvavo" entry is allowed; a second add quietly does nothing.
            if (kind == "cyvavo" && S.Messengers.Any(x => x.Kind == "cyvavo")) return;
            // First throws if kind has no entry in KnownMessengers.
            var known = KnownMessengers.First(x => x.kind == kind);
            added.Name = known.name;
            added.Url = known.url;
          }
          S.Messengers.Add(added);
          SaveAndRefresh();
        }
      }

      // One messenger row in the editor.
      private sealed partial class MessengerRow
      {
        /// <summary>
        /// The messenger this row edits, as held in S.Messengers.
        /// </summary>
        public MessengerInfo m;
        public MessengerEditor editor;
      }
    }
}
