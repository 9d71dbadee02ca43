namespace Shrinkr.Core;

/// <summary>How dimensions should be shrunk (or whether to confine to a bounding box).</summary>
public enum ResizeMode
{
    /// <summary>Keep the original dimensions.</summary>
    None,
    /// <summary>Fit inside a bounding box (MaxWidth x MaxHeight).</summary>
    MaxDimensions,
    /// <summary>Scale by a percentage (ScalePercent).</summary>
    Percent,
    /// <summary>Cap the longest edge at LongEdge.</summary>
    LongEdge
}
