using System.Windows.Controls;

namespace AlnoLio;

// The rest of the messenger editor's row handlers, hooked to each row's buttons and boxes by MessengerEditor.Rebuild.
public partial class MainWindow
{
    private sealed partial class MessengerRow
    {
        internal void Remove()
        {
            S.Messengers.Remove(m);
            DropSidePage(m.Id);
            editor.SaveAndRefresh();
        }

        internal void SetAlertBadge(bool on) { m.AlertBadge = on; Saved(); }
        internal void SetAlertPopup(bool on) { m.AlertPopup = on; Saved(); }
        internal void SetAlertFlash(bool on) { m.AlertFlash = on; Saved(); }
        internal void SetAlertSound(bool on) { m.AlertSound = on; Saved(); }
        internal void SetAlertTaskbar(bool on) { m.AlertTaskbar = on; Saved(); }

        // Alerts need the page loaded in the background; the red number shows or goes at once.
        void Saved() { S.Save(); UpdateStripBadges(m.Id); Host?.StartSidePages(); }
    }

    // A messenger's cached side page is closed and let go; it is made again (in its container) when next needed.
    static void DropSidePage(string key)
    {
        if (!_sidePages.Remove(key, out var sp)) return;
        foreach (var w in _windows) if (w._sideOpen == key) w.CloseSidePage();
        if (sp.View.Parent is Panel p) p.Children.Remove(sp.View);
        sp.View.Dispose();
    }

    // One row's place in the list, for moving it up and down.
    private sealed class MessengerRowPlace
    {
        public MessengerRow row = null!;
        public int i;

        internal void MoveUp() => Swap(i - 1);
        internal void MoveDown() => Swap(i + 1);

        void Swap(int other)
        {
            if (other < 0 || other >= S.Messengers.Count) return;
            (S.Messengers[i], S.Messengers[other]) = (S.Messengers[other], S.Messengers[i]);
            row.editor.SaveAndRefresh();
        }
    }

    // The row's container picker.
    private sealed class ContainerPicker
    {
        public MessengerRowPlace place = null!;
        public ComboBox cBox = null!;

        internal void OnPicked(object sender, SelectionChangedEventArgs e)
        {
            if (cBox.SelectedItem is not ComboBoxItem { Tag: string id }) return;
            place.row.m.ContainerId = id.Length == 0 ? null : id;
            DropSidePage(place.row.m.Id);   // the open page is still signed in as the old container
            Host?.StartSidePages();
            place.row.editor.SaveAndRefresh();
        }
    }
}
