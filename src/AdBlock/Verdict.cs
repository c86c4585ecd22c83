namespace AlnoLio.AdBlock;

// The engine's answer for one request. Allow is shared, so it stays immutable.
public sealed record Verdict
{
    public static readonly Verdict Allow = new();

    public bool Block { get; init; }
    public string? Redirect { get; init; }   // resource to serve instead, if any
    public string? Filter { get; init; }     // the rule that decided it
}
