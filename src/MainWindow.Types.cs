/*
 * Declares the small data shapes MainWindow works with. There are records for closed tabs or
 * windows, countries, detail rows and saved signatures, plus classes describing a translation
 * manifest whose pairs map keys to files with a hash and size. There are also a voice message
 * entry and sequential Unicode structs laid out for Simple MAPI interop. Finally there is per-page
 * state for side views and a saved window layout.
 */
using System.Windows;
using System.Net.NetworkInformation;
using System.Speech.Synthesis;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Web.WebView2.Wpf;

namespace AlnoLio;

public partial class MainWindow : Window
{
    record ClosedThing(List<string> Urls, string Place, bool IsWindow);
    class TrFile { public string file { get; set; } = ""; public string sha256 { get; set; } = ""; public long size { get; set; } }
    // One translation pair from the manifest.
    class TrPair
    {
        public string from { get; set; } = "";
        public string to { get; set; } = "";
        public string version { get; set; } = "";
        /// <summary>
        /// The @ escapes the C# keyword so the property is named checked. Unlike the other strings
        /// it is nullable and has no default.
        /// </summary>
        public string? @checked { get; set; }
        public Dictionary<string, TrFile> files { get; set; } = new();
        public long size { get; set; }
    }
    class TrManifest
    {
        public Dictionary<string, string> languages { get; set; } = new();
        public Dictionary<string, TrPair> pairs { get; set; } = new();
    }
    public class VoiceMessage
    {
        public string Id { get; set; } = "";
        public string From { get; set; } = "";
        public string FromCode { get; set; } = "";
        public string Kind { get; set; } = "audio";
        public int Seconds { get; set; }
        public DateTime Sent { get; set; }
        public DateTime Received { get; set; }
        public DateTime? Heard { get; set; }
    }
    // Per country: code, name and port.
    record Country(string Code, string Name, int Port);

    public record DetailItem(string label, string value);
    public record SavedSig(string id, string kind, string png);
    /// <summary>
    /// Sequential layout keeps fields in declaration order and CharSet.Unicode marshals strings as
    /// wide strings, so order and types must match the native message structure. The nint fields
    /// carry native pointers.
    /// </summary>
    [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    class MapiMessageW { public int reserved; public string? subject; public string? noteText; public string? messageType; public string? dateReceived; public string? conversationID; public int flags; public nint originator; public int recipCount; public nint recips; public int fileCount; public nint files; }
    /// <summary>
    /// The position field starts at -1. The pathName and fileName fields have no initializer, so
    /// they start null.
    /// </summary>
    [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    class MapiFileDescW { public int reserved; public int flags; public int position = -1; public string pathName; public string fileName; public nint fileType; }

    /// <summary>
    /// Key and View are required, so an object initializer must set them. The remaining public
    /// fields are mutable and start at zero, empty or default dates.
    /// </summary>
    sealed class SidePage
    {
        public required string Key { get; init; }
        public required WebView2 View { get; init; }
        public string Title = "";
        /// <summary>
        /// Three int counters are declared in one statement, and each starts at zero.
        /// </summary>
        public int Unread, Seen, Last;
        public DateTime LastAt;
        public DateTime AlertedAt;
    }
    /// <summary>
    /// Only Urls has a default. Place, Layout and the other lists stay null unless assigned, so
    /// code reading a SavedWindow has to allow for null.
    /// </summary>
    public class SavedWindow
    {
        public List<string> Urls { get; set; } = new();
        public string Place { get; set; }
        public string Layout { get; set; }
        public List<int> Boxes { get; set; }
        public List<List<int>> BoxTabs { get; set; }
        public List<int> Refresh { get; set; }
        public List<string> Full { get; set; }
    }
}
