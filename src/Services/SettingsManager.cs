/*
 * Loads and saves AppSettings as indented JSON in a fixed file under the local application data
 * folder. For the caught exception types, a failed load gives defaults and a failed save returns
 * false instead of throwing.
 */
using System.IO;
using System.Text.Json;
using LordaVik.Models;

namespace LordaVik.Services;

public static class SettingsManager
{
    private const int MaxSettingsBytes = 64 * 1024;
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };
    public static string SettingsPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "Dortebex", "SubjectCropper", "settings.json");

    public static AppSettings Load()
    {
        try
        {
            // A missing, empty or over-64 KB file, a JSON null, or a read or parse error gives
            // defaults; properties absent from the file keep their initial values.
            if (!File.Exists(SettingsPath)) return new AppSettings();
            var fileInfo = new FileInfo(SettingsPath);
            if (fileInfo.Length <= 0 || fileInfo.Length > MaxSettingsBytes)
                return new AppSettings();
            return JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(SettingsPath), JsonOptions)
                   ?? new AppSettings();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or NotSupportedException)
        {
            // 设置文件损坏时改用默认值，不影响主功能。
            return new AppSettings();
        }
    }

    public static bool TrySave(AppSettings settings)
    {
        var temporaryPath = SettingsPath + ".tmp";
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath)!);
            // Writing a side file first and moving it over the old one leaves the previous
            // settings.json whole if the write fails.
            File.WriteAllText(temporaryPath, JsonSerializer.Serialize(settings, JsonOptions));
            File.Move(temporaryPath, SettingsPath, overwrite: true);
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or NotSupportedException)
        {
            // Errors while removing the side file are ignored, so the method still returns false.
            try { if (File.Exists(temporaryPath)) File.Delete(temporaryPath); }
            catch { }
            return false;
        }
    }
}
