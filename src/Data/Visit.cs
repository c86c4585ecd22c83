namespace AlnoLio;

/// <summary>One page visited, for the history window.</summary>
public class Visit
{
    public DateTime At { get; set; }
    public string Title { get; set; } = "";
    public string Url { get; set; } = "";
}
