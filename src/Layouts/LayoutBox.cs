using System.Windows.Controls;

namespace AlnoLio;

/// <summary>
/// One box of the layout on screen: its frame, the row of its tabs and the slot that shows a page,
/// a held program or the picker. Compared by reference (boxes sit in sets while they are being filled).
/// </summary>
internal sealed class LayoutBox
{
    public required Border Frame { get; init; }

    /// <summary>Where the box's page, program or picker is shown.</summary>
    public required Grid Slot { get; init; }

    /// <summary>The strip of the box's tabs above the slot.</summary>
    public required StackPanel Row { get; init; }

    // Settable, so that a box can follow its node when the tree is reshaped.
    public required LayoutNode Node { get; set; }

    /// <summary>1-based, in the order the boxes are drawn.</summary>
    public int Number { get; set; }

    public List<BrowserTab> Tabs { get; } = new();

    /// <summary>The tab shown now, or null.</summary>
    public BrowserTab? Tab { get; set; }

    /// <summary>Another program's window held over this box, or null.</summary>
    public HeldProgram? Program { get; set; }
}
