/*
 * Backs the main window of a robocopy-driven copy and verify tool. It binds source and destination
 * paths and options, scans the source into a manifest database, then runs a copy, a verify or a
 * repair of verify failures against that manifest. Each long operation sets IsBusy, creates a
 * fresh cancellation source and hands work to an engine. The engine reports through Progress
 * callbacks, which update the counters, status text and Active jobs panel on the UI thread.
 * _manifestDb, _repository and _currentRunId are the shared state: Scan, Verify and manifest
 * loading set them, and Start, Repair, Retry, exports and Save As read them.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;
using Microsoft.Win32;
using RoboCopyPlus.App;
using RoboCopyPlus.App.Settings;
using RoboCopyPlus.Core.Licensing;
using RoboCopyPlus.Core;
using RoboCopyPlus.Core.Manifest;
using RoboCopyPlus.Core.Robocopy;
using RoboCopyPlus.Core.Scanning;
using RoboCopyPlus.Core.Scheduling;
using RoboCopyPlus.Core.Verification;

namespace RoboCopyPlus.App.ViewModels;

/// <summary>
/// Setters raise notifications for dependent read-only properties only when SetField reports that
/// the value really changed, so a derived property refreshes only when some setter names it.
/// </summary>
public sealed class MainViewModel : ObservableObject
{
    /// <summary>
    /// Holds the licensing state for the whole view model: IsLicensed gates the additional robocopy
    /// switches, and ClampThrottle passes the throttle limit through it whenever options are built.
    /// </summary>
    private readonly LicenseManager _licenseManager = new();
    private readonly UserSettings _settings;

    public string VersionLabel => AppInfo.VersionLabel;

    /// <summary>
    /// Times the current busy span. It is restarted when IsBusy turns on and stopped when it turns
    /// off, so the ticking clock and the "Total time" suffix on final status messages both read
    /// from it.
    /// </summary>
    private readonly Stopwatch _runStopwatch = new();

    // ----- License -----

    public bool IsLicensed => _licenseManager.IsLicensed;

    /// <summary>
    /// Negation of IsLicensed, refreshed together with it by RaiseLicenseChanged.
    /// </summary>
    public bool IsUnlicensed => !_licenseManager.IsLicensed;

    public string LicenseStatusText =>
        _licenseManager.IsLicensed ? "" :
        $"Unlicensed — trial mode (copy speed capped at {20:N0} Mb/s)";

    public string ActivatedKey => _licenseManager.ActivatedKey ?? "";

    /// <summary>
    /// When activation is refused it returns false and raises nothing, so bindings keep the
    /// previous license state; only a successful activation sends the notification batch.
    /// </summary>
    public bool TryActivateLicense(string key)
    {
        if (!_licenseManager.TryActivate(key))
        {
            return false;
        }

        RaiseLicenseChanged();
        return true;
    }

    /// <summary>
    /// Always re-raises the license properties, even if no key was active.
    /// </summary>
    public void DeactivateLicense()
    {
        _licenseManager.Deactivate();
        RaiseLicenseChanged();
    }

    /// <summary>
    /// Every property whose value reads from the license manager belongs here. ThrottleHint is
    /// included because it builds options that pass through ClampThrottle.
    /// </summary>
    private void RaiseLicenseChanged()
    {
        RaisePropertyChanged(nameof(IsLicensed));
        RaisePropertyChanged(nameof(IsUnlicensed));
        RaisePropertyChanged(nameof(LicenseStatusText));
        RaisePropertyChanged(nameof(ActivatedKey));
        RaisePropertyChanged(nameof(ThrottleHint));
    }

    // ----- Tabs: chunk list and discrepancy list -----

    private ObservableCollection<ChunkRowViewModel> _chunks = [];
    /// <summary>
    /// LoadChunksFromRepository replaces the whole collection, while a running copy updates rows
    /// inside it one at a time; the private setter raises the change so bindings follow the new
    /// instance.
    /// </summary>
    public ObservableCollection<ChunkRowViewModel> Chunks
    {
        get => _chunks;
        private set => SetField(ref _chunks, value);
    }
    /// <summary>
    /// Maps a chunk id to the row object shown in Chunks, so RefreshChunkRow can update a single
    /// row on each completion. It is cleared and rebuilt alongside Chunks so the two never refer to
    /// different row objects.
    /// </summary>
    private readonly Dictionary<long, ChunkRowViewModel> _chunkRowsById = [];

    /// <summary>
    /// Holds at most MaxDiscrepancyRows rows; the full set stays in the manifest and is what the
    /// CSV export reads.
    /// </summary>
    private ObservableCollection<DiscrepancyRowViewModel> _discrepancies = [];
    public ObservableCollection<DiscrepancyRowViewModel> Discrepancies
    {
        get => _discrepancies;
        private set => SetField(ref _discrepancies, value);
    }

    // ----- Live verify activity -----

    private ObservableCollection<VerifiedDirectoryRowViewModel> _verifiedDirectories = [];
    /// <summary>
    /// Replaced with a fresh empty collection at the start of each scan and verify, then appended
    /// to in batches as folders finish verifying.
    /// </summary>
    public ObservableCollection<VerifiedDirectoryRowViewModel> VerifiedDirectories
    {
        get => _verifiedDirectories;
        private set => SetField(ref _verifiedDirectories, value);
    }

    /// <summary>
    /// Caps the rows kept in VerifiedDirectories. DirectoriesVerified still counts every folder, so
    /// the two diverge once a run passes 10,000 folders, and the final status then mentions the
    /// cap.
    /// </summary>
    private const int MaxVerifiedDirectoryRows = 10_000;

    private long _directoriesVerified;
    public long DirectoriesVerified
    {
        get => _directoriesVerified;
        set => SetField(ref _directoriesVerified, value);
    }

    /// <summary>
    /// Count of discrepancies the repository reports as repairable for the current run, set by
    /// LoadDiscrepancies. It labels the repair button and enables the repair command when above
    /// zero.
    /// </summary>
    private long _repairableCount;
    public long RepairableCount
    {
        get => _repairableCount;
        set
        {
            if (SetField(ref _repairableCount, value))
            {
                RaisePropertyChanged(nameof(RepairButtonText));
            }
        }
    }

    /// Names the scope of the repair, so the user sees how many objects
    /// the retry will touch.
    public string RepairButtonText => RepairableCount > 0
        ? $"Retry {RepairableCount:N0} Failed Object(s)"
        : "Retry Failed Objects";

    /// <summary>
    /// Every update in this class swaps in a whole new collection rather than adding or removing
    /// items. That is why the setter can carry the HasActiveJobs and ShowActivityPanel
    /// notifications: HasActiveJobs reads the Count of whichever instance is current.
    /// </summary>
    private ObservableCollection<ActivityRowViewModel> _activeJobs = [];
    public ObservableCollection<ActivityRowViewModel> ActiveJobs
    {
        get => _activeJobs;
        private set
        {
            if (SetField(ref _activeJobs, value))
            {
                RaisePropertyChanged(nameof(HasActiveJobs));
                RaisePropertyChanged(nameof(ShowActivityPanel));
            }
        }
    }

    /// One-line digest of the active job mix.
    private string _activitySummary = "Idle — no jobs running.";
    public string ActivitySummary
    {
        get => _activitySummary;
        set => SetField(ref _activitySummary, value);
    }

    public bool HasActiveJobs => ActiveJobs.Count > 0;

    // Scanning drives its own tab (file counter); the Active jobs panel
    // is for robocopy work, so it shows when either is in flight.
    private bool _isScanning;
    /// <summary>
    /// Only ScanCoreAsync toggles this, on before the scan and off in its finally, so the activity
    /// panel hides again even after a failed or cancelled scan.
    /// </summary>
    public bool IsScanning
    {
        get => _isScanning;
        private set
        {
            if (SetField(ref _isScanning, value))
            {
                RaisePropertyChanged(nameof(ShowActivityPanel));
            }
        }
    }

    /// <summary>
    /// Example: during a scan with no copy jobs, HasActiveJobs is false and IsScanning is true, so
    /// the panel shows; once the scan ends both are false and it hides.
    /// </summary>
    public bool ShowActivityPanel => HasActiveJobs || IsScanning;

    // ----- Source / dest -----

    private string _sourcePath = "";
    public string SourcePath
    {
        get => _sourcePath;
        set => SetField(ref _sourcePath, value);
    }

    private string _destPath = "";
    public string DestPath
    {
        get => _destPath;
        set => SetField(ref _destPath, value);
    }

    // ----- Options -----

    private bool _spinningDisk;
    /// <summary>
    /// Changing the disk type overwrites ThreadCount with that type's default and discards any
    /// hand-set count: switching on sets 4 and switching off sets 32. Assigning the current value
    /// again changes nothing.
    /// </summary>
    public bool SpinningDisk
    {
        get => _spinningDisk;
        set
        {
            if (SetField(ref _spinningDisk, value))
            {
                ThreadCount = value ? DefaultThreadCountSpinningDisk : DefaultThreadCountSsd;
                RaisePropertyChanged(nameof(ThrottleHint));
            }
        }
    }

    /// <summary>
    /// These defaults only feed ThreadCount. BuildRobocopyOptions sends ThreadCount as both the SSD
    /// and the spinning-disk thread count, so the user's value governs either way.
    /// </summary>
    private const int DefaultThreadCountSsd = 32;
    private const int DefaultThreadCountSpinningDisk = 4;

    private bool _restartable;
    public bool Restartable
    {
        get => _restartable;
        set => SetField(ref _restartable, value);
    }

    /// <summary>
    /// Retries and RetryWaitSeconds go straight into RobocopyOptions with no range check here.
    /// </summary>
    private int _retries = 2;
    public int Retries
    {
        get => _retries;
        set => SetField(ref _retries, value);
    }

    private int _retryWaitSeconds = 2;
    public int RetryWaitSeconds
    {
        get => _retryWaitSeconds;
        set => SetField(ref _retryWaitSeconds, value);
    }

    /// <summary>
    /// Starts at the SSD default to match SpinningDisk starting false. Any change re-raises
    /// ThrottleHint, because the hint is computed from a freshly built options object that includes
    /// this count.
    /// </summary>
    private int _threadCount = DefaultThreadCountSsd;
    public int ThreadCount
    {
        get => _threadCount;
        set
        {
            if (SetField(ref _threadCount, value))
            {
                RaisePropertyChanged(nameof(ThrottleHint));
            }
        }
    }

    private bool _throttleEnabled;
    public bool ThrottleEnabled
    {
        get => _throttleEnabled;
        set
        {
            if (SetField(ref _throttleEnabled, value))
            {
                RaisePropertyChanged(nameof(ThrottleHint));
            }
        }
    }

    /// <summary>
    /// The user's requested limit. It only takes effect while ThrottleEnabled is on and the value
    /// is positive.
    /// </summary>
    private double _throttleMbPerSecond = 500;
    public double ThrottleMbPerSecond
    {
        get => _throttleMbPerSecond;
        set
        {
            if (SetField(ref _throttleMbPerSecond, value))
            {
                RaisePropertyChanged(nameof(ThrottleHint));
            }
        }
    }

    /// The limit that actually governs the run: the value the user set,
    /// or zero when the checkbox is off (unlimited).
    /// Trial mode clamps this further at engine-build time.
    private double EffectiveThrottleMbPerSecond =>
        ThrottleEnabled && ThrottleMbPerSecond > 0 ? ThrottleMbPerSecond : 0;

    /// A hint shown only when the current settings cannot do what the user
    /// asked for, so a throttle that silently does nothing is impossible.
    public string ThrottleHint
    {
        // Worked cases: with the throttle off the hint is empty; on with 0 or a negative value it
        // asks for a positive limit; on with a positive limit it builds the real options,
        // including the license clamp, and warns only when the computed inter-packet gap comes out
        // at zero or below.
        get
        {
            if (!ThrottleEnabled)
            {
                return "";
            }

            if (ThrottleMbPerSecond <= 0)
            {
                return "Enter a positive limit.";
            }

            return BuildRobocopyOptions().InterPacketGapMilliseconds <= 0
                ? "Too high to enforce — will run unlimited."
                : "";
        }
    }

    /// <summary>
    /// Defaults to the logical processor count. RunVerifyAsync raises anything below 1 to 1 before
    /// passing it to the verification engine.
    /// </summary>
    private int _verifyThreads = Environment.ProcessorCount;
    public int VerifyThreads
    {
        get => _verifyThreads;
        set => SetField(ref _verifyThreads, value);
    }

    // ----- Mode -----

    private RunMode _mode = RunMode.Copy;
    /// <summary>
    /// The setter is private, so the two bool properties below are the only public way to switch
    /// modes. Each switch raises both of them so their bindings stay in step. Scan, Start, Verify
    /// and manifest loading also set Mode directly.
    /// </summary>
    public RunMode Mode
    {
        get => _mode;
        private set
        {
            if (SetField(ref _mode, value))
            {
                RaisePropertyChanged(nameof(IsVerifyMode));
                RaisePropertyChanged(nameof(IsCopyMode));
            }
        }
    }

    public bool IsVerifyMode
    {
        get => Mode == RunMode.Verify;
        // Setting IsVerifyMode to false selects Copy, and IsCopyMode mirrors this. Only two states
        // exist, so clearing one flag selects the other.
        set => Mode = value ? RunMode.Verify : RunMode.Copy;
    }

    public bool IsCopyMode
    {
        get => Mode == RunMode.Copy;
        set => Mode = value ? RunMode.Copy : RunMode.Verify;
    }

    private bool _deepHashVerify;
    public bool DeepHashVerify
    {
        get => _deepHashVerify;
        set => SetField(ref _deepHashVerify, value);
    }

    // ----- Busy state -----

    private bool _isBusy;
    /// <summary>
    /// The busy flag also drives the elapsed clock: turning it on restarts the stopwatch and the
    /// timer, and turning it off stops both and freezes the final reading. Each long operation here
    /// sets it before starting work and clears it in a finally.
    /// </summary>
    public bool IsBusy
    {
        get => _isBusy;
        set
        {
            if (SetField(ref _isBusy, value))
            {
                RaisePropertyChanged(nameof(IsNotBusy));
                if (value)
                {
                    StartElapsedTimer();
                }
                else
                {
                    StopElapsedTimer();
                }
            }
        }
    }

    public bool IsNotBusy => !IsBusy;

    /// <summary>
    /// Created in the constructor with a one-second interval. Each tick rewrites ElapsedTime from
    /// the stopwatch, and DispatcherTimer ticks run on the UI thread.
    /// </summary>
    private readonly DispatcherTimer _elapsedTimer;

    private string _elapsedTime = "00:00";
    /// Elapsed time for the current (or last) operation, formatted MM:SS.
    public string ElapsedTime
    {
        get => _elapsedTime;
        private set => SetField(ref _elapsedTime, value);
    }

    /// <summary>
    /// Resets the display to 00:00 straight away, so the previous run's time does not linger for up
    /// to a second before the first tick.
    /// </summary>
    private void StartElapsedTimer()
    {
        _runStopwatch.Restart();
        ElapsedTime = FormatElapsed(TimeSpan.Zero);
        _elapsedTimer.Start();
    }

    /// <summary>
    /// Stopping the stopwatch before the final format makes ElapsedTime show exactly the busy span,
    /// and RunElapsedDisplay keeps returning that value until the next run starts.
    /// </summary>
    private void StopElapsedTimer()
    {
        _elapsedTimer.Stop();
        _runStopwatch.Stop();
        ElapsedTime = FormatElapsed(_runStopwatch.Elapsed);
    }

    /// MM:SS, or H:MM:SS once an hour has passed — same display the
    /// elapsed clock uses, for the final status messages.
    private static string FormatElapsed(TimeSpan t) =>
        t.TotalHours >= 1
            ? $"{(int)t.TotalHours}:{t.Minutes:D2}:{t.Seconds:D2}"
            : $"{t.Minutes:D2}:{t.Seconds:D2}";

    /// <summary>
    /// The final status messages read this while IsBusy is still true, so the stopwatch is still
    /// running and the value covers the run up to that moment. Format examples: 5 min 7 s gives
    /// "05:07", and 1 h 5 min 7 s gives "1:05:07".
    /// </summary>
    private string RunElapsedDisplay => FormatElapsed(_runStopwatch.Elapsed);

    // ----- Status and counters -----

    private string _statusText = "Pick a source and destination to begin.";
    /// <summary>
    /// Single status line that almost every operation writes. Progress callbacks overwrite it
    /// continuously, so only the last message of an operation stays visible.
    /// </summary>
    public string StatusText
    {
        get => _statusText;
        set => SetField(ref _statusText, value);
    }

    private long _filesScanned;
    public long FilesScanned
    {
        get => _filesScanned;
        set => SetField(ref _filesScanned, value);
    }

    private long _chunksTotal;
    public long ChunksTotal
    {
        get => _chunksTotal;
        set => SetField(ref _chunksTotal, value);
    }

    private long _chunksDone;
    public long ChunksDone
    {
        get => _chunksDone;
        set => SetField(ref _chunksDone, value);
    }

    private long _chunksFailed;
    public long ChunksFailed
    {
        get => _chunksFailed;
        set => SetField(ref _chunksFailed, value);
    }

    private long _filesPlanned;
    public long FilesPlanned
    {
        get => _filesPlanned;
        set => SetField(ref _filesPlanned, value);
    }

    private long _filesProcessed;
    public long FilesProcessed
    {
        get => _filesProcessed;
        set => SetField(ref _filesProcessed, value);
    }

    private long _bytesPlanned;
    public long BytesPlanned
    {
        get => _bytesPlanned;
        set => SetField(ref _bytesPlanned, value);
    }

    private long _bytesProcessed;
    public long BytesProcessed
    {
        get => _bytesProcessed;
        set => SetField(ref _bytesProcessed, value);
    }

    private long _filesCopiedActual;
    public long FilesCopiedActual
    {
        get => _filesCopiedActual;
        set => SetField(ref _filesCopiedActual, value);
    }

    private long _filesChecked;
    public long FilesChecked
    {
        get => _filesChecked;
        set => SetField(ref _filesChecked, value);
    }

    private long _matched;
    public long Matched
    {
        get => _matched;
        set => SetField(ref _matched, value);
    }

    private long _mismatched;
    public long Mismatched
    {
        get => _mismatched;
        set => SetField(ref _mismatched, value);
    }

    private long _missingInDest;
    public long MissingInDest
    {
        get => _missingInDest;
        set => SetField(ref _missingInDest, value);
    }

    // Files present in the destination but not the source — unwanted
    // extras.
    private long _missingInSource;
    public long MissingInSource
    {
        get => _missingInSource;
        set => SetField(ref _missingInSource, value);
    }

    private long _verifyErrors;
    public long VerifyErrors
    {
        get => _verifyErrors;
        set => SetField(ref _verifyErrors, value);
    }

    /// <summary>
    /// Set only when the user opens a manifest file through the dialog; null means the manifest
    /// lives at the well-known per-pair path. Scanning, loading by pair and a failed open all clear
    /// it.
    /// </summary>
    private string? _loadedManifestPath;

    /// The manifest this run reads and writes — the loaded file when one
    /// is open, otherwise the well-known per-pair name so every run of
    /// the same pair shares one database.
    private string ManifestDbPath =>
        _loadedManifestPath ?? ManifestLocation.GetManifestDbPath(SourcePath, DestPath);

    /// <summary>
    /// Logs always go to the per-pair location, even when the manifest was loaded from another
    /// file, because this path derives only from SourcePath and DestPath.
    /// </summary>
    private string LogDir => ManifestLocation.GetLogDirectory(SourcePath, DestPath);

    /// <summary>
    /// Updated only after a scan or load succeeds, so a failed attempt leaves the previous label
    /// showing.
    /// </summary>
    private string _manifestLabel = "No manifest loaded.";
    public string ManifestLabel
    {
        get => _manifestLabel;
        set => SetField(ref _manifestLabel, value);
    }

    // ----- Commands -----

    public RelayCommand BrowseSourceCommand { get; }
    public RelayCommand BrowseDestCommand { get; }
    public RelayCommand ScanCommand { get; }
    public RelayCommand LoadManifestCommand { get; }
    public RelayCommand LoadManifestFromFileCommand { get; }
    public RelayCommand SaveManifestAsCommand { get; }
    public RelayCommand StartCommand { get; }
    public RelayCommand RepairVerifyFailuresCommand { get; }
    public RelayCommand CancelCommand { get; }
    public RelayCommand RetryFailedCommand { get; }
    public RelayCommand ExportDiscrepanciesCommand { get; }
    public RelayCommand ExportConsolidatedLogCommand { get; }
    public RelayCommand<ChunkRowViewModel> ViewChunkLogCommand { get; }

    public MainViewModel()
    {
        // Restore the Expert Options the user left set last time, then let
        // assignments through — each one persists the current state.
        _settings = UserSettings.Load();
        // Writing the backing fields directly skips OnExpertSettingChanged, so no notifications
        // fire and nothing is saved while construction restores values.
        _fileNamePrefix = _settings.FileNamePrefix;
        _fileNameSuffix = _settings.FileNameSuffix;
        _additionalSwitches = _settings.AdditionalSwitches;
        _copySecurityEnabled = _settings.CopySecurity;
        _compressEnabled = _settings.Compress;
        _settingsLoaded = true;

        // The schedule timer gets an interval only in UpdateSchedule and is not started until
        // then.
        _scheduleTimer = new DispatcherTimer();
        _scheduleTimer.Tick += OnScheduleElapsed;

        _elapsedTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _elapsedTimer.Tick += (_, _) => ElapsedTime = FormatElapsed(_runStopwatch.Elapsed);

        // Can-execute predicates read the current state each time they are queried. Most block
        // while IsBusy so a second operation cannot start over a running one, and Cancel is the
        // only command that needs IsBusy to be true.
        BrowseSourceCommand = new RelayCommand(BrowseSource, () => !IsBusy);
        BrowseDestCommand = new RelayCommand(BrowseDest, () => !IsBusy);
        ScanCommand = new RelayCommand(
            async () => await ScanAsync(),
            () => !IsBusy && HasBothPaths);
        LoadManifestCommand = new RelayCommand(LoadManifest, () => !IsBusy);
        LoadManifestFromFileCommand = new RelayCommand(LoadManifestFromFile, () => !IsBusy);
        // Save As needs both an open database and a selected run; SaveManifestAs checks the same
        // pair again before showing its dialog.
        SaveManifestAsCommand = new RelayCommand(SaveManifestAs, () => !IsBusy && _currentRunId != null && _manifestDb != null);
        StartCommand = new RelayCommand(
            async () => await StartAsync(),
            () => !IsBusy && HasBothPaths);
        // Repair stays disabled until a verify result with at least one repairable discrepancy has
        // been loaded.
        RepairVerifyFailuresCommand = new RelayCommand(
            async () => await RepairVerifyFailuresAsync(),
            () => !IsBusy && _currentRunId != null && RepairableCount > 0);
        // Cancels whichever source the latest operation created; before any operation _cts is null
        // and the call does nothing.
        CancelCommand = new RelayCommand(() => _cts?.Cancel(), () => IsBusy);
        RetryFailedCommand = new RelayCommand(RetryFailedChunks, () => !IsBusy);
        ExportDiscrepanciesCommand = new RelayCommand(ExportDiscrepancies, () => !IsBusy && Discrepancies.Count > 0);
        ExportConsolidatedLogCommand = new RelayCommand(ExportConsolidatedLog, () => !IsBusy && Chunks.Count > 0);
        // Enabled only for a row whose recorded log file still exists on disk when the predicate
        // is queried.
        ViewChunkLogCommand = new RelayCommand<ChunkRowViewModel>(
            ViewChunkLog,
            row => row?.LogPath != null && File.Exists(row.LogPath));
    }

    /// <summary>
    /// Whitespace-only paths count as unset for Scan, Start and the scheduled run alike.
    /// </summary>
    private bool HasBothPaths =>
        !string.IsNullOrWhiteSpace(SourcePath) && !string.IsNullOrWhiteSpace(DestPath);

    /// <summary>
    /// True whenever any expert option is away from its default; CopySecurity and Compress count
    /// when they are switched off. Example: blank prefix, suffix and switches, no schedule, and
    /// both flags on gives false; clearing Compress alone makes it true.
    /// </summary>
    public bool ExpertModeEnabled =>
        !string.IsNullOrEmpty(FileNamePrefix) ||
        !string.IsNullOrEmpty(FileNameSuffix) ||
        !string.IsNullOrWhiteSpace(AdditionalSwitches) ||
        ScheduleEnabled ||
        !CopySecurityEnabled ||
        !CompressEnabled;

    private string _fileNamePrefix = "";

    public string FileNamePrefix
    {
        get => _fileNamePrefix;
        set
        {
            if (SetField(ref _fileNamePrefix, value))
            {
                OnExpertSettingChanged();
            }
        }
    }

    private string _fileNameSuffix = "";

    public string FileNameSuffix
    {
        get => _fileNameSuffix;
        set
        {
            if (SetField(ref _fileNameSuffix, value))
            {
                OnExpertSettingChanged();
            }
        }
    }

    private string _additionalSwitches = "";

    public string AdditionalSwitches
    {
        get => _additionalSwitches;
        set
        {
            if (SetField(ref _additionalSwitches, value))
            {
                OnExpertSettingChanged();
            }
        }
    }

    private bool _copySecurityEnabled;

    public bool CopySecurityEnabled
    {
        get => _copySecurityEnabled;
        set
        {
            if (SetField(ref _copySecurityEnabled, value))
            {
                OnExpertSettingChanged();
            }
        }
    }

    private bool _compressEnabled;

    public bool CompressEnabled
    {
        get => _compressEnabled;
        set
        {
            if (SetField(ref _compressEnabled, value))
            {
                OnExpertSettingChanged();
            }
        }
    }

    // ----- Activation and scheduling -----

    private bool _scheduleEnabled;

    /// <summary>
    /// Shared tail of the five persisted setters: refresh ExpertModeEnabled, then write the
    /// settings. ScheduleEnabled raises ExpertModeEnabled itself but is never saved.
    /// </summary>
    private void OnExpertSettingChanged()
    {
        RaisePropertyChanged(nameof(ExpertModeEnabled));
        PersistSettings();
    }

    /// Every Expert Options change lands on disk at once.
    private bool _settingsLoaded;

    /// <summary>
    /// Writes all five values on every call, not just the changed one, so the saved file always
    /// holds a complete snapshot. The guard makes it do nothing until the constructor has finished
    /// restoring values.
    /// </summary>
    private void PersistSettings()
    {
        if (!_settingsLoaded)
        {
            return;
        }

        _settings.FileNamePrefix = FileNamePrefix;
        _settings.FileNameSuffix = FileNameSuffix;
        _settings.AdditionalSwitches = AdditionalSwitches;
        _settings.CopySecurity = CopySecurityEnabled;
        _settings.Compress = CompressEnabled;
        _settings.Save();
    }

    /// <summary>
    /// Toggling arms or disarms the timer through UpdateSchedule. The schedule is not among the
    /// persisted settings.
    /// </summary>
    public bool ScheduleEnabled
    {
        get => _scheduleEnabled;
        set
        {
            if (SetField(ref _scheduleEnabled, value))
            {
                UpdateSchedule();
                RaisePropertyChanged(nameof(ExpertModeEnabled));
            }
        }
    }

    /// <summary>
    /// Defaults to one hour after the view model was created; changing it re-arms the timer when
    /// scheduling is on.
    /// </summary>
    private DateTime _scheduledTime = DateTime.Now.AddHours(1);

    public DateTime ScheduledTime
    {
        get => _scheduledTime;
        set
        {
            if (SetField(ref _scheduledTime, value))
            {
                UpdateSchedule();
            }
        }
    }

    private string _scheduleStatus = "";

    public string ScheduleStatus
    {
        get => _scheduleStatus;
        private set => SetField(ref _scheduleStatus, value);
    }

    /// Runs the same Start flow when the timer elapses. The app must be
    /// open at the scheduled time — there is no background service.
    private readonly DispatcherTimer _scheduleTimer;

    /// <summary>
    /// Always stops first, so moving the time or toggling the flag never leaves an earlier interval
    /// armed. Example: at 13:30 with ScheduledTime 14:00 the wait is 30 minutes and the timer is
    /// started; with 13:00 the wait is negative and the timer stays stopped.
    /// </summary>
    private void UpdateSchedule()
    {
        _scheduleTimer.Stop();

        if (!ScheduleEnabled)
        {
            ScheduleStatus = "";
            return;
        }

        TimeSpan wait = ScheduledTime - DateTime.Now;
        if (wait <= TimeSpan.Zero)
        {
            ScheduleStatus = "Scheduled time is in the past — pick a future time.";
            return;
        }

        // A DispatcherTimer repeats every Interval until stopped, which is why OnScheduleElapsed
        // stops it on the first tick.
        _scheduleTimer.Interval = wait;
        _scheduleTimer.Start();
        ScheduleStatus = $"Copy scheduled for {ScheduledTime:g}.";
        StatusText = ScheduleStatus + " Leave Many Copy open until then.";
    }

    /// <summary>
    /// Clearing ScheduleEnabled runs UpdateSchedule, which stops the timer again and blanks
    /// ScheduleStatus, so a fired schedule is used up even when the run is skipped.
    /// </summary>
    private void OnScheduleElapsed(object? sender, EventArgs e)
    {
        _scheduleTimer.Stop();
        ScheduleEnabled = false;

        if (IsBusy || !HasBothPaths)
        {
            StatusText = "Scheduled run skipped — a job was already running, or source/destination were unset.";
            return;
        }

        StatusText = "Scheduled time reached — starting.";
        // Going through the command means StartAsync chooses copy or verify from whichever Mode is
        // selected when the timer fires.
        StartCommand.Execute(null);
    }

    /// <summary>
    /// Cancelling the dialog leaves SourcePath unchanged.
    /// </summary>
    private void BrowseSource()
    {
        var dialog = new OpenFolderDialog { Title = "Select source folder" };
        if (dialog.ShowDialog() == true)
        {
            SourcePath = dialog.FolderName;
        }
    }

    private void BrowseDest()
    {
        var dialog = new OpenFolderDialog { Title = "Select destination folder" };
        if (dialog.ShowDialog() == true)
        {
            DestPath = dialog.FolderName;
        }
    }

    /// <summary>
    /// Owns the busy flag and a fresh cancellation source for a standalone scan. ScanCoreAsync
    /// reports its own failures in StatusText and does not rethrow them, and the finally clears
    /// IsBusy either way.
    /// </summary>
    private async Task ScanAsync()
    {
        IsBusy = true;
        _cts = new CancellationTokenSource();

        try
        {
            await ScanCoreAsync(_cts.Token);
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// The scan itself, without owning the busy flag — shared by the Scan
    /// command and the Start button, which scans first when asked to copy
    /// without a manifest.
    private async Task ScanCoreAsync(CancellationToken token)
    {
        // A missing source returns before the reset below, so the previous chunk list and counters
        // stay in place.
        if (!Directory.Exists(SourcePath))
        {
            StatusText = "Source folder does not exist: " + SourcePath;
            return;
        }

        // Scanning always targets the per-pair manifest and records a copy run, so any manifest
        // file opened earlier is dropped here.
        _loadedManifestPath = null;
        Mode = RunMode.Copy;
        StatusText = "Scanning source...";
        Chunks.Clear();
        _chunkRowsById.Clear();
        Discrepancies.Clear();
        VerifiedDirectories = [];
        DirectoriesVerified = 0;
        FilesScanned = 0;
        ChunksTotal = 0;
        ChunksDone = 0;
        ChunksFailed = 0;
        FilesPlanned = 0;
        FilesProcessed = 0;
        BytesPlanned = 0;
        BytesProcessed = 0;
        FilesCopiedActual = 0;
        FilesChecked = 0;
        Matched = 0;
        Mismatched = 0;
        MissingInDest = 0;
        MissingInSource = 0;
        VerifyErrors = 0;
        // Cleared before scanning so that a failed or cancelled scan cannot leave commands
        // pointing at the previous run.
        _currentRunId = null;

        IsScanning = true;
        ActivitySummary = "Scanning source...";

        // The engines report far too often for the UI — an unthrottled
        // Progress<T> posts one UI message per report, and on a large
        // manifest that backlog queues ahead of the pump's own refresh
        // and stops it. One display update per 100 ms; the phase
        // changes below mark the screen immediately.
        var progress = new ThrottledProgress<ScanProgress>(
            new Progress<ScanProgress>(p =>
            {
                // ChunksTotal shows the chunks created so far; once the scan completes,
                // LoadChunksFromRepository replaces it with the exact count.
                FilesScanned = p.FilesScanned;
                ChunksTotal = p.ChunksCreated;
                string currentPath = string.IsNullOrEmpty(p.CurrentPath)
                    ? ""
                    : " — " + p.CurrentPath;
                StatusText =
                    $"Scanning... {p.FilesScanned:N0} files, {p.ChunksCreated:N0} chunks{currentPath}";
                ActivitySummary =
                    $"Scanning source... {p.FilesScanned:N0} files found, {p.ChunksCreated:N0} chunks so far";
            }), 100);

        try
        {
            // The scan runs on a pool thread. The Progress instance was created here on the UI
            // thread, so its callbacks run back on the UI thread. Passing the token to Task.Run
            // also turns a cancel issued before the delegate starts into
            // OperationCanceledException.
            await Task.Run(() =>
            {
                // ManifestDbPath is read after _loadedManifestPath was cleared, so it is always
                // the per-pair path. The shared database and repository are replaced before the
                // scanner runs, so they refer to the new file even if the scan fails.
                _manifestDb = new ManifestDb(ManifestDbPath);
                _repository = new ManifestRepository(_manifestDb);
                var scanner = new ManifestScanner(_repository);
                // The run id arrives only when the scan completes; a cancel or failure throws
                // first and leaves _currentRunId null.
                _currentRunId = scanner.ScanIntoManifest(
                    SourcePath, DestPath, Mode, SpinningDisk, DeepHashVerify, progress, token);
            }, token);

            // Counters taken from the final chunk list overwrite the last throttled scan report,
            // so the completion message shows exact totals.
            LoadChunksFromRepository();
            ManifestLabel = "Manifest: " + ManifestDbPath;
            StatusText =
                $"Scan complete: {ChunksTotal:N0} chunks, {FilesPlanned:N0} files planned. " +
                $"Press Start Copy to run it, or Save Manifest As to keep it. Total time: {RunElapsedDisplay}.";
        }
        catch (OperationCanceledException)
        {
            _currentRunId = null;
            StatusText = "Scan cancelled.";
        }
        catch (Exception ex)
        {
            _currentRunId = null;
            StatusText = "Scan failed: " + ex.Message;
        }
        finally
        {
            // ActivitySummary is reset only if no job list is showing.
            IsScanning = false;
            if (!HasActiveJobs)
            {
                ActivitySummary = "Idle — no jobs running.";
            }
        }
    }

    /// <summary>
    /// Opens the manifest at the path derived from the current pair, so the paths must match the
    /// ones used for the scan.
    /// </summary>
    private void LoadManifest()
    {
        if (string.IsNullOrWhiteSpace(SourcePath) || string.IsNullOrWhiteSpace(DestPath))
        {
            StatusText = "Pick the same source and destination used for the original scan first.";
            return;
        }

        _loadedManifestPath = null;
        string wellKnownPath = ManifestLocation.GetManifestDbPath(SourcePath, DestPath);
        if (!File.Exists(wellKnownPath))
        {
            StatusText = "No manifest found for this source/destination pair — run Scan, or use Load Manifest File.";
            return;
        }

        OpenManifest(wellKnownPath, "Loaded manifest for this source/destination pair");
    }

    /// <summary>
    /// Stores the chosen file before opening it, so ManifestDbPath, and with it later Verify runs,
    /// keep using this file. OpenManifest clears it again if the file cannot be opened.
    /// </summary>
    private void LoadManifestFromFile()
    {
        var dialog = new OpenFileDialog
        {
            Title = "Open manifest file",
            Filter = "Many Copy manifest (*.rcpmanifest;*.db)|*.rcpmanifest;*.db|All files (*.*)|*.*"
        };

        if (dialog.ShowDialog() != true)
        {
            return;
        }

        _loadedManifestPath = dialog.FileName;
        OpenManifest(dialog.FileName, "Loaded " + Path.GetFileName(dialog.FileName));
    }

    /// <summary>
    /// Replaces the shared database and repository, then adopts the newest run in them. That run's
    /// paths, mode, disk type and deep-verify flag overwrite the current settings before the chunk
    /// list loads. Setting SpinningDisk here resets ThreadCount when the stored disk type differs.
    /// </summary>
    private void OpenManifest(string path, string successPrefix)
    {
        try
        {
            _manifestDb = new ManifestDb(path);
            _repository = new ManifestRepository(_manifestDb);
        }
        catch (Exception ex)
        {
            _loadedManifestPath = null;
            StatusText = "Could not open manifest: " + ex.Message;
            return;
        }

        // When the manifest holds several runs, only the newest is restored.
        RunRecord? latest = _repository.GetLatestRun();
        if (latest == null)
        {
            // The run id from an earlier manifest would not belong to this database.
            _currentRunId = null;
            StatusText = "That manifest has no runs in it.";
            return;
        }

        _currentRunId = latest.RunId;
        SourcePath = latest.SourceRoot;
        DestPath = latest.DestRoot;
        Mode = latest.Mode;
        SpinningDisk = latest.SpinningDisk;
        DeepHashVerify = latest.DeepVerify;

        LoadChunksFromRepository();

        // A verify run records its discrepancies in the manifest, so a
        // reloaded verify run restores the Discrepancies tab.
        if (Mode == RunMode.Verify)
        {
            LoadDiscrepancies();
        }

        ManifestLabel = "Manifest: " + path;
        // Counts the Done rows of the rebuilt list for the message; ChunksTotal was already set by
        // LoadChunksFromRepository.
        int doneCount = Chunks.Count(c => c.Status == ChunkStatus.Done);
        StatusText = $"{successPrefix}: {ChunksTotal:N0} chunks, {doneCount:N0} already done. Ready to resume.";
    }

    /// Saves a copy of the authoritative manifest to a new file, so the
    /// user can keep a later run's record separate from an earlier one's.
    private void SaveManifestAs()
    {
        // Save As copies the live database file, so it needs an open database and a selected run.
        if (_manifestDb == null || _currentRunId == null)
        {
            StatusText = "Nothing to save — run Scan or load a manifest first.";
            return;
        }

        var dialog = new SaveFileDialog
        {
            Title = "Save manifest as",
            Filter = "Many Copy manifest (*.rcpmanifest)|*.rcpmanifest|All files (*.*)|*.*",
            FileName = "manifest.rcpmanifest"
        };

        if (dialog.ShowDialog() != true)
        {
            return;
        }

        try
        {
            // Flush buffered WAL pages first — File.Copy alone can
            // capture a header from one moment and data from another.
            _manifestDb.Checkpoint();
            // overwrite: true replaces any file already at the chosen name.
            File.Copy(_manifestDb.DbPath, dialog.FileName, overwrite: true);
            StatusText = $"Saved manifest ({ChunksTotal:N0} chunks) to {dialog.FileName}.";
        }
        catch (Exception ex)
        {
            StatusText = "Could not save manifest: " + ex.Message;
        }
    }

    /// <summary>
    /// Rebuilds the chunk tab and the planned totals from the ledger for the current run. Example:
    /// four chunks with statuses Done, Done, Failed and Pending and file counts 10, 20, 5 and 0
    /// give ChunksTotal 4, ChunksDone 2, ChunksFailed 1 and FilesPlanned 35.
    /// </summary>
    private void LoadChunksFromRepository()
    {
        if (_repository == null || _currentRunId == null)
        {
            return;
        }

        List<ChunkRecord> records = _repository.GetAllChunks(_currentRunId.Value);
        _chunkRowsById.Clear();
        var rows = new List<ChunkRowViewModel>(records.Count);
        foreach (ChunkRecord rec in records)
        {
            var row = new ChunkRowViewModel(rec);
            rows.Add(row);
            _chunkRowsById[rec.ChunkId] = row;
        }
        // Assigns a new collection instead of refilling the old one, so one property change
        // replaces the whole list rather than raising one collection event per row.
        Chunks = new ObservableCollection<ChunkRowViewModel>(rows);

        ChunksTotal = records.Count;
        ChunksDone = records.Count(c => c.Status == ChunkStatus.Done);
        ChunksFailed = records.Count(c => c.Status == ChunkStatus.Failed);
        FilesPlanned = records.Sum(c => c.FileCount);
        BytesPlanned = records.Sum(c => c.TotalBytes);
    }

    /// <summary>
    /// Mode picks the path. Start never scans in verify mode, because VerifyAsync creates its own
    /// run.
    /// </summary>
    private async Task StartAsync()
    {
        if (Mode == RunMode.Verify)
        {
            await VerifyAsync();
        }
        else
        {
            await StartCopyAsync();
        }
    }

    /// <summary>
    /// Resumes the current run when one is selected. Otherwise it scans first under the same busy
    /// flag and cancellation source, so Cancel during that scan also ends the Start.
    /// </summary>
    private async Task StartCopyAsync()
    {
        Mode = RunMode.Copy;
        IsBusy = true;
        _cts = new CancellationTokenSource();

        try
        {
            if (_repository == null || _currentRunId == null)
            {
                await ScanCoreAsync(_cts.Token);
                // ScanCoreAsync swallows its own failures, so success is judged by whether it
                // produced a run. A cancelled or failed scan returns here and keeps the scan's
                // status text.
                if (_repository == null || _currentRunId == null)
                {
                    return;
                }
            }

            await RunCopyAsync(_repository, _currentRunId.Value, _cts.Token);
        }
        catch (OperationCanceledException)
        {
            StatusText = "Cancelled.";
        }
        catch (Exception ex)
        {
            StatusText = "Failed: " + ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Each verify creates a new run in the current manifest rather than reusing a loaded one, so
    /// the Discrepancies tab and RepairableCount reflect only this pass.
    /// </summary>
    private async Task VerifyAsync()
    {
        Mode = RunMode.Verify;
        IsBusy = true;
        _cts = new CancellationTokenSource();

        try
        {
            if (!Directory.Exists(SourcePath))
            {
                StatusText = "Source folder does not exist: " + SourcePath;
                return;
            }

            if (!Directory.Exists(DestPath))
            {
                StatusText = "Destination folder does not exist: " + DestPath;
                return;
            }

            // Opens ManifestDbPath: the file chosen through the dialog when there is one,
            // otherwise the per-pair file.
            _manifestDb = new ManifestDb(ManifestDbPath);
            _repository = new ManifestRepository(_manifestDb);
            _currentRunId = _repository.CreateRun(
                SourcePath, DestPath, RunMode.Verify, SpinningDisk, DeepHashVerify);

            await RunVerifyAsync(_repository, _currentRunId.Value, _cts.Token);
        }
        catch (OperationCanceledException)
        {
            StatusText = "Verify cancelled.";
        }
        catch (Exception ex)
        {
            StatusText = "Verify failed: " + ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Built fresh for every run and every ThrottleHint query, so it always reflects the current
    /// options and license state.
    /// </summary>
    private RobocopyOptions BuildRobocopyOptions() => new()
    {
        SpinningDisk = SpinningDisk,
        Restartable = Restartable,
        Retries = Retries,
        RetryWaitSeconds = RetryWaitSeconds,
        ThreadCountSsd = ThreadCount,
        ThreadCountSpinningDisk = ThreadCount,
        ThrottleMegabytesPerSecond = _licenseManager.ClampThrottle(EffectiveThrottleMbPerSecond),
        Compress = CompressEnabled,
        CopySecurity = CopySecurityEnabled,
        AdditionalSwitches = EffectiveAdditionalSwitches
    };

    /// <summary>
    /// Example: licensed with any non-blank text returns that text unchanged; unlicensed, or
    /// licensed with blank text, returns null and the options carry no additional switches.
    /// </summary>
    private string? EffectiveAdditionalSwitches =>
        _licenseManager.IsLicensed && !string.IsNullOrWhiteSpace(AdditionalSwitches)
            ? AdditionalSwitches
            : null;

    /// <summary>
    /// Prefix and suffix reach copy runs only; the repair path builds its engine without them.
    /// </summary>
    private FileNameDecoration BuildFileNameDecoration() =>
        new(FileNamePrefix, FileNameSuffix);

    /// <summary>
    /// Drives one copy pass of the given run. The scheduler reports each chunk through progress and
    /// live activity through activityProgress; afterwards the chunk tab is reloaded from the ledger
    /// and the status is summarised. Cancellation and failures propagate to StartCopyAsync.
    /// </summary>
    private async Task RunCopyAsync(ManifestRepository repository, long runId, CancellationToken token)
    {
        StatusText = "Copying...";

        RobocopyOptions robocopyOptions = BuildRobocopyOptions();
        IRobocopyProcessRunner processRunner = new RobocopyProcessRunner();
        ChunkScheduler scheduler = new(
            repository, processRunner, SourcePath, DestPath, LogDir, robocopyOptions, BuildFileNameDecoration());

        var progress = new Progress<CopyProgress>(p =>
        {
            ChunksTotal = p.ChunksTotal;
            ChunksDone = p.ChunksDone;
            ChunksFailed = p.ChunksFailed;
            FilesPlanned = p.FilesPlanned;
            FilesProcessed = p.FilesProcessed;
            BytesPlanned = p.BytesPlanned;
            BytesProcessed = p.BytesProcessed;
            StatusText = $"Copying... {p.ChunksDone:N0}/{p.ChunksTotal:N0} chunks ({p.CurrentChunkPath})";

            // Refresh just the finished row. Updating in place — rather
            // than rebuilding Chunks — keeps the tab collection
            // instance stable and avoids an O(n) re-allocation per chunk.
            RefreshChunkRow(p.CompletedChunkId);
        });

        // Starts just before the scheduler runs, so the rates below exclude any scan time, unlike
        // the elapsed clock.
        var copyStopwatch = Stopwatch.StartNew();
        // Throttled reports can still be queued when the run ends. This flag is cleared in the
        // finally, so those late callbacks return without refilling ActiveJobs after it has been
        // emptied.
        bool copyActive = true;
        var activityProgress = new ThrottledProgress<ActivitySnapshot>(
            new Progress<ActivitySnapshot>(snapshot =>
            {
                if (!copyActive)
                {
                    return;
                }

                FilesCopiedActual = snapshot.LiveFilesCopied;

                // One rebuild per throttle window, not per chunk start/end.
                ActiveJobs = new ObservableCollection<ActivityRowViewModel>(
                    snapshot.Running.OrderBy(a => a.ChunkId).Select(a => new ActivityRowViewModel(a)));

                // Elapsed time is floored at one second, so early reports neither divide by zero
                // nor show inflated rates. Example: 524,288,000 bytes after 10 s is 500 MB / 10 =
                // 50.0 MB/s; the same bytes after 0.2 s use 1 s and show 500.0 MB/s.
                double elapsedSeconds = Math.Max(1.0, copyStopwatch.Elapsed.TotalSeconds);
                double megabytesPerSecond = snapshot.LiveBytesCopied / (1024.0 * 1024.0) / elapsedSeconds;
                double filesPerSecond = snapshot.LiveFilesCopied / elapsedSeconds;
                ActivitySummary =
                    $"{snapshot.Running.Count} job(s) running — {snapshot.LiveFilesCopied:N0} files copied, {snapshot.LiveBytesCopied / (1024.0 * 1024.0):N1} MB ({filesPerSecond:N0} files/s, {megabytesPerSecond:N1} MB/s)";
            }), 250);

        CopyRunSummary summary;
        try
        {
            summary = await scheduler.RunAsync(runId, progress, activityProgress, token);
        }
        finally
        {
            // Runs whether the scheduler finished, failed or was cancelled, so the panel never
            // keeps stale jobs.
            copyActive = false;
            ActiveJobs = [];
            ActivitySummary = "Idle — no jobs running.";
        }

        // Reached only on normal completion. Reloading replaces every row and the id index, which
        // picks up statuses the per-row refresh did not.
        LoadChunksFromRepository();
        // The summary's count replaces the live throttled figure, which can lag the true total.
        FilesCopiedActual = summary.FilesCopied;

        StatusText = BuildCopyFinishedStatus(summary) + " Total time: " + RunElapsedDisplay + ".";
    }

    /// The terminal copy status, with the case a stale manifest produces
    /// called out: the source shrank or vanished since the scan, the
    /// affected chunks were skipped, and the manifest's file counts are
    /// optimistic as a result. Naming the cause tells the user to re-scan.
    private string BuildCopyFinishedStatus(CopyRunSummary summary)
    {
        // Check order matters: missing-source chunks win over failures, and both win over the
        // nothing-copied cases, so a run with skipped and failed chunks reports only the stale
        // manifest.
        string copied = $"{summary.FilesCopied:N0} file(s) copied ({summary.BytesCopied / (1024.0 * 1024.0):N1} MB)";

        if (summary.ChunksMissingSource > 0)
        {
            return $"Copy finished: {copied}. {summary.ChunksMissingSource:N0} chunk(s) skipped — their source folders " +
                   $"no longer exist. The manifest is stale: re-run Scan to match the current source.";
        }

        if (summary.ChunksFailed > 0)
        {
            return $"Copy finished: {copied}, {summary.ChunksFailed:N0} failed chunk(s) — see chunk logs.";
        }

        // Nothing copied at all — most often a destination that is
        // already up to date, with a second case: the source went away
        // after the scan.
        if (summary.FilesCopied == 0)
        {
            // FilesPlanned here is the total just reloaded from the chunks. Example: 0 copied, 120
            // seen and 100 planned reads as up to date; 0 copied, 40 seen and 100 planned reads as
            // a changed source.
            if (summary.FilesSeen >= FilesPlanned)
            {
                return $"Copy complete: destination already up to date ({summary.FilesSkipped:N0} file(s) verified present, nothing to copy).";
            }

            return $"Copy finished: nothing copied — the source now has {summary.FilesSeen:N0} of the {FilesPlanned:N0} files " +
                   $"in the manifest. The source changed after the scan; re-run Scan for accurate results.";
        }

        return $"Copy complete: {copied}, {summary.FilesSkipped:N0} skipped (already up to date).";
    }

    /// <summary>
    /// Runs the verification engine over the run VerifyAsync created: counters arrive through
    /// progress, live jobs through activityProgress, and finished folders in batches through
    /// directoryProgress. FinishRun and the discrepancy load happen only if the engine returns
    /// normally; a cancel or error skips both.
    /// </summary>
    private async Task RunVerifyAsync(ManifestRepository repository, long runId, CancellationToken token)
    {
        StatusText = "Verifying...";
        Discrepancies.Clear();
        VerifiedDirectories = [];
        DirectoriesVerified = 0;
        RepairableCount = 0;

        // Parallelism is floored at 1, so a VerifyThreads of 0 or less runs one worker.
        var options = new VerificationOptions
        {
            DeepHashVerify = DeepHashVerify,
            SpinningDisk = SpinningDisk,
            VerifyParallelism = Math.Max(1, VerifyThreads)
        };
        var engine = new VerificationEngine(repository, SourcePath, DestPath, options);

        // Unthrottled, unlike the activity reports below.
        var progress = new Progress<VerifyProgress>(p =>
        {
            FilesChecked = p.FilesChecked;
            Matched = p.Matched;
            Mismatched = p.Mismatched;
            MissingInDest = p.MissingInDest;
            MissingInSource = p.MissingInSource;
            VerifyErrors = p.Errors;
            StatusText =
                $"Verifying... {p.DirsDone:N0}/{p.DirsTotal:N0} folders, {p.FilesChecked:N0} files checked";
        });

        var verifyStopwatch = Stopwatch.StartNew();
        bool verifyActive = true;
        var activityProgress = new ThrottledProgress<ActivitySnapshot>(
            new Progress<ActivitySnapshot>(snapshot =>
            {
                if (!verifyActive)
                {
                    return;
                }

                ActiveJobs = new ObservableCollection<ActivityRowViewModel>(
                    snapshot.Running.OrderBy(a => a.ChunkId).Select(a => new ActivityRowViewModel(a)));

                double elapsedSeconds = Math.Max(1.0, verifyStopwatch.Elapsed.TotalSeconds);
                double filesPerSecond = snapshot.LiveFilesCopied / elapsedSeconds;
                // Only deep-hash runs add MB/s to the summary; the quick check shows files per
                // second alone.
                if (DeepHashVerify)
                {
                    double megabytesPerSecond = snapshot.LiveBytesCopied / (1024.0 * 1024.0) / elapsedSeconds;
                    ActivitySummary =
                        $"{snapshot.Running.Count} job(s) verifying — {snapshot.LiveFilesCopied:N0} files hashed, {snapshot.LiveBytesCopied / (1024.0 * 1024.0):N1} MB ({filesPerSecond:N0} files/s, {megabytesPerSecond:N1} MB/s)";
                }
                else
                {
                    ActivitySummary =
                        $"{snapshot.Running.Count} job(s) verifying — {snapshot.LiveFilesCopied:N0} files checked ({filesPerSecond:N0} files/s)";
                }
            }), 250);

        // Adds the full batch size before the loop, so rows dropped at the cap are still counted.
        var directoryProgress = new Progress<IReadOnlyList<VerifiedDirectory>>(batch =>
        {
            DirectoriesVerified += batch.Count;
            foreach (VerifiedDirectory d in batch)
            {
                if (VerifiedDirectories.Count >= MaxVerifiedDirectoryRows)
                {
                    break; // The counter keeps counting past the cap.
                }

                VerifiedDirectories.Add(new VerifiedDirectoryRowViewModel(d));
            }
        });

        try
        {
            await engine.RunAsync(runId, progress, activityProgress, directoryProgress, token);
        }
        finally
        {
            verifyActive = false;
            ActiveJobs = [];
            ActivitySummary = "Idle — no jobs running.";
        }

        repository.FinishRun(runId, RunStatus.Completed);

        // Reloads the repairable count and the first MaxDiscrepancyRows rows; the return value
        // adds the truncation note to the status.
        bool listTruncated = LoadDiscrepancies();

        StatusText =
            $"Verify complete: {DirectoriesVerified:N0} folders, {Matched:N0} matched, {Mismatched:N0} mismatched, " +
            $"{MissingInDest:N0} missing in dest, {MissingInSource:N0} missing in source, {VerifyErrors:N0} errors." +
            (listTruncated ? $" (Discrepancy list shows the first {MaxDiscrepancyRows:N0} — Export CSV for the full set.)" : "") +
            (DirectoriesVerified > MaxVerifiedDirectoryRows ? $" (Folder list shows the first {MaxVerifiedDirectoryRows:N0}.)" : "") +
            " Total time: " + RunElapsedDisplay + ".";
    }

    /// Re-copies every discrepancy Verify recorded — wrong-content files
    /// and presence mismatches alike — without the rest of a copy run.
    /// Slow by design: a verify pass can record hundreds of thousands of
    /// failures, in which case the whole tree was corrupt and a copy run
    /// is usually the better tool.
    private async Task RepairVerifyFailuresAsync()
    {
        // Repeats the command's preconditions so a direct call without a run does nothing.
        if (_repository == null || _currentRunId == null)
        {
            return;
        }

        IsBusy = true;
        _cts = new CancellationTokenSource();

        try
        {
            StatusText = "Re-copying failed objects...";

            // Uses the same option builder as a copy, so thread count, the throttle clamp and
            // license-gated switches apply to repair jobs too.
            RobocopyOptions options = BuildRobocopyOptions();
            IRobocopyProcessRunner processRunner = new RobocopyProcessRunner();
            var repairEngine = new RepairEngine(
                _repository, processRunner, SourcePath, DestPath, LogDir, options);

            var repairStopwatch = Stopwatch.StartNew();
            var repairProgress = new Progress<RepairProgress>(p =>
            {
                string currentPath = string.IsNullOrEmpty(p.CurrentDirectory)
                    ? ""
                    : " — " + p.CurrentDirectory;
                StatusText =
                    $"Re-copying... {p.FilesAttempted:N0}/{p.FilesTotal:N0} objects, " +
                    $"{p.FilesCopied:N0} copied, {p.FilesFailed:N0} failed{currentPath}";
            });

            // The same late-callback guard as in RunCopyAsync, cleared in the inner finally before
            // the summary is built.
            bool repairActive = true;
            var repairActivityProgress = new ThrottledProgress<ActivitySnapshot>(
                new Progress<ActivitySnapshot>(snapshot =>
            {
                if (!repairActive)
                {
                    return;
                }

                ActiveJobs = new ObservableCollection<ActivityRowViewModel>(
                    snapshot.Running.OrderBy(a => a.ChunkId).Select(a => new ActivityRowViewModel(a)));

                double elapsedSeconds = Math.Max(1.0, repairStopwatch.Elapsed.TotalSeconds);
                double filesPerSecond = snapshot.LiveFilesCopied / elapsedSeconds;
                ActivitySummary =
                    $"{snapshot.Running.Count} repair job(s) — {snapshot.LiveFilesCopied:N0} objects re-copied " +
                    $"({filesPerSecond:N0} files/s)";
            }), 250);

            RepairSummary summary;
            try
            {
                summary = await repairEngine.RunAsync(
                    _currentRunId.Value, repairProgress, repairActivityProgress, _cts.Token);
            }
            finally
            {
                repairActive = false;
                ActiveJobs = [];
                ActivitySummary = "Idle — no jobs running.";
            }

            // Discrepancies and RepairableCount are not refreshed here; the message asks for a new
            // Verify, which recomputes both for a new run.
            StatusText =
                (summary.FilesFailed > 0
                    ? $"Retry finished: {summary.FilesCopied:N0} of {summary.FilesTargeted:N0} object(s) re-copied, " +
                      $"{summary.FilesFailed:N0} still failing — see the repair logs. Run Verify again to confirm."
                    : $"Retry complete: {summary.FilesCopied:N0} of {summary.FilesTargeted:N0} object(s) re-copied. " +
                      $"Run Verify again to confirm.") +
                " Total time: " + RunElapsedDisplay + ".";
        }
        catch (OperationCanceledException)
        {
            StatusText = "Retry cancelled.";
        }
        catch (Exception ex)
        {
            StatusText = "Retry failed: " + ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// Pulls one chunk's latest ledger row into its existing view model.
    /// Mutating in place keeps the tab's ObservableCollection instance
    /// stable (no re-alloc on every chunk completion).
    private void RefreshChunkRow(long? chunkId)
    {
        // Progress reports without a completed chunk carry a null id and are ignored, as are ids
        // with no row in the current index.
        if (chunkId == null || _repository == null)
        {
            return;
        }

        if (!_chunkRowsById.TryGetValue(chunkId.Value, out ChunkRowViewModel? row))
        {
            return;
        }

        // Reads the chunk back from the ledger rather than trusting the progress report, and
        // leaves the row untouched if no record comes back.
        ChunkRecord? rec = _repository.GetChunk(chunkId.Value);
        if (rec is not null)
        {
            row.UpdateFrom(rec);
        }
    }

    private const int MaxDiscrepancyRows = 5000;

    /// Populates the Discrepancies tab from the manifest, capped at
    /// <see cref="MaxDiscrepancyRows"/> because a few bad chunks can
    /// record hundreds of thousands of records and the ObservableCollection
    /// holds them all in memory. The export always covers the
    /// complete set; the display doesn't need to.
    /// Returns true when the list was capped.
    private bool LoadDiscrepancies()
    {
        if (_repository == null || _currentRunId == null)
        {
            return false;
        }

        // The count comes from the full ledger, not the capped list, so the repair button names
        // every repairable object even when the tab shows only 5,000.
        RepairableCount = _repository.CountRepairable(_currentRunId.Value);
        // Asks for one row more than the cap to learn whether more exist, without a separate
        // count. Example: 5,001 returned means truncated, the extra row is dropped and 5,000 are
        // shown; exactly 5,000 returned means not truncated.
        List<DiscrepancyRecord> records = _repository.GetDiscrepancies(
            _currentRunId.Value, MaxDiscrepancyRows + 1);

        bool truncated = records.Count > MaxDiscrepancyRows;
        if (truncated)
        {
            records.RemoveAt(records.Count - 1);
        }

        Discrepancies = new ObservableCollection<DiscrepancyRowViewModel>(
            records.Select(d => new DiscrepancyRowViewModel(d)));
        return truncated;
    }

    /// <summary>
    /// Resets every Failed row to Pending, on screen and in the ledger, but starts nothing.
    /// ChunksFailed keeps its value until the next reload, and each reset keeps the row's log path,
    /// or an empty string when none was recorded.
    /// </summary>
    private void RetryFailedChunks()
    {
        if (_repository == null || _currentRunId == null)
        {
            return;
        }

        // Copied to a list because it is walked twice, once for the screen and once for the
        // ledger, and counted for the message.
        List<ChunkRowViewModel> failed = Chunks.Where(c => c.Status == ChunkStatus.Failed).ToList();
        foreach (ChunkRowViewModel row in failed)
        {
            row.Status = ChunkStatus.Pending;
        }
        StatusText = $"{failed.Count:N0} failed chunk(s) reset — press Start to retry them.";

        foreach (ChunkRowViewModel row in failed)
        {
            _repository.CompleteChunk(row.ChunkId, ChunkStatus.Pending, 0, row.LogPath ?? "", null);
        }
    }

    private void ExportDiscrepancies()
    {
        if (_repository == null || _currentRunId == null)
        {
            return;
        }

        var dialog = new SaveFileDialog
        {
            Title = "Export discrepancies",
            Filter = "CSV files (*.csv)|*.csv",
            FileName = "discrepancies.csv"
        };

        if (dialog.ShowDialog() != true)
        {
            return;
        }

        try
        {
            // Reads with no row limit, so the file holds every discrepancy even when the tab is
            // capped.
            List<DiscrepancyRecord> records = _repository.GetDiscrepancies(_currentRunId.Value);
            DiscrepancyCsvExporter.Export(records, dialog.FileName);
            StatusText = $"Exported {records.Count:N0} discrepancies to {dialog.FileName}.";
        }
        catch (Exception ex)
        {
            StatusText = "Could not export discrepancies: " + ex.Message;
        }
    }

    /// Opens a chunk's robocopy log from disk. The path is whatever the
    /// engine recorded when it wrote the log, so the button works after
    /// a restart — but the file may have been cleaned off the log drive.
    private static void ViewChunkLog(ChunkRowViewModel? row)
    {
        // Repeats the command's check because the file can disappear between the query and the
        // click.
        if (row?.LogPath == null || !File.Exists(row.LogPath))
        {
            return;
        }

        // Shell execution opens the log with whatever program the system associates with its
        // extension.
        Process.Start(new ProcessStartInfo(row.LogPath) { UseShellExecute = true });
    }

    /// <summary>
    /// Concatenates the chunk logs in the order of the Chunks tab, each under a header with chunk
    /// id, subtree path and exit code. Rows without a log, or whose file is gone, are skipped
    /// silently. A failure part-way through leaves the chunks written so far in the file and shows
    /// the error in the status.
    /// </summary>
    private void ExportConsolidatedLog()
    {
        var dialog = new SaveFileDialog
        {
            Title = "Export consolidated log",
            Filter = "Log files (*.log)|*.log",
            FileName = "consolidated.log"
        };

        if (dialog.ShowDialog() != true)
        {
            return;
        }

        // The writer stays open until the export ends; each chunk log is read whole into
        // memory.
        try
        {
            using var writer = new StreamWriter(dialog.FileName, append: false);
            foreach (ChunkRowViewModel row in Chunks)
            {
                if (row.LogPath is null || !File.Exists(row.LogPath))
                {
                    continue;
                }

                writer.WriteLine($"===== Chunk {row.ChunkId}: {row.SubtreePath} (exit {row.ExitCode}) =====");
                writer.WriteLine(File.ReadAllText(row.LogPath));
                writer.WriteLine();
            }

            StatusText = "Exported consolidated log to " + dialog.FileName + ".";
        }
        catch (Exception ex)
        {
            StatusText = "Could not export consolidated log: " + ex.Message;
        }
    }

    /// <summary>
    /// The run the UI currently works on. Null means none, which disables Save As and Repair and
    /// makes Start scan first.
    /// </summary>
    private long? _currentRunId;
    /// <summary>
    /// Replaced at the start of each long operation; the Cancel command cancels the latest one.
    /// </summary>
    private CancellationTokenSource? _cts;
    /// <summary>
    /// Scan, Verify and manifest loading replace this together with the repository.
    /// </summary>
    private ManifestDb? _manifestDb;
    private ManifestRepository? _repository;
}
