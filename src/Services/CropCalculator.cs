/*
 * Turns a detected subject box into a crop rectangle with chosen padding and aspect ratio.
 * Calculate validates the request, grows the subject box by per-side percentages of its own size,
 * then widens or heightens that padded box until it matches the target ratio, keeping both centred
 * on the same point. The crop may extend past the image; the plan flags this in RequiresPadding
 * and fills unset output sizes from the crop size.
 */
using LordaVik.Models;

namespace LordaVik.Services;

/// <summary>
/// 按用户定义比例计算最终裁图区域。
/// 结果可以小于原图，也可能超出原图边界，超出部分会由 ImageCropper 用留白颜色补齐。
/// </summary>
public static class CropCalculator
{
    public static CropPlan Calculate(CropRequest request)
    {
        Validate(request);
        var subject = request.SubjectBox;
        var subjectX = subject.X - subject.Width * request.PaddingLeftPercent / 100d;
        var subjectY = subject.Y - subject.Height * request.PaddingTopPercent / 100d;
        // Example: subject (100, 50, 200×100) with 10% left and right and 20% top and bottom gives
        // origin (80, 30) and a 240×140 padded box.
        var paddedWidth = subject.Width * (1 + (request.PaddingLeftPercent + request.PaddingRightPercent) / 100d);
        var paddedHeight = subject.Height * (1 + (request.PaddingTopPercent + request.PaddingBottomPercent) / 100d);

        var targetRatio = ResolveAspectRatio(request, paddedWidth / paddedHeight);
        var cropWidth = paddedWidth;
        var cropHeight = paddedHeight;
        // Only one side grows, so the crop never cuts into the padded box; with ratio 1 the
        // example's 240/140 ≈ 1.71 is not below 1, so height becomes 240.
        if (cropWidth / cropHeight < targetRatio)
        {
            cropWidth = cropHeight * targetRatio;
        }
        else
        {
            cropHeight = cropWidth / targetRatio;
        }

        var centerX = subjectX + paddedWidth / 2;
        var centerY = subjectY + paddedHeight / 2;
        // The example's centre (200, 100) gives crop (80, −20, 240×240); its negative Y sets
        // RequiresPadding.
        var cropBox = new PixelRect(centerX - cropWidth / 2, centerY - cropHeight / 2, cropWidth, cropHeight);
        // A null output size takes the rounded crop size, at least 1; when only one side is given,
        // the other still comes from the crop box.
        var outputWidth = request.OutputWidth ?? Math.Max(1, (int)Math.Round(cropBox.Width));
        var outputHeight = request.OutputHeight ?? Math.Max(1, (int)Math.Round(cropBox.Height));
        return new CropPlan
        {
            CropBox = cropBox,
            OutputWidth = outputWidth,
            OutputHeight = outputHeight,
            RequiresPadding = cropBox.X < 0 || cropBox.Y < 0 || cropBox.Right > request.ImageWidth || cropBox.Bottom > request.ImageHeight
        };
    }

    private static double ResolveAspectRatio(CropRequest request, double fallbackRatio)
    {
        // An explicit output width and height fix the ratio and override TargetAspectRatio; with
        // neither source, the padded box's own ratio leaves its shape unchanged.
        if (request.OutputWidth is > 0 && request.OutputHeight is > 0)
        {
            return request.OutputWidth.Value / (double)request.OutputHeight.Value;
        }
        return request.TargetAspectRatio is > 0 ? request.TargetAspectRatio.Value : fallbackRatio;
    }

    private static void Validate(CropRequest request)
    {
        if (request.ImageWidth <= 0 || request.ImageHeight <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(request), "原图尺寸必须大于 0。");
        }
        if (!request.SubjectBox.IsValid)
        {
            throw new ArgumentException("主体框尺寸必须大于 0。", nameof(request));
        }
        // The subject must lie fully inside the image, though Right or Bottom may equal the image
        // size.
        if (request.SubjectBox.X < 0 || request.SubjectBox.Y < 0
            || request.SubjectBox.Right > request.ImageWidth || request.SubjectBox.Bottom > request.ImageHeight)
        {
            throw new ArgumentException("主体框必须位于原图范围内。", nameof(request));
        }
        if (new[] { request.PaddingTopPercent, request.PaddingBottomPercent, request.PaddingLeftPercent, request.PaddingRightPercent }
            .Any(value => value is < 0 or > 1000))
        {
            throw new ArgumentOutOfRangeException(nameof(request), "留白比例必须在 0～1000% 之间。");
        }
        // Null output sizes pass, because a null nullable matches neither range pattern.
        if (request.OutputWidth is < 1 or > 20000 || request.OutputHeight is < 1 or > 20000)
        {
            throw new ArgumentOutOfRangeException(nameof(request), "输出宽高必须在 1～20000 像素之间。");
        }
    }
}
