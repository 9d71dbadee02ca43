/*
 * Runs whole shrink jobs the way the main window joins its parts. MainViewModel builds options
 * from its indexes and fields, ImageShrinker plans and runs the jobs, a Results collector gathers
 * output from worker threads, and each result is applied back to its row before a RunSummary is
 * made. The tests cover adding files, chosen-folder and subfolder output, replacing originals,
 * size targets, keeping the original when re-encoding is larger, and cancellation. Each test gets
 * its own temporary folder.
 */
using ImageMagick;
using Shrinkr.Core;
using Xunit;

namespace Shrinkr.Tests;

/// <summary>The jobs as the main window joins them: the view model's list and options, the engine, the rows and the summary.</summary>
public class ShrinkJobTests
{
    private readonly string _folder = TestFiles.NewFolder();

    /// <summary>
    /// Mirrors one run of the main window. A cancelled run is caught and passed on as the cancelled
    /// flag rather than thrown, so the tests can check the summary of a cancelled run.
    /// </summary>
    private static async Task<(RunSummary Summary, IReadOnlyList<ShrinkResult> Results)> Run(
        MainViewModel vm, string? outputFolder, Action<string>? removeOriginal = null, CancellationToken cancel = default)
    {
        var options = vm.BuildOptions(outputFolder, removeOriginal ?? File.Delete);
        // Results arrive keyed by source path, so rows are indexed the same way, ignoring case, so
        // that each result finds its row.
        var items = vm.Items.ToDictionary(i => i.SourcePath, StringComparer.OrdinalIgnoreCase);
        var jobs = ImageShrinker.PlanJobs(items.Keys, options);
        // The collector is a ConcurrentBag, whose order is not fixed, so the tests find results by
        // source path rather than by position.
        var results = new Results();
        var cancelled = false;
        try
        {
            await ImageShrinker.ShrinkAllAsync(jobs, options, results, cancel);
        }
        catch (OperationCanceledException)
        {
            cancelled = true;
        }
        foreach (var result in results.All)
            items[result.SourcePath].Apply(result);
        // The elapsed time is fixed at two seconds so summaries do not depend on how long the run
        // took. Total is the planned job count, so "0 of 1" is possible after cancelling.
        return (RunSummary.From(results.All, jobs.Count, outputFolder ?? "", TimeSpan.FromSeconds(2), cancelled), results.All.ToList());
    }

    private MainViewModel ViewModelWith(params string[] files)
    {
        var vm = new MainViewModel(new AppSettings());
        vm.AddPaths(files.Select(f => TestFiles.Image(Path.Combine(_folder, f))));
        return vm;
    }

    [Fact]
    public void Adding_files_and_folders_walks_folders_and_leaves_out_unsupported_and_repeated_files()
    {
        var photo = TestFiles.Image(Path.Combine(_folder, "a.jpg"));
        TestFiles.Image(Path.Combine(_folder, "nested", "b.png"));
        File.WriteAllText(Path.Combine(_folder, "notes.txt"), "not an image");
        var vm = new MainViewModel(new AppSettings());

        // The folder walk finds a.jpg and nested/b.png and skips notes.txt. a.jpg is also listed
        // on its own, but it appears only once.
        vm.AddPaths([_folder, photo]);
        Assert.Equal(["a.jpg", "b.png"], vm.Items.Select(i => i.Name).Order());
        Assert.Equal("2 images ready. Activate Shrinkr to shrink them.", vm.StatusText);
        Assert.Equal("2 images", vm.ListTitle);

        // Both paths are either already listed or unsupported, so the count stays at 2.
        vm.AddPaths([photo, Path.Combine(_folder, "notes.txt")]);
        Assert.Equal(2, vm.Items.Count);
        Assert.Equal("No new images found there.", vm.StatusText);
    }

    [Fact]
    public async Task Shrinking_into_a_chosen_folder_resizes_converts_and_reports()
    {
        var vm = ViewModelWith("a.jpg", "b.png");
        vm.ResizeIndex = (int)ResizeMode.MaxDimensions;
        vm.MaxWidth = 200;
        vm.MaxHeight = 200;
        vm.FormatIndex = (int)OutputFormat.WebP;
        var output = Path.Combine(_folder, "out");

        var (summary, _) = await Run(vm, output);

        using (var shrunk = new MagickImage(Path.Combine(output, "a.webp")))
        {
            Assert.Equal(MagickFormat.WebP, shrunk.Format);
            // TestFiles images are 400×300. Fitting them in 200×200 while keeping the aspect ratio
            // gives a scale of 0.5, so the result is 200×150.
            Assert.Equal((200u, 150u), (shrunk.Width, shrunk.Height));
        }
        Assert.True(File.Exists(Path.Combine(output, "b.webp")));
        Assert.Equal("Saved as a.webp", vm.Items.Single(i => i.Name == "a.jpg").Status);
        // The saving is shown with a minus sign as its first character, not a hyphen.
        Assert.StartsWith("−", vm.Items[0].Saved);
        Assert.Equal(("All done", "2 of 2", false), (summary.Headline, summary.ImagesText, summary.NeedsAttention));
    }

    [Fact]
    public async Task Saving_into_a_subfolder_and_a_rerun_skips_what_is_already_there()
    {
        var vm = ViewModelWith("a.jpg");
        vm.SaveToIndex = (int)OutputMode.Subfolder;
        // The spaces around the name are trimmed: output lands in "small", as the next assertion
        // shows.
        vm.SubfolderName = " small ";

        await Run(vm, null);
        var output = Path.Combine(_folder, "small", "a.jpg");
        Assert.True(File.Exists(output));

        // Adding the folder again now also picks up small/a.jpg. That file is skipped because it
        // is already inside the output subfolder, and the source a.jpg gets "a (2).jpg" because
        // a.jpg now exists there.
        vm.AddPaths([_folder]);
        var (summary, results) = await Run(vm, null);
        Assert.Equal("Skipped: already in a \"small\" folder", results.Single(r => r.SourcePath == output).Error);
        Assert.True(File.Exists(Path.Combine(_folder, "small", "a (2).jpg")));
        Assert.Equal("Finished, with some problems", summary.Headline);
        Assert.True(vm.Items.Single(i => i.SourcePath == output).Failed);
    }

    [Fact]
    public async Task Replacing_originals_removes_each_original_and_puts_the_output_in_its_place()
    {
        var vm = ViewModelWith("a.jpg");
        vm.SaveToIndex = (int)OutputMode.ReplaceOriginals;
        vm.ResizeIndex = (int)ResizeMode.Percent;
        vm.ScalePercent = 50;
        var source = vm.Items[0].SourcePath;
        var removed = new List<string>();

        var (_, results) = await Run(vm, _folder, path => { removed.Add(path); File.Delete(path); });

        // The callback records every removal, so this proves the original was removed exactly
        // once. The folder check afterwards shows that no temporary file is left.
        Assert.Equal([source], removed);
        Assert.Equal(source, results.Single().OutputPath);
        using var replaced = new MagickImage(source);
        Assert.Equal(200u, replaced.Width);
        Assert.Equal([source], Directory.GetFiles(_folder));

        // The name is taken again once the original is gone: the row fails, but the new bytes stay.
        var (_, failed) = await Run(vm, _folder, path => { File.Delete(path); File.WriteAllText(path, "taken"); });
        Assert.NotNull(failed.Single().Error);
        // The callback put a file back at the original's name, so the output stays under its
        // temporary .shrinkr-tmp name. It is 100 wide because the source was already 200 after the
        // first run, and the scale is 50%.
        using var kept = new MagickImage(Directory.GetFiles(_folder, "*.shrinkr-tmp").Single());
        Assert.Equal(100u, kept.Width);
    }

    [Fact]
    public async Task A_size_target_is_reached_by_lowering_quality_or_reported_as_missed()
    {
        var vm = ViewModelWith("a.jpg", "b.png");
        vm.ResizeIndex = (int)ResizeMode.None;
        vm.UseTargetSize = true;
        // With resizing off, only quality can be lowered to reach the target.
        vm.TargetSizeKb = 30;
        var (_, results) = await Run(vm, Path.Combine(_folder, "out"));

        var jpeg = results.Single(r => r.SourcePath.EndsWith("a.jpg"));
        // 30 KB is 30 × 1024 = 30720 bytes, and the JPEG must fit within it without being flagged.
        Assert.True(jpeg.NewBytes <= 30 * 1024 && !jpeg.MissedTarget);

        // 1 KB is too small for a noisy 400×300 PNG at any quality, so it is reported as missed
        // rather than failed.
        vm.TargetSizeKb = 1;
        var (summary, missed) = await Run(vm, Path.Combine(_folder, "out2"));
        var png = missed.Single(r => r.SourcePath.EndsWith("b.png"));
        Assert.True(png.MissedTarget && png.NewBytes > 1024);
        Assert.EndsWith("couldn't reach the size limit", vm.Items.Single(i => i.Name == "b.png").Status);
        Assert.Contains("couldn't reach the size limit", summary.Detail);
        Assert.True(summary.NeedsAttention);
    }

    [Fact]
    public async Task The_original_is_kept_when_a_re_encode_would_be_bigger()
    {
        // The source is saved at quality 20, so re-encoding it at quality 100 with its metadata
        // kept comes out larger, and the original bytes are copied instead.
        var source = TestFiles.Image(Path.Combine(_folder, "a.jpg"), quality: 20);
        var vm = new MainViewModel(new AppSettings());
        vm.AddPaths([source]);
        vm.ResizeIndex = (int)ResizeMode.None;
        vm.Quality = 100;
        vm.KeepMetadata = true;
        var output = Path.Combine(_folder, "out");

        var (summary, results) = await Run(vm, output);

        Assert.True(results.Single().KeptOriginal);
        Assert.Equal(File.ReadAllBytes(source), File.ReadAllBytes(Path.Combine(output, "a.jpg")));
        Assert.Equal("same", vm.Items[0].Saved);
        Assert.Contains("1 kept as the original", summary.Detail);
    }

    [Fact]
    public async Task A_cancelled_run_writes_nothing_and_says_so()
    {
        var vm = ViewModelWith("a.jpg");
        var output = Path.Combine(_folder, "out");

        // The token is already cancelled before the run starts, so no job may begin.
        var (summary, results) = await Run(vm, output, cancel: new CancellationToken(canceled: true));

        Assert.Empty(results);
        // The output folder must not even be created when nothing was written.
        Assert.False(Directory.Exists(output));
        Assert.Equal(("Shrink cancelled", "0 of 1", true), (summary.Headline, summary.ImagesText, summary.NeedsAttention));
    }
}
