/*
 * Checks the engine's rules on their own, without the view model. PlanJobs assigns output paths
 * before anything is written, so these tests cover the naming rules: names that collide get
 * numbered, and some formats map to another extension. Shrink is then run on single planned jobs
 * to check what is written: an animated GIF is refused with an error, and JPEG output flattens
 * transparency and drops EXIF unless asked to keep it.
 */
using ImageMagick;
using Shrinkr.Core;
using Xunit;

namespace Shrinkr.Tests;

/// <summary>The engine's rules that the jobs rest on: output names, animation, transparency and metadata.</summary>
public class EngineRuleTests
{
    private readonly string _folder = TestFiles.NewFolder();

    [Fact]
    public void Planned_names_never_collide_with_each_other_or_with_existing_files()
    {
        var a = TestFiles.Image(Path.Combine(_folder, "a.png"));
        var b = TestFiles.Image(Path.Combine(_folder, "sub", "a.jpg"));
        var output = Path.Combine(_folder, "out");
        TestFiles.Image(Path.Combine(output, "a.webp"));

        // Both sources end up as "a.webp" in the same folder, where "a.webp" already exists, so
        // the first gets " (2)" and the second " (3)". This shows that names given earlier in the
        // same plan count as taken.
        var jobs = ImageShrinker.PlanJobs([a, b], new ShrinkOptions { Format = OutputFormat.WebP, OutputFolder = output });
        Assert.Equal(["a (2).webp", "a (3).webp"], jobs.Select(j => Path.GetFileName(j.OutputPath)));

        // In ReplaceOriginals mode each output goes beside its source: a.png would become a.jpg,
        // but the a.jpg created just below takes that name, giving "a (2).jpg". b is already a
        // .jpg, so its output path is b itself.
        var replace = new ShrinkOptions { Format = OutputFormat.Jpeg, OutputMode = OutputMode.ReplaceOriginals };
        TestFiles.Image(Path.Combine(_folder, "a.jpg"));
        var jobsInPlace = ImageShrinker.PlanJobs([a, b], replace);
        Assert.Equal([Path.Combine(_folder, "a (2).jpg"), b], jobsInPlace.Select(j => j.OutputPath));
        Assert.All(jobsInPlace, j => Assert.True(j.ReplacesOriginal));

        // HEIC has no matching output format, so KeepOriginal falls back to .jpg, and the
        // extension check ignores case.
        Assert.Equal(".jpg", ImageShrinker.OutputExtension("IMG_01.HEIC", OutputFormat.KeepOriginal));
    }

    [Fact]
    public void An_animated_gif_is_reported_not_flattened()
    {
        var gif = Path.Combine(_folder, "anim.gif");
        using (var frames = new MagickImageCollection())
        {
            frames.Add(new MagickImage(MagickColors.Red, 20, 20));
            frames.Add(new MagickImage(MagickColors.Blue, 20, 20));
            frames.Write(gif, MagickFormat.Gif);
        }
        var job = ImageShrinker.PlanJobs([gif], new ShrinkOptions { OutputFolder = Path.Combine(_folder, "out") }).Single();

        // The job already carries its output path, so Shrink gets fresh default options here; the
        // refusal must still record the source size and leave no output file.
        var result = ImageShrinker.Shrink(job, new ShrinkOptions());

        Assert.Equal("Animated GIFs aren't supported yet", result.Error);
        Assert.Equal(new FileInfo(gif).Length, result.OriginalBytes);
        Assert.False(File.Exists(job.OutputPath));
    }

    [Fact]
    public void Jpeg_output_flattens_transparency_onto_white_and_metadata_goes_unless_kept()
    {
        var png = Path.Combine(_folder, "clear.png");
        using (var image = new MagickImage(MagickColors.Transparent, 40, 40))
        {
            var exif = new ExifProfile();
            exif.SetValue(ExifTag.Artist, "someone");
            image.SetProfile(exif);
            image.Write(png);
        }

        // Each pass writes to its own folder, named "False" or "True", so the second pass never
        // collides with the first pass's output.
        foreach (var keep in new[] { false, true })
        {
            var options = new ShrinkOptions { Format = OutputFormat.Jpeg, KeepMetadata = keep, OutputFolder = Path.Combine(_folder, keep.ToString()) };
            var result = ImageShrinker.Shrink(ImageShrinker.PlanJobs([png], options).Single(), options);

            using var jpeg = new MagickImage(result.OutputPath);
            Assert.Equal(keep, jpeg.GetExifProfile() is not null);
            // The whole source is transparent, so the pixel at the centre shows the colour that
            // transparency was flattened onto.
            Assert.True(jpeg.GetPixels().GetPixel(20, 20).ToColor()!.Equals(MagickColors.White));
        }
    }
}
