namespace Shrinkr.Core;

/// <summary>Image output format.</summary>
public enum OutputFormat
{
    KeepOriginal,
    Jpeg,
    Png,
    WebP
}
