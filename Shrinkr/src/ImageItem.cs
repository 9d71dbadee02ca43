using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Shrinkr.Core;

namespace Shrinkr;

/// <summary>One image in the queue, and the view model for its row in the list.</summary>
public sealed class ImageItem : Observable
{
    private string _newSize = "";
    private string _saved = "";
    private string _status = "Ready";
    private bool _failed;
    private bool _done;
    private ImageSource? _thumbnail;
    private bool _thumbnailLoaded;

    public ImageItem(string sourcePath)
    {
        SourcePath = sourcePath;
        OriginalSize = Format.Bytes(new FileInfo(sourcePath).Length);
    }

    public string SourcePath { get; }
    public string Name => Path.GetFileName(SourcePath);
    public string Folder => Path.GetDirectoryName(SourcePath) ?? "";

    public string OriginalSize { get; }
    public string NewSize { get => _newSize; private set => Set(ref _newSize, value); }
    public string Saved { get => _saved; private set => Set(ref _saved, value); }
    public string Status { get => _status; private set => Set(ref _status, value); }
    public bool Failed { get => _failed; private set => Set(ref _failed, value); }
    public bool Done { get => _done; private set => Set(ref _done, value); }

    /// <summary>
    /// A small preview for the list row. Decoded on first use and kept for the item's lifetime.
    /// </summary>
    public ImageSource? Thumbnail
    {
        get
        {
            if (_thumbnailLoaded) return _thumbnail;
            _thumbnail = LoadThumbnail(SourcePath);
            _thumbnailLoaded = true;
            return _thumbnail;
        }
    }

    public void Reset()
    {
        NewSize = Saved = "";
        Status = "Ready";
        Failed = Done = false;
    }

    public void Apply(ShrinkResult result)
    {
        Failed = !result.Success;
        Done = result.Success;

        if (!result.Success)
        {
            NewSize = Saved = "";
            Status = result.Error ?? "Failed";
            return;
        }

        NewSize = Format.Bytes(result.NewBytes);

        if (result.KeptOriginal)
        {
            Saved = "same";
            Status = $"Original kept as {Path.GetFileName(result.OutputPath)} · re-saving would have made it bigger";
            return;
        }

        Saved = result.SavedFraction >= 0
            ? $"−{result.SavedFraction:P0}"
            : $"+{-result.SavedFraction:P0}";
        Status = result.MissedTarget
            ? $"Saved as {Path.GetFileName(result.OutputPath)} · couldn't reach the size limit"
            : $"Saved as {Path.GetFileName(result.OutputPath)}";
    }

    /// <summary>
    /// DecodePixelWidth is what keeps a 40 MB photo cheap to show: WPF decodes at the small size
    /// instead of building the full bitmap and scaling it down.
    /// </summary>
    private static ImageSource? LoadThumbnail(string path)
    {
        try
        {
            var bitmap = new BitmapImage();
            bitmap.BeginInit();
            bitmap.UriSource = new Uri(path);
            bitmap.DecodePixelWidth = ThumbnailPixels;
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            bitmap.CreateOptions = BitmapCreateOptions.IgnoreColorProfile; // skip the ICC work for speed
            bitmap.EndInit();
            bitmap.Freeze();
            return bitmap;
        }
        catch (Exception ex) when (ex is NotSupportedException or IOException or FileFormatException or InvalidOperationException)
        {
            return null; // a file Shrinkr can't decode simply has no preview
        }
    }

    private const int ThumbnailPixels = 96;
}

public static class Format
{
    public static string Bytes(long bytes) => bytes >= 1 << 30
        ? $"{bytes / (double)(1 << 30):0.00} GB"
        : bytes >= 1 << 20
            ? $"{bytes / (double)(1 << 20):0.0} MB"
            : bytes >= 1 << 10
                ? $"{bytes / (double)(1 << 10):0} KB"
                : $"{bytes} B";
}
