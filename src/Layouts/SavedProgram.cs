namespace AlnoLio;

/// <summary>A program that was held in a box of a saved layout, so that it can be found or started again.</summary>
public class SavedProgram
{
    /// <summary>Its window title when saved; also how an already open one is recognised.</summary>
    public string Title { get; set; } = "";

    /// <summary>The full path of its exe, if known.</summary>
    public string? Exe { get; set; }

    /// <summary>Its Start-menu (AppsFolder) id, which is how a Store app is started.</summary>
    public string? AppId { get; set; }
}
