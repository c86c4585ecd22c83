namespace AlnoLio;

/// <summary>What translation has learnt beyond the model list: pairs reached through English.</summary>
public class TranslateDetails
{
    public List<TranslateHub.Pair> PivotPairs { get; set; } = new();
}
