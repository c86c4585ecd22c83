using System.Globalization;

namespace AlnoLio;

/// <summary>The language the browser's own words are shown in: Windows' display language.
/// Language names in Settings follow it.</summary>
internal sealed class PhoneSettings
{
    public static PhoneSettings Current { get; } = new();
    /// <summary>
    /// Read on every access, not cached; en-GB and en-US both give "en".
    /// </summary>
    public string Language => CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
}
