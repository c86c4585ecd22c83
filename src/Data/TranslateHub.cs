namespace AlnoLio;

/// <summary>The language pairs page translation works with.</summary>
public static class TranslateHub
{
    public record Pair(string From, string To);
}
