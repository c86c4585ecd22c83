namespace AlnoLio;

/// <summary>What a site accepts in a password, kept in the settings per https origin.</summary>
public class PwRule
{
    // A site with no rule gets these: long enough to be strong, with symbols, as most sites allow.
    public int Length { get; set; } = 16;

    public bool Symbols { get; set; } = true;
}
