namespace AlnoLio;

/// <summary>
/// A layout the user saved by name, kept in the saved-layouts file as JSON. The lists run in box order
/// (the boxes as the tree is walked depth-first); they are null when the pages were not kept.
/// </summary>
public class SavedLayout
{
    public string Name { get; set; } = "";

    /// <summary>The shape: a LayoutNode as JSON.</summary>
    public string Spec { get; set; } = "";

    /// <summary>Per box, the address of each of its tabs, the one it showed first.</summary>
    public List<List<string>>? Tabs { get; set; }

    /// <summary>Beside Tabs: "" or the selector of what that tab showed full screen.</summary>
    public List<List<string>>? Full { get; set; }

    /// <summary>One per box, null for a box that held no program.</summary>
    public List<SavedProgram?>? Programs { get; set; }

    /// <summary>Beside Tabs: each tab's refresh time in seconds; null when none refreshes.</summary>
    public List<List<int>>? Refresh { get; set; }
}
