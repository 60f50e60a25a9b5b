/*
 * Checks the brightness arithmetic on its own: a group percentage times a screen percentage,
 * capped at 100 and floored at 0, then split into a whole hardware percent plus a veil share, and
 * shown with a comma decimal.
 */
using XtremLight.Services;

namespace XtremLight.Tests;

public class BrightnessMixTests
{
    [Fact]
    public void CombineSplitAndFormatFollowTheGroupTimesTheScreen()
    {
        Assert.Equal(40.5, BrightnessMix.Combine(50, 81));
        Assert.Equal(100, BrightnessMix.Combine(150, 120));
        // The hardware takes the next whole percent, the veil darkens the rest.
        Assert.Equal(new HardwareShare(41, 3), BrightnessMix.Split(40.5));
        Assert.Equal(new HardwareShare(0, 0), BrightnessMix.Split(-5));
        Assert.Equal(new HardwareShare(100, 0), BrightnessMix.Split(100));
        Assert.Equal(new HardwareShare(60, 0), BrightnessMix.Split(60));
        Assert.Equal("40,5 %", BrightnessMix.Format(40.5));
        Assert.Equal("100 %", BrightnessMix.Format(130));
    }
}
