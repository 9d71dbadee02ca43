/*
 * Holds the main window's state: the image list, the run status, the licence badge and the shrink
 * settings, which are read and written straight through to the shared AppSettings. Many properties
 * are derived, so each setter raises change notices for whatever depends on it, and the
 * constructor adds two handlers that cover the wider dependencies. RefreshLicense must be called
 * with the manager after each load or activation, because IsLicensed has no other way to change.
 * AddPaths fills Items, and BuildOptions turns the current settings into the options for a shrink
 * run.
 */
using System.Collections.ObjectModel;
using System.IO;
using Shrinkr.Licensing;
using Shrinkr.Core;

namespace Shrinkr;

public sealed class MainViewModel : Observable
{
    private readonly AppSettings _settings;

    public MainViewModel(AppSettings settings)
    {
        _settings = settings;
        // Sets the field, not the property, so loading the stored folder doesn't write it straight
        // back to the settings.
        _lastOutputFolder = settings.LastOutputFolder;

        // A change to any setting can change either summary, without each
        // setter needing to know who summarises what downstream.
        PropertyChanged += (_, e) =>
        {
            // The four summaries are left out so that raising them doesn't re-enter this handler
            // without end. Any other change, even Progress or IsDragOver, raises all four again.
            if (e.PropertyName is not (nameof(SizeSummary) or nameof(OutputSummary)
                                       or nameof(SaveToSummary) or nameof(ShrinkToolTip)))
            {
                OnPropertyChanged(nameof(SizeSummary));
                OnPropertyChanged(nameof(OutputSummary));
                OnPropertyChanged(nameof(SaveToSummary));
                OnPropertyChanged(nameof(ShrinkToolTip));
            }
        };

        // Adding or removing an item raises these, and each of those notices then passes through
        // the handler above and refreshes the summaries, which include the item count in
        // ShrinkToolTip.
        Items.CollectionChanged += (_, _) =>
        {
            OnPropertyChanged(nameof(HasItems));
            OnPropertyChanged(nameof(ShowDropHint));
            OnPropertyChanged(nameof(ListTitle));
            OnPropertyChanged(nameof(CanShrink));
        };
    }

    public ObservableCollection<ImageItem> Items { get; } = new();

    public bool HasItems => Items.Count > 0;
    public bool ShowDropHint => !HasItems;
    /// <summary>
    /// Zero items gives "0 images"; only a count of exactly one drops the plural.
    /// </summary>
    public string ListTitle => Items.Count == 1 ? "1 image" : $"{Items.Count} images";

    private bool _isBusy;
    public bool IsBusy
    {
        get => _isBusy;
        set
        {
            // The dependent notices are raised only when Set returns true, so setting the same
            // value again stays quiet.
            if (Set(ref _isBusy, value))
            {
                OnPropertyChanged(nameof(IsIdle));
                OnPropertyChanged(nameof(CanShrink));
            }
        }
    }

    public bool IsIdle => !IsBusy;

    /// <summary>
    /// All three must hold: not running, at least one image, and a valid licence.
    /// </summary>
    public bool CanShrink => !IsBusy && HasItems && IsLicensed;

    private bool _isLicensed;

    /// <summary>True while a valid licence is stored. Drives the header badge and the Shrink button.</summary>
    public bool IsLicensed
    {
        get => _isLicensed;
        // Private, so RefreshLicense is its only writer.
        private set
        {
            if (Set(ref _isLicensed, value))
            {
                OnPropertyChanged(nameof(CanShrink));
                OnPropertyChanged(nameof(IsUnlicensed));
            }
        }
    }

    public bool IsUnlicensed => !IsLicensed;

    /// <summary>
    /// The checks run in order, so the first that applies wins: a busy run that is also unlicensed
    /// shows "Shrinking is in progress".
    /// </summary>
    public string ShrinkToolTip =>
        IsBusy ? "Shrinking is in progress"
        : !IsLicensed ? "Activate Shrinkr (top right) to start shrinking"
        : HasItems ? $"Shrink the {Items.Count} image{(Items.Count == 1 ? "" : "s")} in the list using the settings on the right"
        : "Add images first: drop them on the window, or use Add images / Add folder";

    private string _licenseBadge = "";
    public string LicenseBadge
    {
        get => _licenseBadge;
        private set => Set(ref _licenseBadge, value);
    }

    /// <summary>True when the licence runs out soon, or has no licence at all; drives the highlighted badge style.</summary>
    private bool _licenseNeedsAttention;
    public bool LicenseNeedsAttention
    {
        get => _licenseNeedsAttention;
        private set => Set(ref _licenseNeedsAttention, value);
    }

    /// <summary>Pulls the header badge and the Shrink button's enabled state from the manager's current licence.</summary>
    public void RefreshLicense(LicenseManager license)
    {
        IsLicensed = license.IsLicensed;

        // A licensed lifetime licence is matched first, so the day count is never shown for it.
        // Otherwise DaysLeft counts today, so a licence that expires today gives 1 and "ends
        // today", one that expires tomorrow gives 2 and "ends in 2 days", and 15 or more shows the
        // expiry date. A null count splits on status: an expired licence asks for renewal, and
        // anything else asks for activation.
        LicenseBadge = license.Current?.IsLifetime == true && license.IsLicensed ? "Lifetime license"
            : license.DaysLeft switch
            {
                null when license.Current?.Status == LicenseStatus.Expired => "License expired · Renew",
                null => "Activate",
                <= 0 => "License expired · Renew",
                1 => "License ends today",
                var d when d <= 14 => $"License ends in {d} days",
                _ => $"Licensed until {license.Current!.Expires:d MMM yyyy}",
            };

        // The badge is highlighted when there is no valid licence or at most 14 days are left; at
        // 15 days it isn't.
        LicenseNeedsAttention = license.DaysLeft is null or <= 14;
    }

    private double _progress;
    public double Progress
    {
        get => _progress;
        set => Set(ref _progress, value);
    }

    private string _statusText = "Drop images or folders to get started.";
    public string StatusText
    {
        get => _statusText;
        set => Set(ref _statusText, value);
    }

    private string _liveSavings = "";
    public string LiveSavings
    {
        get => _liveSavings;
        set => Set(ref _liveSavings, value);
    }

    private bool _isDragOver;
    public bool IsDragOver
    {
        get => _isDragOver;
        set => Set(ref _isDragOver, value);
    }

    private RunSummary? _summary;
    public RunSummary? Summary
    {
        get => _summary;
        set => Set(ref _summary, value);
    }

    private string? _lastOutputFolder;
    public string? LastOutputFolder
    {
        get => _lastOutputFolder;
        set
        {
            if (Set(ref _lastOutputFolder, value))
            {
                // Only a real change is copied to the settings.
                _settings.LastOutputFolder = value;
                OnPropertyChanged(nameof(HasOutputFolder));
            }
        }
    }

    public bool HasOutputFolder => LastOutputFolder is not null;

    // --- Settings, bound to the window. -----------------------------------

    public bool ResizeNone          { get => _settings.ResizeMode == ResizeMode.None;          set { if (value) SetResize(ResizeMode.None); } }
    /// <summary>
    /// A radio button reports false as it is unchecked; those calls are ignored, and only the newly
    /// checked button sets the mode.
    /// </summary>
    public bool ResizeFit           { get => _settings.ResizeMode == ResizeMode.MaxDimensions;           set { if (value) SetResize(ResizeMode.MaxDimensions); } }
    public bool ResizePercent       { get => _settings.ResizeMode == ResizeMode.Percent;       set { if (value) SetResize(ResizeMode.Percent); } }

    /// <summary>
    /// Every option is raised again so that the other radio buttons and the index picker follow the
    /// one mode.
    /// </summary>
    private void SetResize(ResizeMode mode)
    {
        _settings.ResizeMode = mode;
        OnPropertyChanged(nameof(ResizeNone));
        OnPropertyChanged(nameof(ResizeFit));
        OnPropertyChanged(nameof(ResizePercent));
        OnPropertyChanged(nameof(ResizeLongEdge));
        OnPropertyChanged(nameof(ResizeIndex));
    }
    public bool ResizeLongEdge      => _settings.ResizeMode == ResizeMode.LongEdge;
    /// <summary>
    /// Clamped to at least 1. The notice is raised after clamping, so a bound box that was given 0
    /// shows 1.
    /// </summary>
    public int  LongEdge            { get => _settings.LongEdge;   set { _settings.LongEdge   = Math.Max(1, value); OnPropertyChanged(nameof(LongEdge)); } }

    /// <summary>The size options are separate radio buttons, but they map onto one setting.</summary>
    public int ResizeIndex  { get => (int)_settings.ResizeMode; set => SetResize((ResizeMode)value); }
    /// <summary>
    /// The picker position is cast straight to the enum, so the order of SaveToChoices must match
    /// the order of OutputMode, just as ResizeChoices must match ResizeMode.
    /// </summary>
    public int SaveToIndex  { get => (int)_settings.OutputMode; set => SetOutputMode((OutputMode)value); }

    /// <summary>
    /// Zero is allowed here, unlike LongEdge.
    /// </summary>
    public int MaxWidth     { get => _settings.MaxWidth;    set { _settings.MaxWidth    = Math.Max(0, value); OnPropertyChanged(nameof(MaxWidth)); } }
    public int MaxHeight    { get => _settings.MaxHeight;   set { _settings.MaxHeight   = Math.Max(0, value); OnPropertyChanged(nameof(MaxHeight)); } }
    /// <summary>
    /// Clamped to 1 to 100: an entry of 150 is stored and shown as 100.
    /// </summary>
    public int ScalePercent { get => _settings.ScalePercent; set { _settings.ScalePercent = Math.Clamp(value, 1, 100); OnPropertyChanged(nameof(ScalePercent)); } }

    /// <summary>
    /// QualityApplies and IsPng are derived from the format, so they are raised along with it.
    /// </summary>
    public int  FormatIndex    { get => (int)_settings.Format;  set { _settings.Format = (OutputFormat)value; OnPropertyChanged(nameof(FormatIndex)); OnPropertyChanged(nameof(QualityApplies)); OnPropertyChanged(nameof(IsPng)); } }

    /// <summary>PNG is lossless, so the quality slider means nothing to it.</summary>
    public bool QualityApplies => !IsPng;
    public bool IsPng => _settings.Format == OutputFormat.Png;
    public int  Quality        { get => _settings.Quality;      set { _settings.Quality      = Math.Clamp(value, 1, 100); OnPropertyChanged(nameof(Quality)); } }

    public bool UseTargetSize   { get => _settings.UseTargetSize; set { _settings.UseTargetSize = value; OnPropertyChanged(nameof(UseTargetSize)); } }
    public int  TargetSizeKb    { get => _settings.TargetSizeKb;  set { _settings.TargetSizeKb  = Math.Max(1, value); OnPropertyChanged(nameof(TargetSizeKb)); } }
    public bool KeepMetadata    { get => _settings.KeepMetadata;  set { _settings.KeepMetadata  = value; OnPropertyChanged(nameof(KeepMetadata)); } }

    public bool SaveToChosenFolder { get => _settings.OutputMode == OutputMode.ChosenFolder; set { if (value) SetOutputMode(OutputMode.ChosenFolder); } }
    public bool SaveToSubfolder    { get => _settings.OutputMode == OutputMode.Subfolder;     set { if (value) SetOutputMode(OutputMode.Subfolder); } }
    public bool ReplaceOriginals   { get => _settings.OutputMode == OutputMode.ReplaceOriginals;     set { if (value) SetOutputMode(OutputMode.ReplaceOriginals); } }

    public OutputMode OutputMode => _settings.OutputMode;

    private void SetOutputMode(OutputMode mode)
    {
        _settings.OutputMode = mode;
        OnPropertyChanged(nameof(SaveToChosenFolder));
        OnPropertyChanged(nameof(SaveToSubfolder));
        OnPropertyChanged(nameof(ReplaceOriginals));
        OnPropertyChanged(nameof(OutputMode));
        OnPropertyChanged(nameof(SaveToIndex));
    }

    public string SubfolderName
    {
        get => _settings.SubfolderName;
        set { _settings.SubfolderName = value; OnPropertyChanged(nameof(SubfolderName)); }
    }

    /// <summary>
    /// The folder name as it will actually be used, or null when what's typed
    /// can't stand as a folder name. Used when shrinking, rather than letting a
    /// bad name fail mid-run or quietly fall back to something else.
    /// </summary>
    public string? ValidSubfolderName
    {
        get
        {
            var name = SubfolderName.Trim();
            // "." and ".." name the folder itself and its parent, not a new subfolder, so they are
            // refused along with a blank name.
            if (name.Length == 0 || name is "." or "..")
            {
                return null;
            }
            // Any character that isn't allowed in a file name, such as a slash in "a/b", makes the
            // whole name invalid; "  web " is accepted as "web".
            return name.IndexOfAny(Path.GetInvalidFileNameChars()) < 0 ? name : null;
        }
    }

    public bool SizeExpanded   { get => _settings.SizeExpanded;   set { _settings.SizeExpanded   = value; OnPropertyChanged(nameof(SizeExpanded)); } }
    public bool OutputExpanded { get => _settings.OutputExpanded; set { _settings.OutputExpanded = value; OnPropertyChanged(nameof(OutputExpanded)); } }
    public bool SaveToExpanded { get => _settings.SaveToExpanded; set { _settings.SaveToExpanded = value; OnPropertyChanged(nameof(SaveToExpanded)); } }

    /// <summary>Shown in the "Image size" header when the section is collapsed.</summary>
    public string SizeSummary => _settings.ResizeMode switch
    {
        ResizeMode.MaxDimensions => $"Fit {MaxWidth} × {MaxHeight}",
        ResizeMode.Percent  => $"{ScalePercent}%",
        ResizeMode.LongEdge => $"Long edge {LongEdge} px",
        _                   => "Original size",
    };

    /// <summary>Shown in the "Output format" header when the section is collapsed.</summary>
    public string OutputSummary
    {
        get
        {
            // Example: JPEG at quality 80 with a 200 KB target and metadata off gives "JPEG · Q80
            // · ≤200 KB · no metadata". PNG leaves out the quality part.
            var format = _settings.Format switch
            {
                OutputFormat.Jpeg => "JPEG",
                OutputFormat.Png  => "PNG",
                OutputFormat.WebP => "WebP",
                _                 => "Same format",
            };
            var parts = new List<string> { format };
            if (QualityApplies)        parts.Add($"Q{Quality}");
            if (UseTargetSize)         parts.Add($"≤{TargetSizeKb} KB");
            parts.Add(KeepMetadata ? "metadata kept" : "no metadata");
            return string.Join(" · ", parts);
        }
    }

    /// <summary>Shown in the "Save to" header when the section is collapsed.</summary>
    public string SaveToSummary => _settings.OutputMode switch
    {
        OutputMode.Subfolder => $"\"{SubfolderName}\" subfolder",
        OutputMode.ReplaceOriginals => "Replace originals",
        _                    => "Ask each time",
    };

    // Feeds the three pickers from the same stored preference as the others.
    public static IReadOnlyList<string> ResizeChoices { get; } =
    [
        "Keep original size", "Fit within (never enlarges)",
        "Scale to a percentage", "Long edge in pixels (never enlarges)",
    ];
    public static IReadOnlyList<string> SaveToChoices { get; } =
    [
        "Choose a folder each time", "Subfolder next to the originals", "Replace the originals",
    ];
    public static IReadOnlyList<string> FormatChoices { get; } =
    [
        "Keep original (HEIC → JPEG)", "JPEG", "PNG", "WebP",
    ];

    /// <summary>
    /// Where to open the "Add folder" picker: a preferred folder, then the last
    /// one used for picking, then Pictures.
    /// </summary>
    public string PickerStartFolder(params string[] preferred)
    {
        // Folders are tried in the order passed, then the last source folder; empty or missing
        // entries are skipped.
        foreach (var folder in preferred.Append(_settings.LastSourceFolder))
        {
            if (!string.IsNullOrEmpty(folder) && Directory.Exists(folder))
            {
                return folder;
            }
        }
        // Reached when no folder given exists on disk.
        return Environment.GetFolderPath(Environment.SpecialFolder.MyPictures);
    }

    public void AddPaths(IEnumerable<string> paths)
    {
        // Materialised up front: `paths` is usually a lazy `Select` over
        // Explorer's drag data, and the walk below can run for a while.
        paths = paths.ToList();

        // Remember where these came from, so the next Add folder opens here.
        if (paths.FirstOrDefault() is { } firstPath)
        {
            // A dropped folder is remembered as it is; for a file, its parent folder is
            // remembered.
            _settings.LastSourceFolder = Directory.Exists(firstPath)
                ? firstPath
                : Path.GetDirectoryName(firstPath);
        }

        // Paths are compared ignoring case, against both the existing items and the ones added
        // earlier in this batch, so the same file dropped twice appears once.
        var known = Items.Select(i => i.SourcePath)
                         .ToHashSet(StringComparer.OrdinalIgnoreCase);

        int added = 0;
        foreach (var path in ImageFiles.Collect(paths))
        {
            // HashSet.Add returns false for a path it already holds, which both skips the
            // duplicate and records new paths.
            if (!known.Add(path))
            {
                continue;
            }
            Items.Add(new ImageItem(path));
            added++;
        }

        // The count shown is the whole list, not just the new ones: with 3 images listed and 2 new
        // dropped, it reads "5 images ready."
        StatusText = added switch
        {
            0 => "No new images found there.",
            _ => $"{Items.Count} image{(Items.Count == 1 ? "" : "s")} ready. "
               + (IsLicensed ? "Click Shrink when you're set." : "Activate Shrinkr to shrink them."),
        };
    }

    /// <summary>
    /// Values are read from the settings when this is called, so later changes don't reach a run
    /// already built. A subfolder name that fails ValidSubfolderName is replaced by
    /// ShrinkOptions.DefaultSubfolderName, and the size target is passed as null whenever
    /// UseTargetSize is off.
    /// </summary>
    public ShrinkOptions BuildOptions(string? outputFolder, Action<string> removeOriginal) => new()
    {
        OutputMode   = _settings.OutputMode,
        OutputFolder = outputFolder,
        SubfolderName = ValidSubfolderName ?? ShrinkOptions.DefaultSubfolderName,
        RemoveOriginal = removeOriginal,
        ResizeMode   = _settings.ResizeMode,
        MaxWidth     = _settings.MaxWidth,
        MaxHeight    = _settings.MaxHeight,
        ScalePercent = _settings.ScalePercent,
        LongEdge     = _settings.LongEdge,
        Format       = _settings.Format,
        Quality      = _settings.Quality,
        TargetSizeKb = _settings.UseTargetSize ? _settings.TargetSizeKb : null,
        KeepMetadata = _settings.KeepMetadata,
    };
}
