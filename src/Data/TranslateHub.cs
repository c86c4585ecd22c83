namespace AlnoLio;

/// <summary>The language pairs page translation works with.</summary>
public static class Translation
{
    public record Pair(string From, string To);
}
