/*
 * Rotates a bitmap by a small angle onto a canvas just large enough for the whole turned image,
 * leaving uncovered corners transparent.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace LordaVik.Services;

public static class ImageStraightener
{
    public static BitmapSource Rotate(BitmapSource source, double angleDegrees)
    {
        ArgumentNullException.ThrowIfNull(source);
        // Non-finite angles or those beyond about 15 degrees either way are rejected; below 0.001
        // degrees the same source instance comes back.
        if (!double.IsFinite(angleDegrees) || Math.Abs(angleDegrees) > 15.001)
            throw new ArgumentOutOfRangeException(nameof(angleDegrees), "自动摆正角度超出安全范围。");
        if (Math.Abs(angleDegrees) < 0.001) return source;

        var radians = angleDegrees * Math.PI / 180.0;
        var cosine = Math.Abs(Math.Cos(radians));
        var sine = Math.Abs(Math.Sin(radians));
        // The canvas is the bounding box of the turned rectangle: 1000×500 at 10 degrees gives
        // 1072×667.
        var outputWidth = Math.Max(1, (int)Math.Ceiling(source.PixelWidth * cosine + source.PixelHeight * sine));
        var outputHeight = Math.Max(1, (int)Math.Ceiling(source.PixelWidth * sine + source.PixelHeight * cosine));
        var visual = new DrawingVisual();
        using (var context = visual.RenderOpen())
        {
            // The image is centered on the canvas and turned about the canvas center; with y
            // pointing down, a positive angle turns clockwise.
            context.PushTransform(new RotateTransform(angleDegrees, outputWidth / 2.0, outputHeight / 2.0));
            context.DrawImage(source, new Rect((outputWidth - source.PixelWidth) / 2.0, (outputHeight - source.PixelHeight) / 2.0,
                source.PixelWidth, source.PixelHeight));
            context.Pop();
        }

        var output = new RenderTargetBitmap(outputWidth, outputHeight, 96, 96, PixelFormats.Pbgra32);
        output.Render(visual);
        output.Freeze();
        return output;
    }
}
