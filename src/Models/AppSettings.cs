/*
 * Holds the user's options and window placement that SettingsManager saves as JSON and reads back.
 * Most numeric and choice values are kept as strings, so parsing and checking happen wherever they
 * are read. The nullable window fields stay null until a placement has been stored.
 */
namespace LordaVik.Models;

public sealed class AppSettings
{
    public string Padding { get; set; } = "20";
    public string AspectRatioTag { get; set; } = "1";
    public string CustomRatioWidth { get; set; } = "1";
    public string CustomRatioHeight { get; set; } = "1";
    public string DimensionPriority { get; set; } = "ratio";
    public string OutputWidth { get; set; } = "1200";
    public string OutputHeight { get; set; } = "1200";
    public string PaddingColorTag { get; set; } = "#FFFFFFFF";
    public string CustomPaddingColor { get; set; } = "#FFFFFF";
    public string OutputFormatTag { get; set; } = "png";
    public string JpegQuality { get; set; } = "95";
    public bool UseOutputSize { get; set; }
    public string OutputDirectory { get; set; } = string.Empty;
    public string AiMode { get; set; } = "cpu";
    public bool AutoStraighten { get; set; } = true;
    public double? WindowLeft { get; set; }
    public double? WindowTop { get; set; }
    public double? WindowWidth { get; set; }
    public double? WindowHeight { get; set; }
    public bool WindowMaximized { get; set; }
}
