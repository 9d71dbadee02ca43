namespace Shrinkr.Core;

/// <summary>
/// How results are handled for <see cref="ShrinkOptions.OutputMode"/>.
/// </summary>
public enum OutputMode
{
    /// <summary>Write results into the options' <see cref="ShrinkOptions.OutputFolder"/>.</summary>
    ChosenFolder,
    /// <summary>Write results into a subfolder next to the source.</summary>
    Subfolder,
    /// <summary>Overwrite the original files in place.</summary>
    ReplaceOriginals
}
