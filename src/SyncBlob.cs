namespace AlnoLio;

/// <summary>What the server holds: the sealed payload and the wraps of its key. Lower-case
/// names, as the server and the chat backup read them.</summary>
public class SyncBlob
{
    /// <summary>
    /// Left null until set; Seal always sets it.
    /// </summary>
    public Wraps wraps { get; set; } = null!;
    public string nonce { get; set; } = "";
    public string tag { get; set; } = "";
    public string ct { get; set; } = "";
}
