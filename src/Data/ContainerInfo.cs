namespace AlnoLio;

/// <summary>A container: sites opened in it keep their own cookies and logins.</summary>
public class ContainerInfo
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Colour { get; set; } = "";   // hex, as ColorConverter reads it
}
