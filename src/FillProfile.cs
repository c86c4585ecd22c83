namespace AlnoLio;

/// <summary>A set of details that forms are filled in with, kept in the vault and synced by Id.</summary>
public class FillProfile
{
    public string Id { get; set; } = "";
    public string Label { get; set; } = "";
    public string FullName { get; set; } = "";
    public string Organisation { get; set; } = "";
    public string Email { get; set; } = "";
    public string Phone { get; set; } = "";
    public string Line1 { get; set; } = "";
    public string Line2 { get; set; } = "";
    public string Town { get; set; } = "";
    public string County { get; set; } = "";
    public string Postcode { get; set; } = "";
    public string Country { get; set; } = "";
    public DateTime Updated { get; set; } = DateTime.Now;
}
