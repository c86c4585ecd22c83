namespace AlnoLio;

/// <summary>A town from the built-in town list (TownList), for working out sunset and sunrise.</summary>
public class Town
{
    public string Name { get; set; } = "";
    public string Country { get; set; } = "";
    public string Label { get; set; } = "";   // "Name, region, country" as the list shows it
    public double Lat { get; set; }
    public double Lon { get; set; }
    public string Zone { get; set; } = "";    // its time zone id

    public override string ToString() => Label;
}
