/*
 * Saves settings through SettingsManager and loads them back, and checks that a truncated file
 * falls back to defaults. Each test gets its own temporary data folder, which the constructor sets
 * and Dispose restores and removes.
 */
using System.IO;
using LordaVik.Models;
using LordaVik.Services;

namespace LordaVik.Tests;

/// <summary>
/// Points LocalApplicationData at a temporary folder through XDG_DATA_HOME, never at the user's
/// own; the folder must exist or GetFolderPath returns an empty string.
/// </summary>
public class SettingsManagerTests : IDisposable
{
    /// <summary>
    /// Kept so Dispose can put it back; restoring null removes the variable again.
    /// </summary>
    private readonly string? _previousDataHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
    private readonly string _dataHome = Directory.CreateTempSubdirectory("lordavik-tests-").FullName;

    public SettingsManagerTests()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", _dataHome);
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", _previousDataHome);
        Directory.Delete(_dataHome, recursive: true);
    }

    [Fact]
    public void SavedSettingsLoadBack()
    {
        // Guards that the writes below land in the temporary folder, not the user's own.
        Assert.StartsWith(_dataHome, SettingsManager.SettingsPath);

        Assert.True(SettingsManager.TrySave(new AppSettings
        {
            Padding = "35",
            AspectRatioTag = "custom",
            OutputFormatTag = "jpg",
            AiMode = "gpu",
            AutoStraighten = false,
            WindowLeft = 12.5
        }));
        var loaded = SettingsManager.Load();

        Assert.Equal("35", loaded.Padding);
        Assert.Equal("custom", loaded.AspectRatioTag);
        Assert.Equal("jpg", loaded.OutputFormatTag);
        Assert.Equal("gpu", loaded.AiMode);
        Assert.False(loaded.AutoStraighten);
        Assert.Equal(12.5, loaded.WindowLeft);
    }

    [Fact]
    public void CorruptFileGivesTheDefaults()
    {
        // The fresh folder has no settings directory until something is saved, so it is created
        // first.
        Directory.CreateDirectory(Path.GetDirectoryName(SettingsManager.SettingsPath)!);
        // JSON cut off partway, so it cannot parse.
        File.WriteAllText(SettingsManager.SettingsPath, "{ \"Padding\": ");

        var loaded = SettingsManager.Load();

        // The defaults come back even though the file began a Padding value.
        Assert.Equal("20", loaded.Padding);
        Assert.Equal("cpu", loaded.AiMode);
        Assert.True(loaded.AutoStraighten);
    }
}
