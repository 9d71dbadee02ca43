/*
 * Checks that AppSettings saved to disk loads back with every changed field kept. It also checks
 * that a truncated settings file loads as the defaults instead of throwing.
 */
using Shrinkr.Core;
using Xunit;

namespace Shrinkr.Tests;

public class SettingsTests
{
    /// <summary>
    /// AppData.Folder is read here after the TestFiles module initializer has pointed
    /// SHRINKR_DATA_DIR at a fresh temporary folder.
    /// </summary>
    private static readonly string FilePath = Path.Combine(AppData.Folder, "settings.json");

    [Fact]
    public void Settings_come_back_as_saved_and_a_damaged_file_gives_the_defaults()
    {
        new AppSettings
        {
            Format = OutputFormat.WebP, OutputMode = OutputMode.Subfolder, ResizeMode = ResizeMode.LongEdge,
            LongEdge = 1024, UseTargetSize = true, TargetSizeKb = 250, SubfolderName = "small", AcceptedAgreement = "v1",
        }.Save();

        var loaded = AppSettings.Load();
        Assert.Equal((OutputFormat.WebP, OutputMode.Subfolder, ResizeMode.LongEdge, 1024, true, 250, "small", "v1"),
            (loaded.Format, loaded.OutputMode, loaded.ResizeMode, loaded.LongEdge, loaded.UseTargetSize, loaded.TargetSizeKb,
             loaded.SubfolderName, loaded.AcceptedAgreement));

        // The JSON is cut off mid-object, so Load must fall back to defaults: KeepOriginal,
        // MaxDimensions, quality 82 and no accepted agreement.
        File.WriteAllText(FilePath, "{ \"Format\": ");
        var defaults = AppSettings.Load();
        Assert.Equal((OutputFormat.KeepOriginal, ResizeMode.MaxDimensions, 82, null), (defaults.Format, defaults.ResizeMode, defaults.Quality, defaults.AcceptedAgreement));
    }
}
