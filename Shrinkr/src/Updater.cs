using System.Net.Http;
using System.Windows;
using Velopack;

namespace Shrinkr;

/// <summary>
/// Updates, through Velopack, so an installed copy stays current without anyone going back
/// to the releases page.
/// </summary>
public static class Updater
{
    /// <summary>Where the Velopack update feed is published.</summary>
    public const string UpdateUrl = "https://shrinkr-updates.example/downloads/shrinkr";

    /// <summary>True when running as an installed build — a raw `dotnet run` has no
    /// Velopack context, and there is nothing to update.</summary>
    public static bool IsInstalled => Manager.IsInstalled;

    /// <summary>One quiet background check at startup: silent when there's nothing new,
    /// no dialogs when the network isn't cooperating.</summary>
    public static async Task CheckQuietlyAsync(Window owner)
    {
        if (!IsInstalled) return;
        try
        {
            var update = await Manager.CheckForUpdatesAsync();
            if (update is not null) await OfferAsync(owner, update);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or InvalidOperationException)
        {
            // No connection, or the feed is momentarily unavailable — the next launch will try again.
        }
    }

    /// <summary>The About window's "Check for updates" button: always says something.</summary>
    public static async Task CheckAndReportAsync(Window owner)
    {
        if (!IsInstalled)
        {
            AppDialog.Show(owner, "Updates", "Updates work in the installed version",
                "This copy is running from its build folder. Install Shrinkr with Shrinkr-Setup.exe to get automatic updates.",
                DialogKind.Info);
            return;
        }
        try
        {
            var update = await Manager.CheckForUpdatesAsync();
            if (update is not null) { await OfferAsync(owner, update); return; }

            AppDialog.Show(owner, "Updates", "You're up to date",
                $"Shrinkr {AboutWindow.Version} is the latest version.", DialogKind.Info);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or InvalidOperationException)
        {
            AppDialog.Show(owner, "Updates", "Couldn't check for updates",
                $"Shrinkr couldn't reach {UpdateUrl}. Check your internet connection and try again.",
                DialogKind.Warning);
        }
    }

    private static async Task OfferAsync(Window owner, UpdateInfo update)
    {
        var version = update.TargetFullRelease.Version;
        if (!AppDialog.Confirm(owner, "Update available", $"Shrinkr {version} is available",
                $"You have version {AboutWindow.Version}. Update now? Shrinkr will download it and restart (your settings and license stay as they are).",
                confirm: "Update now", cancel: "Later"))
        {
            return;
        }
        await Manager.DownloadUpdatesAsync(update);
        Manager.ApplyUpdatesAndRestart(update);
    }

    private static UpdateManager Manager { get; } = new(UpdateUrl);
}
