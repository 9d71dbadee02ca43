using System.IO;
using Shrinkr.Core;
using System.Text.Json;

namespace Shrinkr;

/// <summary>
/// Everything the user picked last time, so Shrinkr re-opens the way it was left. Stored in
/// %AppData%\Shrinkr next to the licence.
/// </summary>
public sealed class AppSettings
{
    public OutputFormat Format { get; set; }
    public bool UseTargetSize { get; set; }
    public bool KeepMetadata { get; set; }
    public OutputMode OutputMode { get; set; }
    public string? LastOutputFolder { get; set; }
    public string? LastSourceFolder { get; set; }
    public string? AcceptedAgreement { get; set; }

    public ResizeMode ResizeMode { get; set; } = ResizeMode.MaxDimensions;
    public int MaxWidth { get; set; } = 1920;
    public int MaxHeight { get; set; } = 1920;
    public int ScalePercent { get; set; } = 50;
    public int LongEdge { get; set; } = 2048;

    public int Quality { get; set; } = 82;
    public int TargetSizeKb { get; set; } = 500;

    public string SubfolderName { get; set; } = ShrinkOptions.DefaultSubfolderName;

    public bool SizeExpanded { get; set; } = true;
    public bool OutputExpanded { get; set; } = true;
    public bool SaveToExpanded { get; set; } = true;

    private static readonly string FilePath = Path.Combine(AppData.Folder, "settings.json");

    /// <summary>
    /// Read at startup, so this must never throw; anything unreadable falls back to the defaults.
    /// </summary>
    public static AppSettings Load()
    {
        try
        {
            if (File.Exists(FilePath))
            {
                return JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(FilePath))
                       ?? new AppSettings();
            }
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            // An unreadable settings file just means starting from the defaults.
        }
        return new AppSettings();
    }

    public void Save()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // These are preferences: never worth interrupting the user.
        }
    }
}
