using System.Text.Json.Serialization;

namespace AlnoLio;

/// <summary>One bookmark, kept in bookmarks.json and synced; the newest Updated wins a merge.</summary>
public class Bookmark
{
    // A field, not a property: the manager renames it in place with `ref b.Title`.
    [JsonInclude] public string Title = "";
    public string Url { get; set; } = "";
    public string Folder { get; set; } = "";
    public DateTime Updated { get; set; } = DateTime.Now;
    public DateTime? Deleted { get; set; }
}
