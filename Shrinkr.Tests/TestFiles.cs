using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using ImageMagick;
using Shrinkr.Core;

namespace Shrinkr.Tests;

/// <summary>Temporary folders and images made with Magick.NET; settings and the licence go to a temporary folder too.</summary>
internal static class TestFiles
{
    [ModuleInitializer]
    internal static void KeepProfileUntouched() =>
        Environment.SetEnvironmentVariable("SHRINKR_DATA_DIR", NewFolder());

    public static string NewFolder()
    {
        var folder = Path.Combine(Path.GetTempPath(), "shrinkr-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        return folder;
    }

    /// <summary>A noisy picture, which compresses about as badly as a photo.</summary>
    public static string Image(string path, uint width = 400, uint height = 300, uint quality = 92)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        using var image = new MagickImage(MagickColors.SteelBlue, width, height);
        image.AddNoise(NoiseType.Gaussian);
        image.Quality = quality;
        image.Write(path);
        return path;
    }
}

/// <summary>Collects results from the worker threads, as the main window's collector does.</summary>
internal sealed class Results : IProgress<ShrinkResult>
{
    public readonly ConcurrentBag<ShrinkResult> All = new();
    public void Report(ShrinkResult value) => All.Add(value);
}
