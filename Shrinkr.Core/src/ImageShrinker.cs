/*
 * Plans and runs the per-image shrink. PlanJobs maps each source to an output path from
 * ShrinkOptions, reserving names so that no two jobs collide, and ShrinkAllAsync runs Shrink on
 * the jobs in parallel. Shrink decodes the first frame; Prepare orients, resizes, strips metadata
 * and flattens alpha; and Encode picks a quality, plus a scale when there is a size target. The
 * result is written, swapped in for the original, or dropped in favour of the untouched source.
 */
using ImageMagick;

namespace Shrinkr.Core;

/// <summary>A single planned shrink: read <see cref="SourcePath"/>, write <see cref="OutputPath"/>.</summary>
public sealed record ShrinkJob(string SourcePath, string OutputPath, bool ReplacesOriginal = false, string? SkipReason = null);

public static class ImageShrinker
{
    /// <summary>Lowest quality the target-size binary search will descend to.</summary>
    public const int MinTargetQuality = 30;

    /// <summary>
    /// Under a size target, pass n scales the original by 0.85^n: pass 1 gives 85%, pass 2 about
    /// 72%, and pass 10 about 20%.
    /// </summary>
    private const double TargetScaleStep = 0.85;
    private const int MaxTargetScaleSteps = 10;

    /// <summary>Resolves where each source file should land given the output options.</summary>
    public static IReadOnlyList<ShrinkJob> PlanJobs(IEnumerable<string> sourcePaths, ShrinkOptions options)
    {
        // Shared across the whole batch, so a.png and a.jpg both converted to WebP become "a.webp"
        // and "a (2).webp" instead of overwriting each other.
        var reserved = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var jobs = new List<ShrinkJob>();

        foreach (var source in sourcePaths)
        {
            var sourceFolder = Path.GetDirectoryName(source)!;

            // Don't re-shrink our own outputs when rerunning on the same folder.
            if (options.OutputMode == OutputMode.Subfolder &&
                Path.GetFileName(sourceFolder).Equals(options.SubfolderName, StringComparison.OrdinalIgnoreCase))
            {
                // Output equals source, so nothing is written; Shrink reports the reason as a
                // failed result.
                jobs.Add(new ShrinkJob(source, source, SkipReason: $"Skipped: already in a \"{options.SubfolderName}\" folder"));
                continue;
            }

            var folder = options.OutputMode switch
            {
                OutputMode.Subfolder => Path.Combine(sourceFolder, options.SubfolderName),
                OutputMode.ReplaceOriginals => sourceFolder,
                _ => options.OutputFolder
            };

            var outputPath = Path.Combine(folder, Path.GetFileNameWithoutExtension(source) + OutputExtension(source, options.Format));

            if (options.OutputMode == OutputMode.ReplaceOriginals)
            {
                // A name equal to the source is rewritten in place, so the source's own existence
                // must not count as taken; a changed extension, e.g. photo.png to photo.jpg, goes
                // through MakeUnique so it won't clobber another file.
                var unique = outputPath.Equals(source, StringComparison.OrdinalIgnoreCase)
                    ? outputPath
                    : ImageFiles.MakeUnique(outputPath, p => reserved.Contains(p) || File.Exists(p));
                reserved.Add(unique);
                jobs.Add(new ShrinkJob(source, unique, ReplacesOriginal: true));
            }
            else
            {
                var unique = ImageFiles.MakeUnique(outputPath, p => reserved.Contains(p) || File.Exists(p));
                reserved.Add(unique);
                jobs.Add(new ShrinkJob(source, unique));
            }
        }

        return jobs;
    }

    /// <summary>Processes jobs on up to half the available cores in parallel.</summary>
    public static async Task ShrinkAllAsync(IReadOnlyList<ShrinkJob> jobs, ShrinkOptions options,
        IProgress<ShrinkResult>? progress = null, CancellationToken cancellationToken = default)
    {
        // Half the logical cores, at least one: 8 cores give 4 concurrent jobs.
        var parallelOptions = new ParallelOptions
        {
            MaxDegreeOfParallelism = Math.Max(1, Environment.ProcessorCount / 2),
            CancellationToken = cancellationToken
        };

        // Shrink is synchronous and turns its own failures into results, so progress fires once
        // per job from worker threads, not necessarily in list order.
        await Parallel.ForEachAsync(jobs, parallelOptions, (job, _) =>
        {
            progress?.Report(Shrink(job, options));
            return ValueTask.CompletedTask;
        });
    }

    public static ShrinkResult Shrink(ShrinkJob job, ShrinkOptions options)
    {
        var originalBytes = 0L;
        // Fail captures originalBytes, so a failure after the size read reports the real size; a
        // skip, or an error before the read, reports 0.
        ShrinkResult Fail(string error) => new(job.SourcePath, null, originalBytes, 0, error);

        if (job.SkipReason is not null)
            return Fail(job.SkipReason);

        try
        {
            originalBytes = new FileInfo(job.SourcePath).Length;

            using var images = new MagickImageCollection(job.SourcePath);

            // Animated GIFs carry one frame per collection entry. Shrinkr doesn't re-encode
            // animation yet, so frames past the first are reported rather than silently dropped.
            if (images.Count > 1 && IsGif(job.SourcePath))
                return Fail("Animated GIFs aren't supported yet");

            // Works on a copy of the first frame; for multi-frame files other than GIF, only that
            // frame is encoded.
            using var image = (MagickImage)images[0].Clone();
            // The format follows the output extension PlanJobs chose, so a HEIC source planned as
            // .jpg encodes as JPEG.
            var format = FormatForExtension(Path.GetExtension(job.OutputPath));
            var originalWidth = image.Width;
            var originalHeight = image.Height;

            Prepare(image, format, options);
            var (bytes, missedTarget) = Encode(image, format, options);

            Directory.CreateDirectory(Path.GetDirectoryName(job.OutputPath)!);

            // A re-encode can come back larger than the source. When nothing else about the
            // image changed, keep the original untouched in that case.
            if (bytes.Length >= originalBytes && CanKeepOriginal(job, image, originalWidth, originalHeight, format, options))
            {
                // When the file is replaced in place, keeping the original means leaving the
                // source untouched. Otherwise the source is copied, and overwrite: false turns an
                // output that appeared after planning into an IOException, which is reported as a
                // failure.
                if (!job.ReplacesOriginal)
                    File.Copy(job.SourcePath, job.OutputPath, overwrite: false);

                return new ShrinkResult(job.SourcePath, job.ReplacesOriginal ? job.SourcePath : job.OutputPath,
                    originalBytes, originalBytes, Error: null) { KeptOriginal = true };
            }

            if (job.ReplacesOriginal)
                ReplaceOriginal(job, bytes, options);
            else
                File.WriteAllBytes(job.OutputPath, bytes);

            return new ShrinkResult(job.SourcePath, job.OutputPath, originalBytes, bytes.Length, Error: null)
            {
                MissedTarget = missedTarget
            };
        }
        catch (Exception ex) when (ex is MagickException or IOException or UnauthorizedAccessException or OperationCanceledException)
        {
            return Fail(ex.Message);
        }
    }

    /// <summary>
    /// Writes <paramref name="bytes"/> to a temporary file next to the output, removes the original
    /// and moves the temporary file into place. If the move fails once the original is gone, the
    /// temporary file is kept, as it then holds the only copy of the image.
    /// </summary>
    private static void ReplaceOriginal(ShrinkJob job, byte[] bytes, ShrinkOptions options)
    {
        // Dot-prefixed name beside the output, e.g. ".photo.jpg.shrinkr-tmp", so it is on the same
        // volume as the destination.
        var temp = Path.Combine(Path.GetDirectoryName(job.OutputPath)!,
            "." + Path.GetFileName(job.OutputPath) + ".shrinkr-tmp");
        var originalRemoved = false;

        try
        {
            File.WriteAllBytes(temp, bytes);
            // The original is removed only after the new bytes are fully written, so a failed
            // write leaves it intact. It must be gone before the Move, because File.Move without
            // overwrite throws when the destination exists, and the destination is often the
            // source itself.
            options.RemoveOriginal(job.SourcePath);
            originalRemoved = true;

            File.Move(temp, job.OutputPath);
        }
        finally
        {
            if (!originalRemoved && File.Exists(temp))
                File.Delete(temp);
        }
    }

    /// <summary>
    /// True when the prepared image is identical to the source except for the encoding: same
    /// size and format, with metadata kept. Only then is returning the original file byte-for-byte safe.
    /// </summary>
    private static bool CanKeepOriginal(ShrinkJob job, MagickImage prepared, uint originalWidth, uint originalHeight,
        MagickFormat format, ShrinkOptions options)
    {
        // AutoOrient may have swapped the axes, so an unresized image now 3000x4000 still matches
        // a source read as 4000x3000.
        var sameSize = (prepared.Width == originalWidth && prepared.Height == originalHeight) ||
                       (prepared.Width == originalHeight && prepared.Height == originalWidth);
        // A format change, such as PNG to JPEG, never counts as unchanged, even if the result
        // grew.
        return options.KeepMetadata && sameSize && TryFormatForExtension(Path.GetExtension(job.SourcePath)) == format;
    }

    private static readonly string[] MetadataProfiles = ["exif", "xmp", "iptc", "8bim"];

    private static void Prepare(MagickImage image, MagickFormat format, ShrinkOptions options)
    {
        // Orientation is fixed first so that limits such as MaxWidth apply to the image as
        // displayed.
        image.AutoOrient();

        switch (options.ResizeMode)
        {
            case ResizeMode.MaxDimensions:
                if (options.MaxWidth > 0 || options.MaxHeight > 0)
                {
                    var width = options.MaxWidth > 0 ? (uint)options.MaxWidth : image.Width;
                    var height = options.MaxHeight > 0 ? (uint)options.MaxHeight : image.Height;
                    // Greater = true only shrinks. With MaxWidth 1920 and no height limit, a
                    // 4000x3000 image fits the 1920x3000 box as 1920x1440, while a 1600-wide image
                    // is left alone.
                    image.Resize(new MagickGeometry(width, height) { Greater = true });
                }
                break;

            case ResizeMode.LongEdge:
                if (options.LongEdge > 0)
                {
                    var edge = (uint)options.LongEdge;
                    // The square box bounds the longer side: an edge of 2048 turns 3000x4000 into
                    // 1536x2048.
                    image.Resize(new MagickGeometry(edge, edge) { Greater = true });
                }
                break;

            case ResizeMode.Percent:
                // Only values strictly between 0 and 100 resize, so the image is never enlarged.
                if (options.ScalePercent is > 0 and < 100)
                    image.Resize(new Percentage(options.ScalePercent));
                break;
        }

        if (!options.KeepMetadata)
        {
            foreach (var profile in MetadataProfiles)
                image.RemoveProfile(profile);
            image.RemoveAttribute("comment");
        }

        // Transparency can't survive a lossy JPEG encode, so flatten it onto white.
        if (format == MagickFormat.Jpeg && image.HasAlpha)
        {
            image.BackgroundColor = MagickColors.White;
            image.Alpha(AlphaAction.Remove);
        }
    }

    /// <returns>The encoded bytes and whether the target size was reachable.</returns>
    private static (byte[] Bytes, bool MissedTarget) Encode(MagickImage image, MagickFormat format, ShrinkOptions options)
    {
        // Clamping keeps the later uint quality casts within 1–100.
        var maxQuality = Math.Clamp(options.Quality, 1, 100);

        if (options.TargetSizeKb is not { } targetKb)
            return (EncodeAt(image, format, maxQuality), MissedTarget: false);

        var targetBytes = (long)targetKb * 1024;

        // Each pass shrinks the whole image ~15%, then re-searches quality.
        byte[]? smallest = null;
        // current starts as the caller's image, which must not be disposed here; only the scaled
        // clones made below are disposed, both when replaced and in the finally block.
        MagickImage current = image;

        try
        {
            for (var pass = 0; pass <= MaxTargetScaleSteps; pass++)
            {
                if (pass > 0)
                {
                    var scaled = (MagickImage)image.Clone();
                    // Each pass scales the untouched original, not the previous pass, so
                    // resampling losses don't compound.
                    scaled.Resize(new Percentage(Math.Pow(TargetScaleStep, pass) * 100.0));
                    if (!ReferenceEquals(current, image)) current.Dispose();
                    current = scaled;
                }

                // Lossless formats have no quality to search, so only the scale passes can shrink
                // them.
                var bytes = IsLossy(format)
                    ? BestQualityUnder(current, format, targetBytes, maxQuality)
                    : EncodeAt(current, format, maxQuality);

                if (bytes.Length <= targetBytes)
                    return (bytes, MissedTarget: false);

                // The smallest encode across passes is kept, so a missed target still returns the
                // best attempt; pass 0 always runs, so it is never null at the return.
                if (smallest is null || bytes.Length < smallest.Length)
                    smallest = bytes;
            }

            return (smallest!, MissedTarget: true);
        }
        finally
        {
            if (!ReferenceEquals(current, image)) current.Dispose();
        }
    }

    /// <summary>Largest quality under <paramref name="targetBytes"/>, found by binary search.</summary>
    private static byte[] BestQualityUnder(MagickImage image, MagickFormat format, long targetBytes, int maxQuality)
    {
        var atMax = EncodeAt(image, format, maxQuality);
        if (atMax.Length <= targetBytes)
            return atMax;

        // The search never descends below the quality floor.
        var (low, high) = (Math.Min(MinTargetQuality, maxQuality), maxQuality - 1);
        byte[]? best = null;
        byte[]? smallest = null;

        // Searches qualities from min(30, maxQuality) up to maxQuality - 1. With maxQuality 85 the
        // first probe is (30 + 84) / 2 = 57; a fit raises low and an overshoot lowers high. With
        // maxQuality 20 the range is empty and atMax is returned.
        while (low <= high)
        {
            var mid = (low + high) / 2;
            var bytes = EncodeAt(image, format, mid);

            if (bytes.Length <= targetBytes)
            {
                best = bytes;
                low = mid + 1;
            }
            else
            {
                // High only falls on overshoots, so when nothing fits, the last probe, and hence
                // smallest, is at the floor quality.
                smallest = bytes;
                high = mid - 1;
            }
        }

        // Even the quality floor overshoots — hand back the smallest we saw.
        return best ?? smallest ?? atMax;
    }

    private static byte[] EncodeAt(MagickImage image, MagickFormat format, int quality)
    {
        // Encoding a clone keeps format and quality settings off the shared image, so every probe
        // starts from the same state.
        using var clone = (MagickImage)image.Clone();
        ConfigureCodec(clone, format, quality);
        return clone.ToByteArray();
    }

    private static void ConfigureCodec(MagickImage image, MagickFormat format, int quality)
    {
        image.Format = format;

        switch (format)
        {
            case MagickFormat.Jpeg:
                image.Quality = (uint)quality;
                // Progressive scans.
                image.Settings.Interlace = Interlace.Jpeg;
                break;

            case MagickFormat.WebP:
                image.Quality = (uint)quality;
                break;

            case MagickFormat.Png:
                // Quality selects the zlib level for PNG; 95 is the slowest, smallest level.
                image.Quality = 95;
                break;
        }
    }

    private static bool IsLossy(MagickFormat format) => format is MagickFormat.Jpeg or MagickFormat.WebP;

    private static bool IsGif(string path) => Path.GetExtension(path).Equals(".gif", StringComparison.OrdinalIgnoreCase);

    /// <returns>Extension (with leading dot) for the file the chosen output format produces.</returns>
    public static string OutputExtension(string sourcePath, OutputFormat format) => format switch
    {
        OutputFormat.Jpeg => ".jpg",
        OutputFormat.Png => ".png",
        OutputFormat.WebP => ".webp",
        _ => NormalizedExtension(sourcePath)
    };

    private static string NormalizedExtension(string sourcePath)
    {
        var extension = Path.GetExtension(sourcePath).ToLowerInvariant();
        // HEIC and HEIF map to ".jpg", e.g. "IMG_01.HEIC" gives ".jpg", because
        // TryFormatForExtension has no HEIC entry to encode to.
        return extension is ".heic" or ".heif" ? ".jpg" : extension;
    }

    private static MagickFormat FormatForExtension(string extension) =>
        TryFormatForExtension(extension) ?? throw new ArgumentException($"Unsupported output extension {extension}");

    /// <summary>
    /// Null, not an exception, lets CanKeepOriginal compare a source extension such as .heic;
    /// FormatForExtension turns the same null into an ArgumentException.
    /// </summary>
    private static MagickFormat? TryFormatForExtension(string extension) => extension.ToLowerInvariant() switch
    {
        ".jpg" or ".jpeg" => MagickFormat.Jpeg,
        ".png" => MagickFormat.Png,
        ".webp" => MagickFormat.WebP,
        ".bmp" => MagickFormat.Bmp,
        ".gif" => MagickFormat.Gif,
        ".tif" or ".tiff" => MagickFormat.Tiff,
        _ => null
    };
}
