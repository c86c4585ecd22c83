using System.Runtime.InteropServices;
using System.Text;

namespace AlnoLio;

/// <summary>Which copy this is: the normal one or the demo (<c>--demo</c>), which keeps its own
/// data folder, pipe, mutex and install so it never meets the real one.</summary>
internal static class Profile
{
    public static bool Demo { get; private set; }

    /// <summary>" demo" for the demo copy, "" otherwise; the leading space suits names like "Bothy demo".</summary>
    public static string Suffix { get; private set; } = "";

    /// <summary>Where everything is kept. Settable so a test can point it at a folder of its own.</summary>
    public static string DataDir { get; set; } = Folder("");

    /// <summary>First thing at start, before settings or Setup read any of the above.</summary>
    public static void Init(string[] args)
    {
        Demo = args.Contains("--demo");
        Suffix = Demo ? " demo" : "";
        DataDir = Folder(Suffix);
    }

    static string Folder(string suffix) =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Bothy" + suffix);

    /// <summary>Installed from the Store (MSIX): Windows then owns installing, updating and the default-apps entry.</summary>
    public static bool IsPackaged => PackageFamily() != null;

    /// <summary>The package family name when packaged, else null.</summary>
    public static string? PackageFamily()
    {
        int n = 0;
        if (GetCurrentPackageFamilyName(ref n, null) != 122) return null;   // 122 = buffer too small, so there is a package
        var sb = new StringBuilder(n);
        return GetCurrentPackageFamilyName(ref n, sb) == 0 ? sb.ToString() : null;
    }

    /// <summary>The name of the program Windows opens https links with ("" when it won't say).</summary>
    public static string HttpsAppName()
    {
        uint n = 260;
        var sb = new StringBuilder((int)n);
        // 0x1000 = ASSOCF_IS_PROTOCOL, so the user's own choice is asked; 4 = ASSOCSTR_FRIENDLYAPPNAME
        return AssocQueryString(0x1000, 4, "https", "open", sb, ref n) == 0 ? sb.ToString() : "";
    }

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    static extern int GetCurrentPackageFamilyName(ref int length, StringBuilder? name);

    [DllImport("shlwapi.dll", CharSet = CharSet.Unicode)]
    static extern int AssocQueryString(int flags, int str, string assoc, string? extra, StringBuilder? result, ref uint length);
}
