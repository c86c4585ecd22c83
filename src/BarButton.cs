namespace AlnoLio;

/// <summary>A button on the info bar or a tip card: its words and what it does.</summary>
public record BarButton(string Label, Action Do);
