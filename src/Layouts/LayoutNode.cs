using System.Text.Json.Serialization;

namespace AlnoLio;

/// <summary>
/// One piece of a split-screen layout: a box (no kids) or a cut whose kids share its space.
/// The tree is saved as JSON (a layout "spec") with default options, so only Dir, Kids and Shares are written.
/// </summary>
// A class, not a record: nodes are dictionary keys and compared with == while the tree is changed in place.
public sealed class LayoutNode
{
    /// <summary>"h" puts the kids side by side in columns; anything else ("v") stacks them in rows.</summary>
    public string Dir { get; set; } = "h";

    public List<LayoutNode> Kids { get; set; } = new();

    /// <summary>One star weight per kid, so the pieces keep the sizes the user dragged them to.</summary>
    public List<double> Shares { get; set; } = new();

    // Worked out from Kids, not stored: splitting a box just gives it kids, and a cut that takes over an only box's empty Kids becomes a box.
    [JsonIgnore]
    public bool IsBox => Kids.Count == 0;

    /// <summary>The number of boxes (leaves) in this piece.</summary>
    [JsonIgnore]
    public int Count => IsBox ? 1 : Kids.Sum(k => k.Count);

    /// <summary>Every cut has one share per kid, so drawing it never reads past the end of Shares.</summary>
    [JsonIgnore]
    public bool IsWhole => IsBox || (Shares is not null && Shares.Count == Kids.Count && Kids.All(k => k is not null && k.IsWhole));

    /// <summary>A new, empty box.</summary>
    public static LayoutNode Box() => new();

    /// <summary>A cut holding the given pieces, each with an equal share.</summary>
    public static LayoutNode Split(string dir, params LayoutNode[] kids) => new()
    {
        Dir = dir,
        Kids = kids.ToList(),
        Shares = kids.Select(_ => 1.0).ToList()
    };
}
