using System.Text.Json;
using Xunit;

namespace AlnoLio.Tests;

public class LayoutTests
{
    [Fact]
    public void SplitAndRemoveKeepCountAndSurviveTheSpecRoundTrip()
    {
        // "Split into 4" as SplitBox builds it: two rows of two, each piece with an equal share.
        LayoutNode Row() => LayoutNode.Split("h", Enumerable.Range(0, 2).Select(_ => LayoutNode.Box()).ToArray());
        var four = LayoutNode.Split("v", [Row(), Row()]);
        Assert.Equal(4, four.Count);
        Assert.Equal([1.0, 1.0], four.Shares);

        // RemoveBox: drop a kid and its share; the cut left with one piece takes it over and so becomes a box.
        var top = four.Kids[0];
        top.Kids.RemoveAt(1);
        top.Shares.RemoveAt(1);
        var only = top.Kids[0];
        top.Dir = only.Dir; top.Kids = only.Kids; top.Shares = only.Shares;
        Assert.True(top.IsBox);
        Assert.Equal(3, four.Count);

        // The spec as SaveThisLayout writes it: only the shape, which reads back the same.
        var spec = JsonSerializer.Serialize(four);
        Assert.DoesNotContain("IsBox", spec);
        Assert.DoesNotContain("Count", spec);
        var back = JsonSerializer.Deserialize<LayoutNode>(spec)!;
        Assert.Equal(3, back.Count);
        Assert.True(back.Kids[0].IsBox);
        Assert.Equal(spec, JsonSerializer.Serialize(back));
        Assert.True(back.IsWhole);
    }

    [Theory]
    // One share for two kids, at the top and deeper down: drawing would read Shares[1] past the end.
    [InlineData("""{"Dir":"h","Kids":[{},{}],"Shares":[1]}""")]
    [InlineData("""{"Dir":"v","Kids":[{},{"Dir":"h","Kids":[{},{}],"Shares":[1,1,1]}],"Shares":[1,1]}""")]
    public void ASpecWhoseSharesDoNotMatchItsKidsIsRefused(string spec)
    {
        var n = JsonSerializer.Deserialize<LayoutNode>(spec)!;
        Assert.False(n.IsWhole);
    }
}
