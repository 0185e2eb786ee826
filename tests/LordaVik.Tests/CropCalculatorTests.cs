/*
 * Checks CropCalculator.Calculate against hand-worked plans on a 1000 x 800 image: padding, ratio
 * growth, a fixed output size, crops past the edge and refused input.
 */
using LordaVik.Models;
using LordaVik.Services;

namespace LordaVik.Tests;

public class CropCalculatorTests
{
    /// <summary>
    /// Applies one padding to all four sides, as a percentage of the subject's own size: 10 on a
    /// 200 x 100 subject adds 20 per side horizontally and 10 vertically.
    /// </summary>
    private static CropRequest Request(PixelRect subject, double padding = 10, double? ratio = null,
        int? outputWidth = null, int? outputHeight = null) => new()
    {
        ImageWidth = 1000,
        ImageHeight = 800,
        SubjectBox = subject,
        TargetAspectRatio = ratio,
        OutputWidth = outputWidth,
        OutputHeight = outputHeight,
        PaddingTopPercent = padding,
        PaddingBottomPercent = padding,
        PaddingLeftPercent = padding,
        PaddingRightPercent = padding
    };

    [Fact]
    public void PlanPadsTheSubjectGrowsItToTheRatioAndCentresIt()
    {
        // Growing keeps the padded box's centre at y 350, so the 240-high box starts at 350 - 120
        // = 230.
        var plan = CropCalculator.Calculate(Request(new PixelRect(400, 300, 200, 100), ratio: 1));

        // 10% padding gives a 240 x 120 box at (380, 290); ratio 1 grows it to 240 x 240.
        Assert.Equal(new PixelRect(380, 230, 240, 240), plan.CropBox);
        Assert.Equal(240, plan.OutputWidth);
        Assert.Equal(240, plan.OutputHeight);
        Assert.False(plan.RequiresPadding);
    }

    [Fact]
    public void FixedOutputSizeSetsTheRatioOverTheTargetRatio()
    {
        // The 400 x 200 output means ratio 2, which wins over ratio 1: the width grows from 200 to
        // 400 around x 500, giving x 300.
        var plan = CropCalculator.Calculate(Request(new PixelRect(400, 300, 200, 200), padding: 0, ratio: 1,
            outputWidth: 400, outputHeight: 200));

        Assert.Equal(new PixelRect(300, 300, 400, 200), plan.CropBox);
        Assert.Equal(400, plan.OutputWidth);
        Assert.Equal(200, plan.OutputHeight);
    }

    [Fact]
    public void CropLeavingTheImageRequiresPadding()
    {
        // 20% of a 100-wide subject at x 0 puts the left edge at -20.
        var plan = CropCalculator.Calculate(Request(new PixelRect(0, 300, 100, 100), padding: 20));

        Assert.Equal(-20, plan.CropBox.X);
        Assert.True(plan.RequiresPadding);
    }

    [Fact]
    public void InvalidRequestsAreRefused()
    {
        // This subject reaches x 1100 in a 1000-wide image.
        Assert.Throws<ArgumentException>(() => CropCalculator.Calculate(Request(new PixelRect(900, 300, 200, 100))));
        Assert.Throws<ArgumentOutOfRangeException>(() => CropCalculator.Calculate(Request(new PixelRect(400, 300, 200, 100), padding: 1001)));
        Assert.Throws<ArgumentOutOfRangeException>(() => CropCalculator.Calculate(Request(new PixelRect(400, 300, 200, 100),
            outputWidth: 20001, outputHeight: 200)));
    }
}
