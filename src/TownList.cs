using System.Reflection;
using System.Text.Json;

namespace AlnoLio;

/// <summary>The town list for sunset and sunrise: the npm package city-timezones' data, built into the app
/// (see EmbedWebPackages in the build file). No WPF here, so the tests can read it.</summary>
public static class TownList
{
    public const string ResourceName = "city-timezones/cityMap.json";

    /// <summary>The towns in the app's own copy of the list; none when it is missing.</summary>
    public static List<Town> FromAssembly(Assembly a)
    {
        using var s = a.GetManifestResourceStream(ResourceName);
        return s == null ? new() : Read(s);
    }

    /// <summary>Reads the package's array of {city, lat, lng, iso2, province, country, timezone}.
    /// A town without a place or a time zone is no use for sunset, so it is left out.</summary>
    public static List<Town> Read(Stream json)
    {
        using var doc = JsonDocument.Parse(json);
        var towns = new List<Town>();
        foreach (var c in doc.RootElement.EnumerateArray())
        {
            string name = Text(c, "city"), zone = Text(c, "timezone");
            if (name.Length == 0 || zone.Length == 0
                || !c.TryGetProperty("lat", out var lat) || lat.ValueKind != JsonValueKind.Number
                || !c.TryGetProperty("lng", out var lng) || lng.ValueKind != JsonValueKind.Number) continue;
            string province = Text(c, "province"), country = Text(c, "country");
            string label = string.Join(", ", new[] { name, province == name ? "" : province, country }.Where(p => p.Length > 0));
            towns.Add(new Town { Name = name, Country = Text(c, "iso2"), Label = label,
                Lat = lat.GetDouble(), Lon = lng.GetDouble(), Zone = zone });
        }
        return towns;
    }

    static string Text(JsonElement e, string name) =>
        e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString()!.Trim() : "";
}
