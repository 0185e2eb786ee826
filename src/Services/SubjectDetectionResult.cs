using LordaVik.Models;

namespace LordaVik.Services;

/// <summary>
/// The straightened box is in the coordinates of the image rotated by StraightenAngleDegrees; with
/// no rotation it equals BoundingBox.
/// </summary>
public sealed class SubjectDetectionResult
{
    public PixelRect BoundingBox { get; init; }
    public float Confidence { get; init; }
    public TimeSpan InferenceTime { get; init; }
    public double StraightenAngleDegrees { get; init; }
    public PixelRect StraightenedBoundingBox { get; init; }
}
