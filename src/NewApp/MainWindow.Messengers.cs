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
            editor.SaveAndRefresh();
        }

        internal void dam(bool on) { m.AlertBadge = on; S.Save(); }
        internal void dan(bool on) { m.AlertPopup = on; S.Save(); }
        internal void dao(bool on) { m.AlertFlash = on; S.Save(); }
        internal void dap(bool on) { m.AlertSound = on; S.Save(); }
        internal void daq(bool on) { m.AlertTaskbar = on; S.Save(); }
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
            dav.dar.editor.SaveAndRefresh();
        }
    }
}
