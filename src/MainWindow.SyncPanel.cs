/*
 * Receives lists of links through a named pipe on an endless background loop and opens them on the
 * UI thread. It also keeps a sync panel's note and button row in step with the sync setting.
 * Refresh rebuilds the buttons from scratch on each call, so TurnOffHere calls it after changing
 * the setting.
 */
using System.IO;
using System.IO.Pipes;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;

namespace AlnoLio;

public partial class MainWindow : Window
{
  private static void ListenForHandedOverLinks()
  {
    _ = System.Threading.Tasks.Task.Run(async () =>
    {
      while (true)
      {
        try
        {
          // This server accepts one client, and the using disposes it at the end of each pass, so
          // the loop creates a fresh server for the next sender.
          using var server = new NamedPipeServerStream(PipeName, PipeDirection.In, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
          await server.WaitForConnectionAsync();
          using var mem = new MemoryStream();
          await server.CopyToAsync(mem);
          // A JSON null deserializes to null, which becomes an empty list here.
          List<string> links = JsonSerializer.Deserialize<List<string>>(mem.ToArray()) ?? new();
          await UiThread.InvokeAsync(() => OpenHandedOverLinks(links));
        }
        catch (Exception ex)
        {
          LogError("Link hand-over: " + ex.Message);
          // The one-second pause keeps a failure that repeats on every pass from spinning the
          // loop.
          await System.Threading.Tasks.Task.Delay(1000);
        }
      }
    });
  }

  private sealed partial class SyncPanel
  {
    public TextBlock Note;
    public StackPanel Row;
    public MainWindow Owner;
    public Window Dialog;

    internal void Refresh()
    {
      Note.Text = S.SyncOn
        ? (SyncStatus.Length > 0
            ? SyncStatus
            : "On. Last synced " + (S.LastSync is DateTime last ? last.ToString("d MMM HH:mm") : "not yet") + ".")
        : "Off. Turn it on to have your bookmarks and saved passwords on every computer you sign in on. Free with a CyvaVo account. Everything is locked with your vault passphrase before it leaves this computer.";
      // Clearing first keeps repeated Refresh calls from stacking duplicate buttons.
      Row.Children.Clear();
      if (!S.SyncOn)
      {
        Row.Children.Add(Ui.Btn("Turn on sync", TurnOnSync, null));
      }
      else
      {
        Row.Children.Add(Ui.Btn("Sync now", SyncNow, null));
        Row.Children.Add(Ui.Btn("Turn off on this computer", TurnOffHere, null));
      }
      // This button appears whenever an account token exists, whether sync is on or off.
      if (AccountToken() != null)
        Row.Children.Add(Ui.Btn("Delete my synced copy", DeleteSyncedCopy, null));
    }

    internal void TurnOffHere()
    {
      Owner.TurnOffSync();
      Refresh();
    }
  }
}
