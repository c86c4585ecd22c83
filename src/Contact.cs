namespace AlnoLio;

/// <summary>A phone contact, kept in the vault and synced by Id.</summary>
public class Contact
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Mobile { get; set; } = "";
    public string Home { get; set; } = "";
    public string Work { get; set; } = "";
    public string Code { get; set; } = "";
    public string Note { get; set; } = "";
    public DateTime Updated { get; set; } = DateTime.Now;
}
