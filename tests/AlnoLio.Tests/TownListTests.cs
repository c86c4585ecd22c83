/*
 * Feeds JSON text to TownList.Read and checks which towns are kept. It also checks how each kept
 * town's fields and Label are filled, including when entries are dropped and how a repeated name
 * in the Label is handled.
 */
using System.Text;
using AlnoLio;
using Xunit;

public class TownListTests
{
    /// <summary>
    /// Wraps the JSON in a MemoryStream of its UTF-8 bytes, so the tests go through the
    /// stream-reading entry point without touching files.
    /// </summary>
    static List<Town> Read(string json) => TownList.Read(new MemoryStream(Encoding.UTF8.GetBytes(json)));

    [Fact]
    public void ReadsTheTownsFields()
    {
        var t = Assert.Single(Read("""[{"city":"Leeds","lat":53.83,"lng":-1.58,"iso2":"GB","province":"West Yorkshire","country":"United Kingdom","timezone":"Europe/London"}]"""));
        Assert.Equal(("Leeds", "GB", 53.83, -1.58, "Europe/London"), (t.Name, t.Country, t.Lat, t.Lon, t.Zone));
        Assert.Equal("Leeds, West Yorkshire, United Kingdom", t.Label);
    }

    [Fact]
    public void LeavesOutTownsWithoutAPlaceOrZone()
    {
        // Town A has an empty timezone and B a non-numeric latitude; the test expects both to be
        // dropped, leaving only Monaco.
        var towns = Read("""
            [{"city":"A","lat":1,"lng":2,"timezone":""},{"city":"B","lat":"x","lng":2,"timezone":"Europe/Paris"},
             {"city":"Monaco","lat":43.7,"lng":7.4,"province":"Monaco","country":"Monaco","timezone":"Europe/Monaco"}]
            """);
        Assert.Equal("Monaco, Monaco", Assert.Single(towns).Label);   // a province named like the town isn't repeated
    }
}
