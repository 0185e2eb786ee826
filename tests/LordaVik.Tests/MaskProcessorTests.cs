using LordaVik.Models;
using LordaVik.Services;

namespace LordaVik.Tests;

public class MaskProcessorTests
{
    private static void Fill(float[] mask, int maskWidth, int left, int top, int width, int height, float probability)
    {
        for (var y = top; y < top + height; y++)
        for (var x = left; x < left + width; x++)
            mask[y * maskWidth + x] = probability;
    }

    [Fact]
    public void SubjectBoxIsMappedToImagePixelsWithItsConfidence()
    {
        // A 100 x 50 mask for a 1000 x 1000 image: each mask pixel is 10 x 20 image pixels.
        var mask = new float[100 * 50];
        Fill(mask, 100, 40, 10, 20, 20, 0.9f);

        var analysis = MaskProcessor.AnalyzeSubject(mask, 100, 50, 1000, 1000);

        // Mask columns 40..59 and rows 10..29, widened by the 2-pixel margin.
        Assert.Equal(new PixelRect(380, 160, 240, 480), analysis.Box);
        Assert.Equal(0.9f, analysis.Confidence, 4);
        Assert.Equal(0, analysis.StraightenAngleDegrees);
        Assert.Equal(analysis.Box, analysis.StraightenedBox);
    }

    [Fact]
    public void TiltedSubjectGivesTheAngleThatUndoesItAndABoxInTheRotatedImage()
    {
        // A 200 x 60 bar turned 6 degrees clockwise about the centre of a 400 x 400 mask, for an
        // 800 x 800 image.
        const int size = 400;
        var mask = new float[size * size];
        var radians = 6 * Math.PI / 180;
        for (var y = 0; y < size; y++)
        for (var x = 0; x < size; x++)
        {
            var dx = x + 0.5 - size / 2.0;
            var dy = y + 0.5 - size / 2.0;
            var u = dx * Math.Cos(radians) + dy * Math.Sin(radians);
            var v = -dx * Math.Sin(radians) + dy * Math.Cos(radians);
            if (Math.Abs(u) <= 100 && Math.Abs(v) <= 30) mask[y * size + x] = 0.95f;
        }

        var analysis = MaskProcessor.AnalyzeSubject(mask, size, size, 800, 800);

        Assert.InRange(analysis.StraightenAngleDegrees, -6.3, -5.7);
        // Rotated back, the bar stands upright as 400 x 120 image pixels (plus margins) in the
        // centre of the enlarged canvas.
        var canvas = 800 * (Math.Cos(radians) + Math.Sin(radians));
        var box = analysis.StraightenedBox;
        Assert.InRange(box.Width, 400, 416);
        Assert.InRange(box.Height, 120, 130);
        Assert.InRange(box.CenterX, canvas / 2 - 3, canvas / 2 + 3);
        Assert.InRange(box.CenterY, canvas / 2 - 3, canvas / 2 + 3);
    }

    [Fact]
    public void SpecksUnderTheAreaFloorAreDroppedAndAMaskOfOnlySpecksIsRefused()
    {
        // In a 400 x 400 mask the floor is 80 pixels. A 60-pixel speck beside the subject would
        // merge into it if it were kept.
        const int size = 400;
        var mask = new float[size * size];
        Fill(mask, size, 170, 170, 60, 60, 0.9f);
        Fill(mask, size, 235, 170, 6, 10, 0.9f);

        var analysis = MaskProcessor.AnalyzeSubject(mask, size, size, size, size);

        Assert.Equal(new PixelRect(168, 168, 64, 64), analysis.Box);

        var specks = new float[size * size];
        Fill(specks, size, 235, 170, 6, 10, 0.9f);
        Fill(specks, size, 10, 10, 2, 2, 0.9f);
        Assert.Throws<InvalidOperationException>(() => MaskProcessor.AnalyzeSubject(specks, size, size, size, size));
    }
}
