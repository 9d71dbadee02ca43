/*
 * Collects image paths from startup arguments, drag-and-drop and the file and folder pickers into
 * the view model, and shrinks them on a worker thread. A shrink run first settles a destination,
 * then plans jobs and hands them to the engine. Each result goes through a synchronous reporter
 * that adds it to a concurrent bag and forwards it to a Progress<T>, which updates the item and
 * running totals on the UI thread. The _cancel and _run fields tie a run to the Cancel button and
 * to window closing, which postpones the close until the run has finished.
 */
using Microsoft.VisualBasic.FileIO;
using Shrinkr.Core;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Input;

namespace Shrinkr;

public partial class MainWindow : Window
{
    private readonly MainViewModel _vm;
    /// <summary>
    /// Set just before a run starts, then disposed and set to null when the run ends, so the ?.
    /// uses in Cancel_Click and Window_Closing do nothing between runs.
    /// </summary>
    private CancellationTokenSource _cancel;
    /// <summary>
    /// The latest shrink task, which Window_Closing checks. It is never cleared, so after a run it
    /// holds a completed task.
    /// </summary>
    private Task _run;
    /// <summary>
    /// Set once the user agrees to stop and close, so later close attempts during the wait stay
    /// cancelled without asking again.
    /// </summary>
    private bool _closeWhenRunEnds;
    private const string HelpUrl = "https://docs.example/shrinkr/help";
    private readonly AppSettings _settings = AppSettings.Load();
    private readonly LicenseManager _license = new LicenseManager();

    public MainWindow()
    {
        InitializeComponent();
        // The view model is handed the same settings object that this window saves later.
        _vm = new MainViewModel(_settings);
        DataContext = _vm;
        _license.Load();
        _vm.RefreshLicense(_license);
        if (!_license.IsLicensed)
            _vm.StatusText = "Activate Shrinkr to start shrinking images.";

        Loaded += async (_, _) => await Updater.CheckQuietlyAsync(this);

        // Drag-and-drop onto the .exe itself or 'Open with' hands over paths as arguments.
        var startupPaths = Environment.GetCommandLineArgs().Skip(1).Where(a => !a.StartsWith("--", StringComparison.Ordinal)).ToList();
        // The first argument is the executable path and is skipped, and arguments starting with
        // "--" are dropped, so "Shrinkr.exe --x a.jpg" adds only a.jpg.
        if (startupPaths.Count > 0)
            _vm.AddPaths(startupPaths);
    }

    // --- Drag and drop ---

    private void Window_DragOver(object sender, DragEventArgs e)
    {
        // Drops are offered only while idle and only when the data carries file paths. Marking the
        // event handled stops the default drag handling.
        var hasFiles = _vm.IsIdle && e.Data.GetDataPresent(DataFormats.FileDrop);
        e.Effects = hasFiles ? DragDropEffects.Copy : DragDropEffects.None;
        _vm.IsDragOver = hasFiles;
        e.Handled = true;
    }

    private void Window_DragLeave(object sender, DragEventArgs e) => _vm.IsDragOver = false;

    private void Window_Drop(object sender, DragEventArgs e)
    {
        _vm.IsDragOver = false;
        // Idle is checked again because a run may have started after the drag began.
        if (!_vm.IsIdle)
            return;
        if (e.Data.GetData(DataFormats.FileDrop) is string[] paths)
            _vm.AddPaths(paths);
    }

    // --- Adding and removing images ---

    private void AddImages_Click(object sender, RoutedEventArgs e)
    {
        // Each extension becomes a wildcard, so ".jpg" and ".png" give "*.jpg;*.png" for the
        // Images filter.
        var exts = string.Join(";", ImageFiles.SupportedExtensions.Select(x => "*" + x));
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = "Add images",
            Multiselect = true,
            Filter = $"Images|{exts}|All files|*.*",
            InitialDirectory = _vm.PickerStartFolder()
        };
        if (dialog.ShowDialog(this) == true)
            _vm.AddPaths(dialog.FileNames);
    }

    private void AddFolder_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new Microsoft.Win32.OpenFolderDialog
        {
            Title = "Add every image in a folder (and its subfolders)",
            Multiselect = true,
            InitialDirectory = _vm.PickerStartFolder()
        };
        // The chosen folders go to AddPaths the same way dropped folders do.
        if (dialog.ShowDialog(this) == true)
            _vm.AddPaths(dialog.FolderNames);
    }

    private void Remove_Click(object sender, RoutedEventArgs e) => RemoveSelected();

    private void ImageList_KeyDown(object sender, KeyEventArgs e)
    {
        // Delete removes images only while idle, so the list stays unchanged during a run.
        if (e.Key == Key.Delete && _vm.IsIdle)
            RemoveSelected();
    }

    private void RemoveSelected()
    {
        // The selection is copied first, because removing items from Items also changes
        // SelectedItems.
        var selected = ImageList.SelectedItems.Cast<ImageItem>().ToList();
        if (selected.Count == 0)
        {
            AppDialog.Show(this, "Remove images", "No images selected",
                "Click an image in the list to select it first. Hold Ctrl or Shift to select several.",
                DialogKind.Info);
            return;
        }

        // With one image the message names it in quotes; with three it says "3 images".
        var what = selected.Count == 1 ? $"\"{selected[0].Name}\"" : $"{selected.Count} images";
        if (!AppDialog.Confirm(this, "Remove images", $"Remove {what} from the list?",
                "The files themselves aren't deleted; they just won't be shrunk.", "Remove", "Cancel", DialogKind.Remove))
            return;
        foreach (var item in selected)
            _vm.Items.Remove(item);
    }

    private void Clear_Click(object sender, RoutedEventArgs e)
    {
        // Confirmation is asked only when there are items. An empty list is reset straight away.
        if (_vm.HasItems && !AppDialog.Confirm(this, "Clear list",
                $"Clear all {_vm.Items.Count} images from the list?",
                "The files themselves aren't deleted.", "Clear list", "Cancel", DialogKind.Remove))
            return;
        ClearList();
    }

    /// <summary>
    /// Also used when the summary is dismissed, so dismissing empties the list.
    /// </summary>
    private void ClearList()
    {
        _vm.Items.Clear();
        _vm.Summary = null;
        _vm.StatusText = "Drop images or folders to get started.";
    }

    // --- Shrinking ---

    private async void Shrink_Click(object sender, RoutedEventArgs e)
    {
        // Settings are saved before any dialog, so they persist even if the user backs out of
        // choosing a destination.
        _settings.Save();

        var destination = AskWhereToSave();
        // Null means the user cancelled or the subfolder name was invalid, and nothing has
        // started.
        if (destination is not { } where)
            return;
        var outputFolder = where.Folder;
        _vm.LastOutputFolder = outputFolder;
        _settings.Save();

        var options = _vm.BuildOptions(outputFolder, SendToRecycleBin);
        // Keys ignore case so that results can be matched back to their items. ToDictionary throws
        // if two items have paths that differ only in case.
        var items = _vm.Items.ToDictionary(i => i.SourcePath, StringComparer.OrdinalIgnoreCase);
        foreach (var item in items.Values)
            item.Reset();

        var jobs = ImageShrinker.PlanJobs(items.Keys, options);
        var results = new ConcurrentBag<ShrinkResult>();
        // These totals change only inside the progress callback on the UI thread, so they need no
        // locking.
        long bytesBefore = 0, bytesAfter = 0;

        var progress = new Progress<ShrinkResult>(result =>
        {
            items[result.SourcePath].Apply(result);
            // results.Count is read when the callback runs, so it may already include results
            // reported after this one.
            _vm.Progress = (double)results.Count / jobs.Count;
            _vm.StatusText = $"Shrinking… {results.Count} of {jobs.Count}";
            if (result.Success)
            {
                bytesBefore += result.OriginalBytes;
                bytesAfter += result.NewBytes;
                var saved = bytesBefore - bytesAfter;
                // For example, 2,000,000 bytes before and 1,500,000 after gives 500,000 saved
                // (25%). A negative difference means the output is larger than the input.
                _vm.LiveSavings = saved >= 0
                    ? $"{Format.Bytes(saved)} saved so far ({(double)saved / bytesBefore:P0})"
                    : $"{Format.Bytes(-saved)} bigger so far";
            }
        });

        // Let these all happen on the UI thread, in the same order they were reported; the
        // background workers only ever write to a ConcurrentBag.
        var collector = new SyncProgress(r =>
        {
            // Each result is added before it is forwarded, so the bag holds all results even if
            // posted callbacks are still pending when the summary is built.
            results.Add(r);
            ((IProgress<ShrinkResult>)progress).Report(r);
        });

        _cancel = new CancellationTokenSource();
        _vm.IsBusy = true;
        _vm.Summary = null;
        _vm.Progress = 0;
        _vm.LiveSavings = "";
        _vm.StatusText = $"Shrinking… 0 of {jobs.Count}";
        var clock = Stopwatch.StartNew();
        var cancelled = false;
        try
        {
            // Task.Run keeps the engine off the UI thread. _run is assigned before the await so
            // that Window_Closing can see the run is in progress.
            _run = Task.Run(() => ImageShrinker.ShrinkAllAsync(jobs, options, collector, _cancel.Token));
            await _run;
        }
        catch (OperationCanceledException)
        {
            // Cancellation is not reported as an error. The summary is still built from the
            // results gathered so far.
            cancelled = true;
        }
        finally
        {
            _vm.IsBusy = false;
            _cancel.Dispose();
            _cancel = null;
        }

        // The summary comes from the bag, not the items, and the elapsed time covers the whole
        // run.
        _vm.Summary = RunSummary.From(results, jobs.Count, where.Describe, clock.Elapsed, cancelled);
        _vm.StatusText = cancelled ? "Cancelled." : "Done.";
    }

    /// <summary>
    /// Works out where the shrunk files go, or cancels everything if the user backed out. Resolving
    /// the folder here, rather than letting the engine throw later, means we can confirm a
    /// destructive choice up front instead of half-writing before we find out.
    /// </summary>
    private (string Folder, string Describe)? AskWhereToSave()
    {
        // Only the first item's folder is used, so the list must not be empty, and Subfolder and
        // ReplaceOriginals both place output relative to that folder.
        var sourceFolder = _vm.Items[0].Folder;
        switch (_vm.OutputMode)
        {
            case OutputMode.Subfolder:
            {
                var name = _vm.ValidSubfolderName;
                if (name is null)
                {
                    AppDialog.Show(this, "Shrinkr", "Check the subfolder name",
                        "It's empty or has characters Windows doesn't allow in a folder name (such as \\ / : * ? \" < > |). You can change it in the Save to card.",
                        DialogKind.Warning);
                    return null;
                }
                // For example, the name "small" with the first image in Photos gives Photos\small.
                return (Path.Combine(sourceFolder, name), $"Saved to a \"{name}\" folder next to the originals");
            }
            case OutputMode.ReplaceOriginals:
            {
                // The count sets the plural, so 1 gives "image" and 2 gives "images".
                var count = _vm.Items.Count;
                if (!AppDialog.Confirm(this, "Replace originals",
                        $"Replace {count} original image{(count == 1 ? "" : "s")} with the shrunk version{(count == 1 ? "" : "s")}?",
                        "The originals will be moved to the Recycle Bin, so you can restore them from there if needed.",
                        "Replace originals", "Cancel", DialogKind.Warning))
                    return null;
                // The output folder is the source folder. The originals are handled through
                // SendToRecycleBin, which is passed in with the options.
                return (sourceFolder, "Replaced the originals (the old versions are in the Recycle Bin)");
            }
            default:
            {
                var dialog = new Microsoft.Win32.OpenFolderDialog
                {
                    Title = "Choose where to save the shrunk images",
                    InitialDirectory = _vm.PickerStartFolder(_vm.LastOutputFolder, sourceFolder)
                };
                if (dialog.ShowDialog(this) != true)
                    return null;
                return (dialog.FolderName, $"Saved to {dialog.FolderName}");
            }
        }
    }

    /// <summary>
    /// The file goes to the Recycle Bin instead of being deleted outright, and Windows shows a
    /// dialog only if an error occurs.
    /// </summary>
    private static void SendToRecycleBin(string path) =>
        FileSystem.DeleteFile(path, UIOption.OnlyErrorDialogs, RecycleOption.SendToRecycleBin);

    /// <summary>Passes each progress report straight on, on the thread that reported it.</summary>
    private sealed class SyncProgress(Action<ShrinkResult> report) : IProgress<ShrinkResult>
    {
        /// <summary>
        /// Unlike Progress&lt;T&gt;, nothing is posted to a captured context, so this runs on the
        /// engine's worker thread.
        /// </summary>
        public void Report(ShrinkResult value) => report(value);
    }

    // --- Activation ---

    private void About_Click(object sender, RoutedEventArgs e) =>
        new AboutWindow(_license) { Owner = this }.ShowDialog();

    private void Help_Click(object sender, RoutedEventArgs e) => OpenHelp();

    /// <summary>F1 opens the help, as in most apps.</summary>
    private void Window_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.F1)
        {
            OpenHelp();
            e.Handled = true;
        }
    }

    /// <summary>
    /// UseShellExecute lets the shell open the URL with the default handler.
    /// </summary>
    private static void OpenHelp() => Process.Start(new ProcessStartInfo(HelpUrl) { UseShellExecute = true });

    private void License_Click(object sender, RoutedEventArgs e)
    {
        new ActivationWindow(_license) { Owner = this }.ShowDialog();
        _vm.RefreshLicense(_license);
        // The status changes only if it still shows the activation prompt, so other messages are
        // kept.
        if (_license.IsLicensed && _vm.StatusText.StartsWith("Activate", StringComparison.Ordinal))
            _vm.StatusText = _vm.HasItems ? "Ready. Click Shrink images when you're set." : "Drop images or folders to get started.";
    }

    private void DismissSummary_Click(object sender, RoutedEventArgs e) => ClearList();

    /// <summary>
    /// Does nothing when no run is active, because _cancel is null then.
    /// </summary>
    private void Cancel_Click(object sender, RoutedEventArgs e) => _cancel?.Cancel();

    private void OpenOutput_Click(object sender, RoutedEventArgs e)
    {
        // ArgumentList passes the folder as one argument, so paths with spaces still work.
        if (Directory.Exists(_vm.LastOutputFolder))
            Process.Start(new ProcessStartInfo("explorer.exe") { ArgumentList = { _vm.LastOutputFolder } });
    }

    private void Window_Closing(object sender, CancelEventArgs e)
    {
        // Runs on every close attempt, including those that are then cancelled.
        _settings.Save();
        // Closing mid-run would leave half-written files, so offer to stop and wait instead.
        if (_run is not { IsCompleted: false } run)
            return;
        // Any close during a run is cancelled. Repeated attempts after the user has agreed to stop
        // are simply ignored.
        e.Cancel = true;
        if (_closeWhenRunEnds)
            return;
        if (!AppDialog.Confirm(this, "Shrinkr", "A shrink is still running. Stop and close?",
                "Images being saved right now will finish first, so nothing is left half-written. The rest are skipped.",
                "Stop and close", "Keep shrinking", DialogKind.Warning))
            return;
        _closeWhenRunEnds = true;
        _vm.StatusText = "Finishing the images in progress, then closing…";
        _cancel?.Cancel();
        // The continuation runs on the thread pool, so Close is marshalled back through the
        // Dispatcher. By then the run has completed, so this handler lets the close go through.
        run.ContinueWith(_ => Dispatcher.BeginInvoke((Action)Close), TaskScheduler.Default);
    }
}
