namespace AlnoLio;

// The AI helper panel's own state: the owner's key on this computer, "my details" and the busy flag.
public partial class MainWindow
{
    static string KeyFile => Path.Combine(DataDir, "owner-key.txt");     // the owner's copy: its own AI key (see Setup)
    /// <summary>
    /// The "my details" text sits in the same DataDir as the owner's key.
    /// </summary>
    static string DetailsFile => Path.Combine(DataDir, "my-details.txt");
    bool _busy;   // an AI job is running: the buttons wait
}
