namespace Shrinkr.Core;

/// <summary>
/// Options for shrinking images: resizing, output format, quality, target size, metadata and where results go.
/// </summary>
public sealed record ShrinkOptions
{
    /// <summary>How dimensions shrink: None, MaxDimensions, Percent, or LongEdge. Default MaxDimensions.</summary>
    public ResizeMode ResizeMode
    {
        get => _resizeMode;
        init => _resizeMode = value;
    }
    private readonly ResizeMode _resizeMode = ResizeMode.MaxDimensions;

    /// <summary>Maximum width. Default 1920.</summary>
    public int MaxWidth
    {
        get => _maxWidth;
        init => _maxWidth = value;
    }
    private readonly int _maxWidth = 1920;

    /// <summary>Maximum height. Default 1920.</summary>
    public int MaxHeight
    {
        get => _maxHeight;
        init => _maxHeight = value;
    }
    private readonly int _maxHeight = 1920;

    /// <summary>Longest edge in pixels when Resize is LongEdge. Default 2048.</summary>
    public int LongEdge
    {
        get => _longEdge;
        init => _longEdge = value;
    }
    private readonly int _longEdge = 2048;

    /// <summary>Scale percent when Resize is Percent. Default 50.</summary>
    public int ScalePercent
    {
        get => _scalePercent;
        init => _scalePercent = value;
    }
    private readonly int _scalePercent = 50;

    /// <summary>Output format. Default KeepOriginal (same as the source file).</summary>
    public OutputFormat Format
    {
        get => _format;
        init => _format = value;
    }
    private readonly OutputFormat _format = OutputFormat.KeepOriginal;

    /// <summary>Lossy quality for JPEG or WebP. Default 82.</summary>
    public int Quality
    {
        get => _quality;
        init => _quality = value;
    }
    private readonly int _quality = 82;

    /// <summary>Target file size in KB. null = off.</summary>
    public int? TargetSizeKb
    {
        get => _targetSizeKb;
        init => _targetSizeKb = value;
    }
    private readonly int? _targetSizeKb;

    /// <summary>Keep EXIF and other metadata when writing. Default false.</summary>
    public bool KeepMetadata
    {
        get => _keepMetadata;
        init => _keepMetadata = value;
    }
    private readonly bool _keepMetadata;

    /// <summary>Where results are handled. Default ChosenFolder.</summary>
    public OutputMode OutputMode
    {
        get => _outputMode;
        init => _outputMode = value;
    }
    private readonly OutputMode _outputMode = OutputMode.ChosenFolder;

    /// <summary>Target folder when OutputMode is ChosenFolder. Default empty.</summary>
    public string OutputFolder
    {
        get => _outputFolder;
        init => _outputFolder = value;
    }
    private readonly string _outputFolder = "";

    /// <summary>
    /// Subfolder name when OutputMode is Subfolder. Default "Shrinkr".
    /// </summary>
    public string SubfolderName
    {
        get => _subfolderName;
        init => _subfolderName = value;
    }
    private readonly string _subfolderName = DefaultSubfolderName;

    /// <summary>Action used to remove an original file. Default is File.Delete.</summary>
    public Action<string> RemoveOriginal
    {
        get => _removeOriginal;
        init => _removeOriginal = value;
    }
    private readonly Action<string> _removeOriginal = File.Delete;

    /// <summary>
    /// The default subfolder name used when <see cref="SubfolderName"/> is not changed.
    /// </summary>
    public const string DefaultSubfolderName = "Shrinkr";
}
