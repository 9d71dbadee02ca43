/*
 * Turns a mixed list of files and folders into a deduplicated list of absolute paths to supported
 * images. It also picks collision-free output names; MakeUnique takes a caller-owned predicate, so
 * the caller decides what counts as taken.
 */
namespace Shrinkr.Core;

public static class ImageFiles
{
    /// <summary>Extensions (with the leading dot) Shrinkr can read and re-encode.</summary>
    public static readonly IReadOnlySet<string> SupportedExtensions = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        ".jpg", ".jpeg", ".png", ".webp", ".heic", ".heif", ".bmp", ".gif", ".tif", ".tiff"
    };

    public static bool IsSupported(string path) => SupportedExtensions.Contains(Path.GetExtension(path));

    /// <summary>
    /// Resolves a mixed list of files and folders to the unique supported image files they contain,
    /// descending into all subfolders. Unsupported entries are ignored.
    /// </summary>
    public static IReadOnlyList<string> Collect(IEnumerable<string> paths)
    {
        // Keys are full paths compared case-insensitively, so a file reached through its folder
        // and also listed directly, or listed with different casing, is kept once, in first-seen
        // order.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var found = new List<string>();

        foreach (var source in paths)
        {
            // A path that isn't an existing folder is treated as a file; if it doesn't exist
            // either, the File.Exists check below drops it.
            IEnumerable<string> candidates = Directory.Exists(source)
                ? Directory.EnumerateFiles(source, "*", SearchOption.AllDirectories)
                : new[] { source };

            foreach (var file in candidates)
            {
                if (!IsSupported(file) || !File.Exists(file) || !seen.Add(Path.GetFullPath(file)))
                    continue;

                found.Add(Path.GetFullPath(file));
            }
        }

        return found;
    }

    /// <summary>Returns "name (2).jpg"-style alternatives until one isn't taken.</summary>
    public static string MakeUnique(string desired, Func<string, bool> isTaken)
    {
        if (!isTaken(desired))
            return desired;

        var folder = Path.GetDirectoryName(desired)!;
        var stem = Path.GetFileNameWithoutExtension(desired);
        var extension = Path.GetExtension(desired);

        // Numbering starts at 2, keeping folder and extension: "cat.jpg" becomes "cat (2).jpg",
        // then "cat (3).jpg".
        for (var n = 2; ; n++)
        {
            var candidate = Path.Combine(folder, $"{stem} ({n}){extension}");
            if (!isTaken(candidate))
                return candidate;
        }
    }
}
