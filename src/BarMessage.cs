namespace AlnoLio;

/// <summary>What the info bar above a page shows. Kind tells one bar from another, so a newer
/// one of the same kind replaces it; Dismissed runs when it's closed without an answer.</summary>
public record BarMessage(string Kind, string Text, BarButton[] Buttons)
{
    public Action? Dismissed { get; set; }
}
