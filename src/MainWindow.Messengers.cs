using System.Windows.Controls;

namespace AlnoLio;

// The rest of the messenger editor's row handlers (the decompiled closures of MessengerEditor.Rebuild).
public partial class MainWindow
{
    private sealed partial class ra
    {
        internal void dal()
        {
            S.Messengers.Remove(m);
            DropSidePage(m.Id);
            editor.SaveAndRefresh();
        }

        internal void dam(bool on) { m.AlertBadge = on; Saved(); }
        internal void dan(bool on) { m.AlertPopup = on; Saved(); }
        internal void dao(bool on) { m.AlertFlash = on; Saved(); }
        internal void dap(bool on) { m.AlertSound = on; Saved(); }
        internal void daq(bool on) { m.AlertTaskbar = on; Saved(); }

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
    private sealed class rb
    {
        public ra dar = null!;
        public int i;

        internal void das() => Swap(i - 1);
        internal void dat() => Swap(i + 1);

        void Swap(int other)
        {
            if (other < 0 || other >= S.Messengers.Count) return;
            (S.Messengers[i], S.Messengers[other]) = (S.Messengers[other], S.Messengers[i]);
            dar.editor.SaveAndRefresh();
        }
    }

    // The row's container picker.
    private sealed class re
    {
        public rb dav = null!;
        public ComboBox cBox = null!;

        internal void daw(object sender, SelectionChangedEventArgs e)
        {
            if (cBox.SelectedItem is not ComboBoxItem { Tag: string id }) return;
            dav.dar.m.ContainerId = id.Length == 0 ? null : id;
            DropSidePage(dav.dar.m.Id);   // the open page is still signed in as the old container
            Host?.StartSidePages();
            dav.dar.editor.SaveAndRefresh();
        }
    }
}
