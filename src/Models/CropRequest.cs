/*
 * Carries the input to a crop calculation (image size, subject rectangle, optional ratio or output
 * size, per-side padding) and the CropPlan that describes its result.
 */
namespace LordaVik.Models;

public sealed class CropRequest
{
    public required int ImageWidth { get; init; }
    public required int ImageHeight { get; init; }
    public required PixelRect SubjectBox { get; init; }
    public double? TargetAspectRatio { get; init; }
    public int? OutputWidth { get; init; }
    public int? OutputHeight { get; init; }
    /// <summary>
    /// Each side's padding defaults to 20 and can be set on its own.
    /// </summary>
    public double PaddingTopPercent { get; init; } = 20;
    public double PaddingBottomPercent { get; init; } = 20;
    public double PaddingLeftPercent { get; init; } = 20;
    public double PaddingRightPercent { get; init; } = 20;
}

public sealed class CropPlan
{
    public required PixelRect CropBox { get; init; }
    public required int OutputWidth { get; init; }
    public required int OutputHeight { get; init; }
    public bool RequiresPadding { get; init; }
}
