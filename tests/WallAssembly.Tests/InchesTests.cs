/*
 * Checks imperial parsing and formatting: 1'-8" is 12 + 8 = 20 inches, a zero denominator is
 * rejected, and 1.5625 formats in sixteenths as 1 9/16 because 0.5625 = 9/16.
 */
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
        // The feet's minus sign covers the inches too.
        Assert.True(Inches.TryParse("-1'-6\"", out var negative));
        Assert.Equal(-18, negative);
        Assert.True(Inches.TryParse("-0'-6\"", out var negativeZeroFeet));
        Assert.Equal(-6, negativeZeroFeet);
        Assert.Equal("1 9/16\"", 1.5625.Format(16));
    }
}
