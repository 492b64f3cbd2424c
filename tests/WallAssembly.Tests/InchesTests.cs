using WallAssembly.Core.Units;

namespace WallAssembly.Tests;

public class InchesTests
{
    [Fact]
    public void ParsesAndFormatsImperialDimensions()
    {
        Assert.True(Inches.TryParse("1'-8\"", out var feet));
        Assert.Equal(20, feet);
        Assert.True(Inches.TryParse("1 1/2", out var mixed));
        Assert.Equal(1.5, mixed);
        Assert.False(Inches.TryParse("3/0", out _));
        Assert.Equal("1 9/16\"", 1.5625.Format(16));
    }
}
