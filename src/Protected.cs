/*
 * Encrypts and decrypts UTF-8 text and raw bytes with Windows DPAPI for the current user, always
 * with the same fixed entropy. Write and Read work on files, and Protect and Unprotect work on
 * byte arrays with identical settings.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace AlnoLio;

/// <summary>Secrets are DPAPI-protected.
/// CurrentUser scope: bound to this Windows account on this machine.</summary>
internal static class Protected
{
    /// <summary>
    /// Changing this value leaves all previously stored blobs undecryptable.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("CyvaVo Browser");

    public static void Write(string path, string text)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var blob = ProtectedData.Protect(Encoding.UTF8.GetBytes(text), Entropy, DataProtectionScope.CurrentUser);
        // Writing to a temporary sibling and then moving it over the target keeps a partial write
        // from replacing the existing file.
        File.WriteAllBytes(path + ".tmp", blob);
        File.Move(path + ".tmp", path, true);
    }

    public static string? Read(string path)
    {
        // A missing file, a different user or machine, and corrupted data all return null, so
        // callers cannot tell these cases apart.
        try
        {
            var blob = File.ReadAllBytes(path);
            return Encoding.UTF8.GetString(ProtectedData.Unprotect(blob, Entropy, DataProtectionScope.CurrentUser));
        }
        catch { return null; }
    }

    public static byte[] Protect(byte[] data) => ProtectedData.Protect(data, Entropy, DataProtectionScope.CurrentUser);
    public static byte[] Unprotect(byte[] data) => ProtectedData.Unprotect(data, Entropy, DataProtectionScope.CurrentUser);
}
