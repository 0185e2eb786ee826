/*
 * Turns a per-pixel subject probability mask into a subject rectangle, a confidence and a small
 * straightening angle. AnalyzeSubject thresholds the mask, gathers connected regions, picks a
 * primary one by size and nearness to the center, adds regions ShouldMerge accepts, and scales the
 * merged bounds to image pixels. The chosen pixels then feed CalculateStraightenAngle, and a
 * non-zero angle makes CalculateRotatedBox locate them in the canvas ImageStraightener.Rotate
 * would produce.
 */
using LordaVik.Models;

namespace LordaVik.Services;

public static class MaskProcessor
{
    public static (PixelRect Box, float Confidence) FindSubject(
        float[] probabilities,
        int maskWidth,
        int maskHeight,
        int imageWidth,
        int imageHeight)
    {
        var analysis = AnalyzeSubject(probabilities, maskWidth, maskHeight, imageWidth, imageHeight);
        return (analysis.Box, analysis.Confidence);
    }

    public static SubjectMaskAnalysis AnalyzeSubject(
        float[] probabilities,
        int maskWidth,
        int maskHeight,
        int imageWidth,
        int imageHeight)
    {
        // Probabilities are read row by row, index y times maskWidth plus x, so there must be
        // exactly one per mask pixel.
        if (probabilities.Length != maskWidth * maskHeight)
            throw new ArgumentException("Mask 尺寸不正确。", nameof(probabilities));

        var visited = new bool[probabilities.Length];
        var components = new List<Component>();
        // Regions under 0.05 percent of the mask, and never under 24 pixels, are dropped as noise;
        // a 320×320 mask needs 51 pixels.
        var minimumArea = Math.Max(24, (int)(probabilities.Length * 0.0005));
        var queue = new Queue<int>();

        for (var start = 0; start < probabilities.Length; start++)
        {
            // Pixels at 0.35 or above count as subject; each unvisited one starts a breadth-first
            // fill over its eight neighbours.
            if (visited[start] || probabilities[start] < 0.35f) continue;
            var component = new Component();
            // Marking pixels when queued rather than when taken out keeps any pixel from being
            // queued twice.
            visited[start] = true;
            queue.Enqueue(start);
            while (queue.Count > 0)
            {
                var index = queue.Dequeue();
                var x = index % maskWidth;
                var y = index / maskWidth;
                component.Area++;
                component.Pixels.Add(index);
                component.ProbabilitySum += probabilities[index];
                component.Left = Math.Min(component.Left, x);
                component.Top = Math.Min(component.Top, y);
                component.Right = Math.Max(component.Right, x);
                component.Bottom = Math.Max(component.Bottom, y);

                for (var dy = -1; dy <= 1; dy++)
                for (var dx = -1; dx <= 1; dx++)
                {
                    if (dx == 0 && dy == 0) continue;
                    var nextX = x + dx;
                    var nextY = y + dy;
                    if (nextX < 0 || nextY < 0 || nextX >= maskWidth || nextY >= maskHeight) continue;
                    var nextIndex = nextY * maskWidth + nextX;
                    if (visited[nextIndex] || probabilities[nextIndex] < 0.35f) continue;
                    visited[nextIndex] = true;
                    queue.Enqueue(nextIndex);
                }
            }

            if (component.Area >= minimumArea)
                components.Add(component);
        }

        if (components.Count == 0)
            throw new InvalidOperationException("没有检测到可靠主体，可暂时使用手动框选。");

        var imageCenterX = (maskWidth - 1) / 2.0;
        var imageCenterY = (maskHeight - 1) / 2.0;
        var maximumDistance = Math.Sqrt(imageCenterX * imageCenterX + imageCenterY * imageCenterY);
        // Area is weighted from 0.65 at a corner to 1.0 at the center, so a 1000-pixel central
        // region (1000) beats a 1400-pixel corner one (910); ties keep the region found first.
        var primary = components.OrderByDescending(component =>
        {
            var distance = Math.Sqrt(Math.Pow(component.CenterX - imageCenterX, 2) + Math.Pow(component.CenterY - imageCenterY, 2));
            var proximity = 1.0 - Math.Min(1.0, distance / maximumDistance);
            return component.Area * (0.65 + 0.35 * proximity);
        }).First();

        // Each region is judged against the primary only, not chained through other merged
        // regions.
        var selected = components
            .Where(component => component == primary || ShouldMerge(primary, component, maskWidth, maskHeight))
            .ToList();
        var left = selected.Min(component => component.Left);
        var top = selected.Min(component => component.Top);
        var right = selected.Max(component => component.Right);
        var bottom = selected.Max(component => component.Bottom);

        // The union box grows by 1.5 percent of its size per axis, at least 2 mask pixels, then is
        // clamped to the mask.
        var marginX = Math.Max(2, (right - left + 1) * 0.015);
        var marginY = Math.Max(2, (bottom - top + 1) * 0.015);
        left = Math.Max(0, (int)Math.Floor(left - marginX));
        top = Math.Max(0, (int)Math.Floor(top - marginY));
        right = Math.Min(maskWidth - 1, (int)Math.Ceiling(right + marginX));
        bottom = Math.Min(maskHeight - 1, (int)Math.Ceiling(bottom + marginY));

        // Mask bounds are inclusive, hence the plus one: columns 8 to 111 of a 320-wide mask over
        // a 4000-wide image give X 100 and width 1300.
        var scaleX = (double)imageWidth / maskWidth;
        var scaleY = (double)imageHeight / maskHeight;
        var box = new PixelRect(left * scaleX, top * scaleY,
            (right - left + 1) * scaleX, (bottom - top + 1) * scaleY);
        // Confidence is the mean probability over every pixel of the selected regions.
        var confidence = (float)(selected.Sum(component => component.ProbabilitySum)
                                 / selected.Sum(component => component.Area));
        var angle = CalculateStraightenAngle(selected, probabilities, maskWidth, scaleX, scaleY);
        var straightenedBox = Math.Abs(angle) > 0.001
            ? CalculateRotatedBox(selected, probabilities, maskWidth, imageWidth, imageHeight, scaleX, scaleY, angle)
            : box;
        return new SubjectMaskAnalysis(box, confidence, angle, straightenedBox);
    }

    /// <summary>
    /// Measures how far the selected pixels' main axis leans from the nearest horizontal or
    /// vertical, using probability-weighted moments of pixel centers in image coordinates.
    /// </summary>
    private static double CalculateStraightenAngle(
        IReadOnlyCollection<Component> selected,
        float[] probabilities,
        int maskWidth,
        double scaleX,
        double scaleY)
    {
        double totalWeight = 0;
        double meanX = 0;
        double meanY = 0;
        foreach (var component in selected)
        foreach (var index in component.Pixels)
        {
            var weight = Math.Max(0.01, probabilities[index]);
            var x = (index % maskWidth + 0.5) * scaleX;
            var y = (index / maskWidth + 0.5) * scaleY;
            totalWeight += weight;
            meanX += x * weight;
            meanY += y * weight;
        }

        if (totalWeight <= 0) return 0;
        meanX /= totalWeight;
        meanY /= totalWeight;

        double xx = 0;
        double xy = 0;
        double yy = 0;
        foreach (var component in selected)
        foreach (var index in component.Pixels)
        {
            var weight = Math.Max(0.01, probabilities[index]);
            var x = (index % maskWidth + 0.5) * scaleX - meanX;
            var y = (index / maskWidth + 0.5) * scaleY - meanY;
            xx += weight * x * x;
            xy += weight * x * y;
            yy += weight * y * y;
        }
        xx /= totalWeight;
        xy /= totalWeight;
        yy /= totalWeight;

        // Major and minor axis are the eigenvalues of the covariance matrix; a ratio under 1.2
        // means the shape is too round for a stable axis.
        var difference = xx - yy;
        var contrast = Math.Sqrt(Math.Max(0, difference * difference + 4 * xy * xy));
        var majorAxis = (xx + yy + contrast) / 2.0;
        var minorAxis = Math.Max(0, (xx + yy - contrast) / 2.0);
        if (majorAxis <= 0 || majorAxis / Math.Max(1, minorAxis) < 1.2) return 0;

        // With y pointing down, a positive direction leans clockwise on screen.
        var degrees = 0.5 * Math.Atan2(2 * xy, xx - yy) * 180.0 / Math.PI;
        // Only the offset from the nearest multiple of 90 is corrected, and negated so rotating by
        // it restores the right angle: 93 degrees returns -3, while 0.5 or 40 degrees return 0.
        var nearestRightAngle = Math.Round(degrees / 90) * 90;
        var residual = degrees - nearestRightAngle;
        if (Math.Abs(residual) < 1.0 || Math.Abs(residual) > 15.0) return 0;
        return -residual;
    }

    /// <summary>
    /// Finds the subject bounds in the canvas ImageStraightener.Rotate makes for this angle, by
    /// turning each selected pixel center about the image center and moving it to the canvas
    /// center.
    /// </summary>
    private static PixelRect CalculateRotatedBox(
        IReadOnlyCollection<Component> selected,
        float[] probabilities,
        int maskWidth,
        int imageWidth,
        int imageHeight,
        double scaleX,
        double scaleY,
        double angle)
    {
        var radians = angle * Math.PI / 180.0;
        var cosine = Math.Cos(radians);
        var sine = Math.Sin(radians);
        var rotatedWidth = Math.Abs(imageWidth * cosine) + Math.Abs(imageHeight * sine);
        var rotatedHeight = Math.Abs(imageWidth * sine) + Math.Abs(imageHeight * cosine);
        var originalCenterX = imageWidth / 2.0;
        var originalCenterY = imageHeight / 2.0;
        var rotatedCenterX = rotatedWidth / 2.0;
        var rotatedCenterY = rotatedHeight / 2.0;
        double left = double.MaxValue;
        double top = double.MaxValue;
        double right = double.MinValue;
        double bottom = double.MinValue;

        foreach (var component in selected)
        foreach (var index in component.Pixels)
        {
            if (probabilities[index] < 0.35f) continue;
            var x = (index % maskWidth + 0.5) * scaleX - originalCenterX;
            var y = (index / maskWidth + 0.5) * scaleY - originalCenterY;
            // Same rotation sense as the RotateTransform in Rotate; the canvas size here is not
            // rounded up, so it may differ from the rendered one by under a pixel.
            var rotatedX = x * cosine - y * sine + rotatedCenterX;
            var rotatedY = x * sine + y * cosine + rotatedCenterY;
            left = Math.Min(left, rotatedX);
            top = Math.Min(top, rotatedY);
            right = Math.Max(right, rotatedX);
            bottom = Math.Max(bottom, rotatedY);
        }

        // Bounds span pixel centers only; this margin is 1.5 percent or at least 2 image pixels,
        // and the size is at least 1.
        var marginX = Math.Max(2, (right - left) * 0.015);
        var marginY = Math.Max(2, (bottom - top) * 0.015);
        left = Math.Max(0, left - marginX);
        top = Math.Max(0, top - marginY);
        right = Math.Min(rotatedWidth, right + marginX);
        bottom = Math.Min(rotatedHeight, bottom + marginY);
        return new PixelRect(left, top, Math.Max(1, right - left), Math.Max(1, bottom - top));
    }

    /// <summary>
    /// Accepts a secondary region if it reaches 1 percent of the primary area (at least 24 pixels)
    /// and either lies close to the primary or is large and central enough.
    /// </summary>
    private static bool ShouldMerge(Component primary, Component candidate, int width, int height)
    {
        if (candidate.Area < Math.Max(24, primary.Area * 0.01)) return false;
        // 门牌横梁、招牌文字和灯光往往与主体形成 mask 连通区。仅合并内部
        // padding 内的直接相邻部件，可避免扩展到远处地址条或广告灯箱。
        var horizontalGap = Math.Max(0, Math.Max(primary.Left - candidate.Right, candidate.Left - primary.Right));
        // Each gap is the distance between the two boxes along one axis, zero where they overlap.
        var verticalGap = Math.Max(0, Math.Max(primary.Top - candidate.Bottom, candidate.Top - primary.Bottom));
        var isAdjacentWithinPadding = horizontalGap <= width * 0.05 && verticalGap <= height * 0.05;
        var centerDistance = Math.Sqrt(Math.Pow(primary.CenterX - candidate.CenterX, 2) + Math.Pow(primary.CenterY - candidate.CenterY, 2));
        // A region that is not adjacent still merges with at least 8 percent of the primary area
        // and a center within 35 percent of the mask diagonal, about 158 pixels on 320×320.
        return isAdjacentWithinPadding
               || (candidate.Area >= primary.Area * 0.08
                   && centerDistance <= Math.Sqrt(width * width + height * height) * 0.35);
    }

    /// <summary>
    /// Bounds start at extreme values so the first pixel sets them; Right and Bottom are inclusive
    /// mask coordinates.
    /// </summary>
    private sealed class Component
    {
        public int Area { get; set; }
        public double ProbabilitySum { get; set; }
        public double CenterX => (Left + Right) / 2.0;
        public double CenterY => (Top + Bottom) / 2.0;
        public int Left { get; set; } = int.MaxValue;
        public int Top { get; set; } = int.MaxValue;
        public int Right { get; set; } = int.MinValue;
        public int Bottom { get; set; } = int.MinValue;
        public List<int> Pixels { get; } = [];
    }
}

/// <summary>
/// Box is in original image pixels; StraightenedBox is in rotated canvas coordinates and equals Box
/// when no angle is found.
/// </summary>
public sealed record SubjectMaskAnalysis(
    PixelRect Box,
    float Confidence,
    double StraightenAngleDegrees,
    PixelRect StraightenedBox);
