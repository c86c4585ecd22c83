using System.Text.Json;
using Xunit;

namespace AlnoLio.Tests;

public class LayoutTests
{
    [Fact]
    public void ALayoutCountsItsBoxesAndSurvivesTheSpecRoundTrip()
    {
        // Two boxes side by side over one wide box.
        var three = LayoutNode.Split("v", LayoutNode.Split("h", LayoutNode.Box(), LayoutNode.Box()), LayoutNode.Box());
        Assert.Equal(3, three.Count);
        Assert.False(three.Kids[0].IsBox);
        Assert.True(three.Kids[1].IsBox);

        // The spec as SaveThisLayout writes it: only the shape, which reads back the same.
        var spec = JsonSerializer.Serialize(three);
        Assert.DoesNotContain("IsBox", spec);
        Assert.DoesNotContain("Count", spec);
        var back = JsonSerializer.Deserialize<LayoutNode>(spec)!;
        Assert.Equal(3, back.Count);
        Assert.True(back.Kids[1].IsBox);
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
