namespace Shrinkr.Core;

/// <summary>
/// Outcome of shrinking one file.
/// Use <see cref="Success"/> for a quick check, then read <see cref="OriginalBytes"/>, <see cref="NewBytes"/>,
/// <see cref="OutputPath"/>, <see cref="MissedTarget"/> (only when a size target was set),
/// <see cref="KeptOriginal"/>, or <see cref="Error"/> (when failed).
/// Deconstruct gives SourcePath, OutputPath, OriginalBytes, NewBytes, Error.
/// </summary>
public sealed record ShrinkResult(string SourcePath, string OutputPath, long OriginalBytes, long NewBytes, string? Error)
{
    /// <summary>True if the file was processed without error. Failed files have an <see cref="Error"/> message.</summary>
    public bool Success => Error == null;

    /// <summary>Bytes saved as a fraction, e.g. 0.73 means 73% smaller. Zero when the original size is zero.</summary>
    public double SavedFraction => OriginalBytes == 0 ? 0 : 1.0 - (double)NewBytes / OriginalBytes;

    /// <summary>True when a target size was set and the result was still larger than it.</summary>
    public bool MissedTarget { get; init; }

    /// <summary>True when the reduction did not make the file smaller, so the original was kept untouched.</summary>
    public bool KeptOriginal { get; init; }
}
