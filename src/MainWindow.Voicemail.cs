namespace AlnoLio;

// Where voice and video messages and this computer's message key are kept. No WPF type here.
public partial class MainWindow
{
    /// <summary>The list of messages on this computer: JSON, DPAPI-protected.</summary>
    static string VoicemailIndex => Path.Combine(Profile.DataDir, "voicemail.dat");

    /// <summary>One DPAPI-protected file per message, named by its id.</summary>
    static string VoicemailDir => Path.Combine(Profile.DataDir, "voicemail");

    /// <summary>This computer's RSA private key (PKCS#8), DPAPI-protected; senders seal messages to it.</summary>
    static string CallKeyFile => Path.Combine(Profile.DataDir, "call-key.dat");

    /// <summary>The page that lists the messages; it reads voicemail.json from the start-page host.</summary>
    const string MessagesUrl = StartUrl + "messages.html";

    // The public key is per computer, so one send a run is enough for every window.
    static bool _deviceKeySent;

    // One collection at a time: the index is shared by every window.
    static bool _collecting;
}
