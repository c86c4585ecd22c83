namespace AlnoLio;

// One line of call captions. Mutable: a translation replaces the text later
// and keeps the original.
public sealed class CapLine
{
    // "Them" or "You".
    public string who = "";
    public string text = "";

    // The words as spoken, once text holds the English.
    public string? original;
}
