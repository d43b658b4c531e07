/*
 * Drives a single-window wizard that either converts or repairs an Outlook data file. The user
 * picks a file, it is opened on a background thread into a PreviewSession, its folders and items
 * are previewed, and then a new PST is written by PstConverter or PstRepairer. Step and
 * CurrentTask are the shared state: the Is* flags, captions and StepIndex are derived from them
 * and refreshed through NotifyPropertyChangedFor. One session and one cancellation source are kept
 * across screens, and CloseSession cancels and disposes them whenever the user leaves the preview
 * path. The license and a per-PC trial counter decide whether saving may start and how many items
 * per folder are written.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PstKit.Core.Conversion;
using PstKit.Core.Licensing;
using PstKit.Core.Preview;
using PstKit.Core.Recovery;
using Ndb = PstKit.Core.Ndb;

namespace PstKit.App.ViewModels;

/// <summary>
/// Convert or Repair an Outlook data file. The flow is: file → scan → preview → save → working → done.
/// One class drives every wizard screen.
/// </summary>
public sealed partial class MainViewModel : ObservableObject
{
    /// <summary>
    /// Builds the licensing objects from the branding and reads the current license status before
    /// any screen is shown.
    /// </summary>
    public MainViewModel(Branding brand, TrialCounter? trial = null)
    {
        Brand = brand;
        // With a blank activation URL no client is created, and the license manager receives null
        // for online activation.
        IActivationClient? activation = string.IsNullOrWhiteSpace(brand.ActivationUrl) ? null
            : new HttpActivationClient(brand.ActivationUrl);

        // Before the seller's public key is embedded, sign-up is still possible – it stays a demo.
        string publicKey = string.IsNullOrEmpty(brand.PublicKey)
            ? Convert.ToBase64String(LicenseManager.CreateKeyPair().PublicKeyBlob)
            : brand.PublicKey;

        // The fallback key generated above is passed here exactly like an embedded key.
        _licenses = new LicenseManager(brand.ProductCode, publicKey, brand.ActivationPublicKey, brand.DataDirectory, activation);
        // Without an injected counter, a per-PC counter keyed by product code is used. It is
        // assigned before License because setting License runs OnLicenseChanged, whose
        // notifications lead to DemoUsedUp and so to the counter.
        _trial = trial ?? TrialCounter.ForThisPc(brand.ProductCode, brand.LocalDataDirectory);
        // Replaces the Demo default with whatever the license manager currently holds.
        License = _licenses.Current();

        // Documents is the default output folder. SuggestOutputName and CheckOutput both work
        // against this folder.
        OutputFolder = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
    }

    public Branding Brand { get; }
    public string WelcomeText => $"WELCOME TO {Brand.ProductName.ToUpperInvariant()}";

    // ---------- wizard state ----------

    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsHome))]
    [NotifyPropertyChangedFor(nameof(IsSelectFile))]
    [NotifyPropertyChangedFor(nameof(IsScanning))]
    [NotifyPropertyChangedFor(nameof(IsPreview))]
    [NotifyPropertyChangedFor(nameof(IsSave))]
    [NotifyPropertyChangedFor(nameof(IsWorking))]
    [NotifyPropertyChangedFor(nameof(IsDone))]
    [NotifyPropertyChangedFor(nameof(StepIndex))]
    private WizardStep _step = WizardStep.Home;

    /// <summary>
    /// Switching between Convert and Repair refreshes every task-specific caption listed here, plus
    /// IsRepair.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(TaskTitle))]
    [NotifyPropertyChangedFor(nameof(SelectTitle))]
    [NotifyPropertyChangedFor(nameof(SelectHint))]
    [NotifyPropertyChangedFor(nameof(StartButtonText))]
    [NotifyPropertyChangedFor(nameof(IsRepair))]
    [NotifyPropertyChangedFor(nameof(WorkingTitle))]
    private TaskKind _currentTask = TaskKind.Convert;

    /// <summary>
    /// One flag per step, so each screen can bind its visibility to a plain bool instead of
    /// comparing Step.
    /// </summary>
    public bool IsHome => Step == WizardStep.Home;
    public bool IsSelectFile => Step == WizardStep.SelectFile;
    public bool IsScanning => Step == WizardStep.Scanning;
    public bool IsPreview => Step == WizardStep.Preview;
    public bool IsSave => Step == WizardStep.Save;
    public bool IsWorking => Step == WizardStep.Working;
    public bool IsDone => Step == WizardStep.Done;
    public bool IsRepair => CurrentTask == TaskKind.Repair;

    /// <summary>0-based position in the wizard (0 = home, 1 = file, 2 = preview, 3 = save, 4 = done).</summary>
    public int StepIndex => Step switch
    {
        WizardStep.Home => 0,
        WizardStep.SelectFile or WizardStep.Scanning => 1,
        WizardStep.Preview => 2,
        WizardStep.Save or WizardStep.Working => 3,
        _ => 4,
    };

    /// <summary>
    /// TaskTitle also heads the support report built by BuildReport.
    /// </summary>
    public string TaskTitle => CurrentTask == TaskKind.Convert ? "Convert OST to PST" : "Repair PST / OST";
    public string StartButtonText => CurrentTask == TaskKind.Convert ? "Convert now" : "Repair now";
    public string WorkingTitle => CurrentTask == TaskKind.Convert ? "Converting…" : "Repairing…";

    /// <summary>
    /// Both choices go through Begin, so a task switch always starts from a clean file selection.
    /// </summary>
    [RelayCommand] private void ChooseConvert() => Begin(TaskKind.Convert);
    [RelayCommand] private void ChooseRepair() => Begin(TaskKind.Repair);

    /// <summary>
    /// Resets before moving to SelectFile, so a file, session or error from the previous task is
    /// never carried over.
    /// </summary>
    private void Begin(TaskKind task)
    {
        CurrentTask = task;
        ResetFile();
        Step = WizardStep.SelectFile;
    }

    /// <summary>
    /// Ignored while scanning or saving. A background task still uses the session then, and when it
    /// finishes it moves Step on by itself.
    /// </summary>
    [RelayCommand]
    private void GoHome()
    {
        if (IsWorking || IsScanning) return;
        CloseSession();
        Step = WizardStep.Home;
    }

    /// <summary>
    /// Only SelectFile, Preview and Save have a previous screen. On Home, Scanning, Working and
    /// Done this command does nothing.
    /// </summary>
    [RelayCommand]
    private void Back()
    {
        switch (Step)
        {
            case WizardStep.SelectFile: GoHome(); break;
            // Leaving the preview closes the session because going forward again runs a new scan,
            // which opens a fresh one.
            case WizardStep.Preview: CloseSession(); Step = WizardStep.SelectFile; break;
            // Save goes back to Preview with the session still open, so the same preview is shown
            // again.
            case WizardStep.Save: Step = WizardStep.Preview; break;
        }
    }

    /// <summary>
    /// Clearing Result means OpenOutputFolder and BuildReport no longer refer to the previous
    /// output.
    /// </summary>
    [RelayCommand]
    private void StartOver()
    {
        CloseSession();
        Result = null;
        Step = WizardStep.Home;
    }

    [RelayCommand] private void OpenWebsite() => Shell.Open(Brand.Website);

    /// <summary>
    /// The one open source file. It is set only after a scan succeeds, and CloseSession disposes
    /// it.
    /// </summary>
    private PreviewSession? _session;
    /// <summary>
    /// Replaced by NewOperation for each scan or save, so Cancel always targets the latest
    /// operation.
    /// </summary>
    private CancellationTokenSource? _cts;

    [RelayCommand]
    private void Cancel() => _cts?.Cancel();

    /// <summary>
    /// Each operation gets a new source. A cancellation requested for an earlier operation
    /// therefore never reaches a later one.
    /// </summary>
    private CancellationToken NewOperation()
    {
        _cts = new CancellationTokenSource();
        return _cts.Token;
    }

    /// <summary>
    /// Cancels first, so a running scan or save is signalled before its session is disposed. The
    /// folder and item lists and the detail pane are emptied so no rows from the old file remain.
    /// </summary>
    private void CloseSession()
    {
        _cts?.Cancel();
        _session?.Dispose();
        _session = null;
        Folders.Clear();
        Items.Clear();
        HasDetail = false;
    }

    // ---------- license / free demo ----------

    private readonly LicenseManager _licenses;
    /// <summary>
    /// Counts free saves on this PC. It is consulted only while the license is a demo.
    /// </summary>
    private readonly TrialCounter _trial;

    /// <summary>
    /// Changing this runs OnLicenseChanged, which refreshes all demo-related text and the Start
    /// command.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsDemo))]
    private LicenseStatus _license = LicenseStatus.Demo;

    public bool IsDemo => !License.IsLicensed;

    /// <summary>True when the free build has already used up its free saves.</summary>
    public bool DemoUsedUp => IsDemo && _trial.IsUsedUp;

    /// <summary>True when activating the key this customer received needs the internet.</summary>
    public bool OnlineActivation => _licenses.RequiresActivation;

    /// <summary>
    /// Combines the remaining count with the total allowance, so the user sees both how many saves
    /// are left and the size of the allowance.
    /// </summary>
    private string FreeSavesText => $"{_trial.Remaining} of {Format.Plural(_trial.FreeSaves, "free save")} left.";

    /// <summary>
    /// Precedence is licensed, then needs-activation, then used-up demo, then demo with saves left.
    /// LicenseText follows the same order.
    /// </summary>
    public string LicenseTitle =>
        License.IsLicensed ? $"{License.Edition} edition"
        : License.NeedsActivation ? "Activation needed"
        : DemoUsedUp ? "Free demo used up" : "Free demo version";

    /// <summary>
    /// Info is dereferenced only in the licensed branch, which relies on a licensed status always
    /// carrying license info.
    /// </summary>
    public string LicenseText =>
        License.IsLicensed ? "Licensed to " + License.Info!.Licensee
        : License.NeedsActivation ? "Your license is not active on this PC. Open \"Enter license key\" to activate it."
        : DemoUsedUp ? "Buy a license to save your complete mailbox."
        : $"{FreeSavesText} Each saves 25 items per folder.";

    /// <summary>
    /// Shown on the save screen. It reads the trial counter, so it changes when RefreshDemo or
    /// RecordDemoSave notify.
    /// </summary>
    public string DemoTitle => DemoUsedUp ? "Your free saves are used up" : "Free demo: " + FreeSavesText;

    public string DemoText => DemoUsedUp
        ? "You can still open and preview any file. To save it, buy a license: email us and we will send your key."
        : "The demo saves the first 25 items of every folder so you can check the result " +
          "in Outlook. The full version saves everything.";

    /// <summary>Activates a license key entered by the customer. Returns the new status.</summary>
    public async Task<LicenseStatus> ActivateAsync(string key)
    {
        // Only a licensed result replaces License. A failed attempt is returned to the caller and
        // leaves the current status, demo or licensed, untouched.
        LicenseStatus status = await _licenses.ActivateAsync(key);
        if (status.IsLicensed) License = status;
        return status;
    }

    /// <summary>Asks the licensing server to free this license's current PC slot. Null on success.</summary>
    public async Task<string?> MoveLicenseAsync()
    {
        // On success the status is re-read from the manager rather than assumed, because this PC
        // has just given up its slot.
        string? failure = await _licenses.MoveToAnotherPcAsync();
        if (failure == null) License = _licenses.Current();
        return failure;
    }

    /// <summary>A pre-addressed purchase email for the customer's own mail program.</summary>
    public string BuyMailTo => Brand.MailTo("Buy a license: " + Brand.FullProductName,
        "Hello,\n\nI would like to buy a license for " + Brand.FullProductName +
        ".\n\nName:\nCompany (optional):\nEdition (Personal / Business / Technician):\n\nThank you");

    /// <summary>
    /// Called only after a demo save has completed. Cancelled or failed saves never spend the
    /// allowance.
    /// </summary>
    private void RecordDemoSave()
    {
        _trial.RecordSave();
        NotifyDemoChanged();
    }

    /// <summary>
    /// Licensed copies skip the counter. A demo re-reads it, because another copy of the app may
    /// have spent saves in the meantime.
    /// </summary>
    private void RefreshDemo()
    {
        if (!IsDemo) return;
        _trial.Refresh();
        NotifyDemoChanged();
    }

    /// <summary>
    /// Every text that depends on the trial counter is listed here, so anything that changes the
    /// counter or the license calls this once.
    /// </summary>
    private void NotifyDemoChanged()
    {
        OnPropertyChanged(nameof(DemoUsedUp));
        OnPropertyChanged(nameof(LicenseTitle));
        OnPropertyChanged(nameof(LicenseText));
        OnPropertyChanged(nameof(DemoTitle));
        OnPropertyChanged(nameof(DemoText));
        // Starting the job must be refused the moment the allowance is used up – including the case
        // where a second copy of the app has spent it.
        StartCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Hook generated for the License property, run after its value changes.
    /// </summary>
    partial void OnLicenseChanged(LicenseStatus value)
    {
        // A purchase hides the demo notice on the result.
        if (value.IsLicensed) ResultLimited = false;
        // Even a downgrade refreshes the demo texts and re-evaluates whether Start may run.
        NotifyDemoChanged();
    }

    // ---------- scanning the source file ----------

    [ObservableProperty] private string _scanStatus = "";
    /// <summary>
    /// A percentage from 0 to 100. It is only meaningful once ScanIndeterminate has been turned off
    /// by a progress report with a known total.
    /// </summary>
    [ObservableProperty] private double _scanProgress;
    [ObservableProperty] private bool _scanIndeterminate = true;

    /// <summary>
    /// Holds a single root node, whose Children form the visible folder tree.
    /// </summary>
    public ObservableCollection<FolderVm> Folders { get; } = new();
    public ObservableCollection<ItemVm> Items { get; } = new();

    /// <summary>
    /// Every change starts an item load for the new folder through OnSelectedFolderChanged.
    /// </summary>
    [ObservableProperty] private FolderVm? _selectedFolder;
    /// <summary>
    /// Every change starts a detail load through OnSelectedItemChanged.
    /// </summary>
    [ObservableProperty] private ItemVm? _selectedItem;

    [ObservableProperty]
    private string _previewSummary = "";   // "12 folders · 4,532 items"

    /// <summary>
    /// Filled by ShowPreview only when ShowHealth is true. Otherwise the health banner stays hidden
    /// and these keep their old values.
    /// </summary>
    [ObservableProperty] private string _healthText = "";
    [ObservableProperty] private bool _healthOk = true;
    [ObservableProperty] private bool _showHealth;

    /// <summary>
    /// Shows the folder name with a loading, empty, count or error suffix, set by
    /// OnSelectedFolderChanged and LoadItemsAsync.
    /// </summary>
    [ObservableProperty] private string _itemsHeader = "";
    [ObservableProperty] private string _detailSubject = "";
    [ObservableProperty] private string _detailFrom = "";
    [ObservableProperty] private string _detailTo = "";
    [ObservableProperty] private string _detailCc = "";
    [ObservableProperty] private string _detailDate = "";
    [ObservableProperty] private string _detailBody = "";
    [ObservableProperty] private string _detailAttachments = "";
    /// <summary>
    /// False while no item is shown. LoadDetailAsync sets it after filling the fields, including
    /// when the preview failed.
    /// </summary>
    [ObservableProperty] private bool _hasDetail;

    /// <summary>
    /// Drives CanScan, so the scan command stays disabled until a path is set.
    /// </summary>
    public bool HasSource => !string.IsNullOrEmpty(SourcePath);
    /// <summary>
    /// A null path becomes an empty name instead of an exception.
    /// </summary>
    public string SourceName => Path.GetFileName(SourcePath ?? "");

    public string SelectTitle => CurrentTask == TaskKind.Convert
        ? "Select the OST or PST file to convert"
        : "Select the damaged PST or OST file";

    public string SelectHint => CurrentTask == TaskKind.Convert
        ? "OST files from Exchange, Microsoft 365, Outlook.com and IMAP accounts are supported, and old ANSI " +
          "PST files are upgraded to the modern format. Outlook does not need to be installed."
        : "The original file is only read, never changed. Everything that can still be read is saved into a " +
          "new, healthy PST.";

    /// <summary>
    /// Also cancels and closes any open session through CloseSession, then empties the list found
    /// by the Outlook folder search.
    /// </summary>
    private void ResetFile()
    {
        CloseSession();
        SourcePath = null;
        SourceInfo = "";
        FileError = null;
        FoundFiles.Clear();
    }

    // ---------- file selection (view model never touches the UI) ----------

    public void SetSource(string path)
    {
        // The previous error is cleared first, so only problems with this path remain visible.
        FileError = null;
        // The path is kept even if probing it fails below, so the scan command becomes available.
        // In Repair mode an unreadable file is still meant to be scanned.
        SourcePath = path;
        try
        {
            // The file length can throw for a missing or inaccessible path. DescribeFile may also
            // set FileError itself without throwing.
            SourceInfo = Format.Size(new FileInfo(path).Length) + " · " + DescribeFile(path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            // Only the listed file-access exceptions are turned into a message. Any other
            // exception still propagates to the caller.
            FileError = ex.Message;
        }
    }

    /// <summary>
    /// Reads just the file header to name its kind and format. The reader is disposed when the
    /// block ends.
    /// </summary>
    private string DescribeFile(string path)
    {
        try
        {
            using var reader = new Ndb.NdbReader(path);
            string kind = reader.Header.Kind == Ndb.PstFileKind.Ost ? "OST" : "PST";
            string format = reader.Header.Format switch
            {
                Ndb.PstFormat.Ansi => " · old ANSI format (Outlook 97-2002)",
                Ndb.PstFormat.Unicode4k => " · Outlook 2013+ format",
                _ => " · Unicode format",
            };
            return kind + format;
        }
        catch (Exception)
        {
            // In Repair mode a header that cannot be read is expected, so no error is raised and
            // the user is told a deep scan will follow.
            if (CurrentTask == TaskKind.Repair) return "Header is damaged; a deep scan will be used";
            // In Convert mode the file stays selected, but the error points the user to Repair.
            FileError = "This file does not look like a valid PST or OST file. Try Repair instead.";
            return "Not readable as a PST/OST file";
        }
    }

    /// <summary>
    /// Filled by FindOutlookFiles. PickFound turns an entry into the source.
    /// </summary>
    public ObservableCollection<string> FoundFiles { get; } = new();
    /// <summary>
    /// Computed once per process from the current user's local application data and Documents
    /// folders.
    /// </summary>
    private static readonly string[] OutlookFolders =
    {
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Microsoft", "Outlook"),
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "Outlook Files"),
    };

    /// <summary>
    /// Searches only the top level of each folder that exists and matches .ost and .pst
    /// case-insensitively. A folder that cannot be read is skipped silently.
    /// </summary>
    [RelayCommand]
    private void FindOutlookFiles()
    {
        FoundFiles.Clear();
        foreach (string folder in OutlookFolders.Where(Directory.Exists))
        {
            try
            {
                foreach (string f in Directory.EnumerateFiles(folder, "*.*", SearchOption.TopDirectoryOnly)
                    .Where(f => f.EndsWith(".ost", StringComparison.OrdinalIgnoreCase)
                             || f.EndsWith(".pst", StringComparison.OrdinalIgnoreCase)))
                {
                    FoundFiles.Add(f);
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
        // The error appears only when none of the folders yielded a single file.
        if (FoundFiles.Count == 0)
            FileError = "No Outlook data files were found in the usual folders. Use Browse to pick the file.";
    }

    /// <summary>
    /// Passes the clicked entry straight to SetSource, the same path a browsed file takes.
    /// </summary>
    [RelayCommand]
    private void PickFound(string? path)
    {
        SetSource(path!);
    }

    // ---------- repair options ----------

    [ObservableProperty] private bool _recoverDeleted;
    /// <summary>
    /// Together with RecoverDeleted, this is only used when the repair engine opens the file.
    /// </summary>
    [ObservableProperty] private bool _deepScan;

    /// <summary>
    /// Re-evaluated whenever SourcePath changes, through the NotifyCanExecuteChangedFor on that
    /// field.
    /// </summary>
    private bool CanScan() => HasSource;

    /// <summary>
    /// Opens the chosen file off the UI thread and moves to Preview on success, or back to
    /// SelectFile with a message on cancel or error.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanScan))]
    private async Task ScanAsync()
    {
        // Guards against a call made without a source, for example if the command is invoked
        // directly.
        if (SourcePath == null) return;
        // Closes the previous session first, so a re-scan never leaves two files open.
        CloseSession();
        Step = WizardStep.Scanning;
        ScanIndeterminate = true;
        ScanStatus = "Reading the file…";
        // Must come after CloseSession: that method cancels the current source, so creating the
        // token earlier would cancel this scan straight away.
        CancellationToken ct = NewOperation();
        // The path is captured so the background work is unaffected if SourcePath changes while it
        // runs.
        string path = SourcePath;
        bool repair = CurrentTask == TaskKind.Repair;
        // SbFirst is the normal mode. DeepScan is used only when the user asked for it.
        var options = new RepairOptions { Mode = DeepScan ? RepairMode.DeepScan : RepairMode.SbFirst, RecoverDeletedItems = RecoverDeleted };
        // Progress<T> runs this callback on the synchronization context it was created on, so the
        // bound properties are set from the UI thread.
        var progress = new Progress<ConversionProgress>(p =>
        {
            // The engine's "Scanning file" stage gets its own wording. Any other stage name is
            // shown with an ellipsis.
            ScanStatus = p.Stage == "Scanning file" ? "Scanning every block of the file…" : p.Stage + "…";
            // The bar stays indeterminate until a total is known. For example, 250 of 1,000 items
            // gives 25.
            if (p.ItemsTotal > 0)
            {
                ScanIndeterminate = false;
                ScanProgress = 100.0 * p.ItemsDone / p.ItemsTotal;
            }
        });
        try
        {
            (PreviewSession session, bool autoRepaired) = await Task.Run(() => OpenSession(path, repair, options, progress, ct), ct);
            // Stored before ShowPreview, because selecting a folder there starts an item load that
            // needs the session.
            _session = session;
            // A health banner appears for Repair, and also for a Convert whose file had to fall
            // back to the repair engine.
            ShowPreview(session, showHealth: repair || autoRepaired, autoRepaired);
        }
        catch (OperationCanceledException)
        {
            // A cancelled scan returns to file selection quietly, without an error message.
            Step = WizardStep.SelectFile;
        }
        catch (Exception ex)
        {
            // A failed Convert suggests Repair. A failed Repair only reports the reason.
            FileError = repair
                ? "The file could not be scanned: " + ex.Message
                : "The file could not be opened: " + ex.Message + " If the file is damaged, use Repair instead.";
            Step = WizardStep.SelectFile;
        }
    }

    /// <summary>
    /// Opens an OST or PST file. A healthy file opens directly; a damaged one, or one the normal reader
    /// rejects, is opened with the repair engine instead.
    /// </summary>
    private static (PreviewSession Session, bool AutoRepaired) OpenSession(
        string path, bool repair, RepairOptions options,
        IProgress<ConversionProgress> progress, CancellationToken ct)
    {
        // A repair request skips the normal reader and always goes to the repair engine.
        if (!repair)
        {
            PreviewSession? attempt = null;
            try
            {
                // The normal reader is tried first for Convert.
                attempt = PreviewSession.OpenForConversion(path);
                // The root is read here, so a file whose folder tree cannot be read fails inside
                // this try rather than later in ShowPreview.
                _ = attempt.RootFolder;
                // Only a file with no NDB issues is kept as opened directly. One with issues falls
                // through to the repair engine.
                if (attempt.File.Ndb.Issues.Count == 0) return (attempt, false);
            }
            catch (Exception ex) when (ex is Ndb.PstFormatException or IOException or InvalidDataException) { }
            catch { attempt?.Dispose(); throw; }
            // Reached after a rejected file or one of the listed exceptions; any other exception
            // type closes the attempt and propagates to ScanAsync, where it is shown as an error
            // without a repair attempt.
            attempt?.Dispose();
        }
        // AutoRepaired is the negation of repair: true when a Convert had to fall back here, false
        // when Repair was chosen on purpose.
        return (PreviewSession.OpenForRepair(path, options, progress, ct), !repair);
    }

    /// <summary>
    /// Fills the folder tree, summary and health banner from an open session, then switches to
    /// Preview and selects a starting folder.
    /// </summary>
    private void ShowPreview(PreviewSession session, bool showHealth, bool autoRepaired)
    {
        PreviewFolder root = session.RootFolder;
        var tree = FolderVm.From(root);
        Folders.Clear();
        Folders.Add(tree);

        // CountFolders includes the root, which is subtracted. A root holding Inbox and Sent, with
        // one subfolder under Inbox, counts 4 and shows 3 folders.
        PreviewSummary = Format.Plural(CountFolders(root) - 1, "folder") + " · " + Format.Plural(root.TotalItemCount, "item");

        // A session may have no health report. In that case the banner stays hidden even when
        // showHealth was asked for.
        ShowHealth = showHealth && session.Health is not null;
        if (ShowHealth)
        {
            HealthReport h = session.Health!;
            HealthOk = h.IsHealthy;
            // The auto-repair sentence is prefixed only for Convert. RepairSource is dereferenced
            // only in the damaged branch, which occurs only for sessions opened by the repair
            // engine.
            HealthText = (autoRepaired ? "This file is damaged, so it was scanned with the repair engine. " : "")
                       + (h.IsHealthy
                            ? "No damage was found. The file will still be rebuilt into a fresh PST."
                            : $"Damage found ({Format.Plural(h.Problems.Count, "problem")}). "
                              + (session.RepairSource!.UsedDeepScan
                                    ? "The file was scanned block by block and the items below can be recovered."
                                    : "The items below can be recovered."));
        }

        // Step changes before the selection, so the preview screen is active when items start
        // loading.
        Step = WizardStep.Preview;

        // Start with the mail folder visible rather than the empty root.
        FolderVm select = tree.Children.FirstOrDefault(c => c.Name.Contains("Inbox", StringComparison.OrdinalIgnoreCase) && c.ItemCount > 0)
                          ?? tree.SelfAndDescendants().FirstOrDefault(c => c.ItemCount > 0)
                          ?? tree;
        // Assigning this runs OnSelectedFolderChanged, which starts listing the chosen folder.
        SelectedFolder = select;
    }

    /// <summary>
    /// Counts a folder and all its descendants recursively: a leaf counts 1.
    /// </summary>
    private static int CountFolders(PreviewFolder f) => 1 + f.Children.Sum(CountFolders);

    /// <summary>
    /// Clears the current rows and the detail pane at once, then starts the new load without
    /// awaiting it. LoadItemsAsync catches its own exceptions.
    /// </summary>
    partial void OnSelectedFolderChanged(FolderVm? value)
    {
        Items.Clear();
        HasDetail = false;
        // Clearing the selection, or a selection made with no open session, leaves the list empty.
        if (value == null || _session == null) return;
        ItemsHeader = value.Name + " · loading…";
        _ = LoadItemsAsync(_session, value.Nid, value.Name);
    }

    /// <summary>
    /// Deselecting hides the detail pane. Otherwise the message is read in the background.
    /// </summary>
    partial void OnSelectedItemChanged(ItemVm? value)
    {
        if (value == null || _session == null)
        {
            HasDetail = false;
            return;
        }
        _ = LoadDetailAsync(_session, value.Nid);
    }

    /// <summary>
    /// Listed off the UI thread. A folder can hold tens of thousands of items and every row is a
    /// bound view-model, so building the list synchronously froze the window while a folder appeared.
    /// </summary>
    private async Task LoadItemsAsync(PreviewSession session, uint nid, string name)
    {
        // Each load takes the next generation number. For example, if the Inbox is loading (1),
        // Sent is chosen (2) and then the Inbox again (3), load 1 finishes with a matching folder
        // but is still discarded because it is not 3.
        int load = ++_itemsLoad;
        try
        {
            // At most MaxListedItems items are read, so the list cannot grow past the cap.
            List<PreviewItem> items = await Task.Run(() => session.GetItems(nid, MaxListedItems));
            // The selection may have moved on while this was reading, or a later load of the same
            // folder may have started; only the latest load fills the list.
            if (load != _itemsLoad || SelectedFolder?.Nid != nid) return;

            foreach (PreviewItem item in items) Items.Add(ItemVm.Create(item));
            // A folder that hits the cap reads, for example, "Inbox · 5,000 items (first 5,000
            // shown)". A folder holding exactly 5,000 items gets the same note because the test is
            // >=.
            ItemsHeader = items.Count == 0 ? $"{name} · empty"
                        : $"{name} · {Format.Plural(items.Count, "item")}" +
                          (items.Count >= MaxListedItems ? $" (first {MaxListedItems:N0} shown)" : "");
        }
        catch (Exception ex)
        {
            // A listing error stays in the header. The items list was already cleared by the
            // selection handler.
            ItemsHeader = $"{name} · could not be listed ({ex.Message})";
        }
    }

    /// <summary>
    /// Generation counter read and incremented by LoadItemsAsync to discard results that are out of
    /// date.
    /// </summary>
    private int _itemsLoad;

    /// <summary>The preview is capped; 5,000 rows is already far more than fits on screen.</summary>
    private const int MaxListedItems = 5_000;

    /// <summary>Opening the full message is a read of its content streams - off the UI thread.</summary>
    private async Task LoadDetailAsync(PreviewSession session, uint nid)
    {
        // No generation counter here: a result is stale exactly when the selected item's Nid no
        // longer matches.
        try
        {
            PreviewDetail d = await Task.Run(() => session.GetDetail(nid));
            // A detail for an item that is no longer selected is dropped without touching the
            // pane.
            if (SelectedItem?.Nid != nid) return;
            DetailSubject = string.IsNullOrWhiteSpace(d.Subject) ? "(no subject)" : d.Subject;
            DetailFrom = d.From;
            DetailTo = d.To;
            DetailCc = d.Cc;
            // The date is shown in local time, or left blank when the item has none.
            DetailDate = d.Date?.ToLocalTime().ToString("dddd, dd MMMM yyyy HH:mm") ?? "";
            DetailBody = string.IsNullOrWhiteSpace(d.Body) ? "(this item has no text body)" : d.Body!;
            // Attachments are listed on one line, separated by four spaces, each with its size.
            DetailAttachments = string.Join("    ", d.Attachments.Select(a => $"{a.FileName} ({Format.Size(a.Size)})"));
        }
        catch (Exception ex)
        {
            DetailSubject = "This item could not be previewed";
            DetailBody = ex.Message;
            // The remaining fields are blanked so nothing from the previously shown item stays
            // visible.
            DetailDate = DetailCc = DetailTo = DetailFrom = DetailAttachments = "";
        }
        // Reached after success and after a failure, but not after the early return for a stale
        // item.
        HasDetail = true;
    }

    // ---------- save location & the conversion itself ----------

    [ObservableProperty, NotifyPropertyChangedFor(nameof(SourceName))]
    [NotifyPropertyChangedFor(nameof(HasSource))]
    [NotifyCanExecuteChangedFor(nameof(ScanCommand))]
    private string? _sourcePath;

    /// <summary>
    /// Size and format text set by SetSource. Left empty when probing the file failed.
    /// </summary>
    [ObservableProperty] private string _sourceInfo = "";
    [ObservableProperty] private string? _fileError;

    [ObservableProperty] private string _outputFolder = "";
    [ObservableProperty] private string _outputName = "";
    [ObservableProperty] private bool _includeHiddenItems;
    [ObservableProperty] private string? _saveError;

    [ObservableProperty] private double _workProgress;
    [ObservableProperty] private string _workStatus = "";
    [ObservableProperty] private string _workDetail = "";
    [ObservableProperty] private string _workTimes = "";
    /// <summary>
    /// The last completed save. BuildReport and OpenOutputFolder read it.
    /// </summary>
    [ObservableProperty] private ConversionResult? _result;

    /// <summary>
    /// Replaced with a newly started watch at each save. OnProgress measures elapsed time and
    /// remaining time from it.
    /// </summary>
    private Stopwatch _clock = new();

    /// <summary>
    /// The .pst extension is added unless already present in any case: "Mail" becomes "Mail.pst",
    /// while "Mail.PST" is kept as is.
    /// </summary>
    public string OutputPath => Path.Combine(OutputFolder, OutputName.EndsWith(".pst", StringComparison.OrdinalIgnoreCase) ? OutputName : OutputName + ".pst");

    [RelayCommand]
    private void GoToSave()
    {
        // Coming from the preview, or with no name yet, a fresh name is suggested.
        if (string.IsNullOrWhiteSpace(OutputName) || Step == WizardStep.Preview)
            OutputName = SuggestOutputName();
        // Re-reads the trial counter, so the save screen shows the saves actually left.
        RefreshDemo();
        Step = WizardStep.Save;
    }

    /// <summary>
    /// Turns "backup.ost" in Repair mode into "backup (repaired).pst". If that exists, it tries
    /// "backup (repaired) (2).pst", then (3), and so on, in the output folder.
    /// </summary>
    private string SuggestOutputName()
    {
        // Without a source, "Outlook" is used as the base name.
        string baseName = Path.GetFileNameWithoutExtension(SourcePath ?? "Outlook");
        string tag = CurrentTask == TaskKind.Repair ? " (repaired)" : "";
        string candidate = baseName + tag + ".pst";
        int n = 2;
        while (File.Exists(Path.Combine(OutputFolder, candidate)))
            candidate = $"{baseName}{tag} ({n++}).pst";
        return candidate;
    }

    /// <summary>
    /// Returns the first problem found as a message for SaveError, or null when the output can be
    /// written.
    /// </summary>
    private string? CheckOutput(string output)
    {
        if (!Directory.Exists(OutputFolder)) return "The output folder does not exist.";
        if (File.Exists(output)) return "A file with this name already exists. Choose another name.";
        try
        {
            // Full paths are compared case-insensitively, so the source cannot be chosen as the
            // output under a different spelling.
            if (string.Equals(Path.GetFullPath(output), Path.GetFullPath(SourcePath!), StringComparison.OrdinalIgnoreCase))
                return "The output must be a new file, not the source file.";
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or IOException) { return "The file name is not valid. Use letters, numbers and spaces."; }
        try
        {
            // The source file's size serves as the space estimate. If the drive or the size cannot
            // be read, the check is skipped rather than blocking the save.
            var drive = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(output))!);
            long size = new FileInfo(SourcePath!).Length;
            if (drive.AvailableFreeSpace < size) return $"Not enough free space on {drive.Name}: about {Format.Size(size)} is needed.";
        }
        catch (Exception ex) when (ex is IOException or ArgumentException or UnauthorizedAccessException) { }
        return null;
    }

    /// <summary>
    /// Bound to the Start button. NotifyDemoChanged re-evaluates it whenever the license or the
    /// counter changes.
    /// </summary>
    private bool CanStart() => !DemoUsedUp;

    [RelayCommand(CanExecute = nameof(CanStart))]
    private async Task StartAsync()
    {
        SaveError = null;
        // Without an open session there is nothing to save, so the wizard returns to file
        // selection.
        if (_session == null) { Step = WizardStep.SelectFile; return; }
        // Checked again here: the allowance may have been used up since this window opened, for
        // example from a second copy of the app. Saving must never bypass that.
        RefreshDemo();
        // A demo with no saves left stops here without starting work or showing an error.
        if (DemoUsedUp) return;

        string output = OutputPath;
        // A problem with the output path keeps the user on the save screen with the message.
        SaveError = CheckOutput(output);
        if (SaveError != null) return;

        Step = WizardStep.Working;
        WorkProgress = 0;
        WorkStatus = "Preparing…";
        WorkDetail = WorkTimes = "";
        // A fresh token. Cancel during the save stops only this operation.
        CancellationToken ct = NewOperation();
        _clock = Stopwatch.StartNew();

        // The license decides how many items of each folder are saved.
        bool isDemo = IsDemo;
        // Read on the UI thread before the work starts, so a license change mid-save does not
        // alter this run.
        int? limit = License.ItemLimitPerFolder;
        // Values are captured into locals so the background work does not read view-model
        // properties that may change meanwhile.
        var session = _session;
        bool includeHidden = IncludeHiddenItems;
        var progress = new Progress<ConversionProgress>(OnProgress);
        try
        {
            // A session with no RepairSource was opened by the normal reader and goes through
            // PstConverter. One opened by the repair engine goes through PstRepairer, whose
            // Conversion part is kept.
            Result = await Task.Run(() => session.RepairSource is null
                    ? PstConverter.Convert(session.File, output,
                        new ConversionOptions { MaxItemsPerFolder = limit, IncludeAssociatedItems = includeHidden }, progress, ct)
                    : PstRepairer.Repair(session.RepairSource, output,
                        new RepairOptions { MaxItemsPerFolder = limit, IncludeAssociatedItems = includeHidden }, progress, ct).Conversion, ct);
            // Uses the demo state captured before the save, and only after the save completed.
            if (isDemo) RecordDemoSave();
            ShowResult(Result);
            Step = WizardStep.Done;
        }
        catch (OperationCanceledException)
        {
            SaveError = "Stopped. No output file was kept.";
            Step = WizardStep.Save;
        }
        catch (Exception ex)
        {
            SaveError = "Something went wrong: " + ex.Message;
            Step = WizardStep.Save;
        }
    }

    /// <summary>
    /// Maps an engine progress report onto the working screen's status, bar and time texts.
    /// </summary>
    private void OnProgress(ConversionProgress p)
    {
        WorkDetail = p.Folder != null ? "Folder: " + p.Folder : "";
        // Only the Copying and Recovering stages with a known total move the bar. Other stages
        // update only the status text.
        if (p.ItemsTotal <= 0 || p.Stage is not ("Copying" or "Recovering"))
        {
            WorkStatus = p.Stage + "…";
            return;
        }
        // Clamped at 100 in case ItemsDone runs past ItemsTotal.
        WorkProgress = Math.Min(100.0, 100.0 * p.ItemsDone / p.ItemsTotal);
        WorkStatus = $"{(p.Stage == "Recovering" ? "Recovering" : "Saving")} item {p.ItemsDone:N0} of {p.ItemsTotal:N0}";

        TimeSpan elapsed = _clock.Elapsed;
        string remaining = "";
        // No estimate until 20 items are done or once finished. For example, 30 seconds for 100 of
        // 400 items gives 0.3 s per item × 300 = 90 seconds left.
        if (p.ItemsDone > 20 && p.ItemsDone < p.ItemsTotal)
        {
            var left = TimeSpan.FromSeconds(elapsed.TotalSeconds / p.ItemsDone * (p.ItemsTotal - p.ItemsDone));
            remaining = " · about " + Format.Duration(left) + " left";
        }
        WorkTimes = $"Elapsed {Format.Duration(elapsed)}{remaining} · {Format.Size(p.BytesWritten)} written";
    }

    /// <summary>
    /// Builds the completion text. Each optional line appears only when its count is above zero.
    /// </summary>
    private void ShowResult(ConversionResult r)
    {
        ResultTitle = CurrentTask == TaskKind.Convert ? "Conversion complete" : "Repair complete";
        var text = new System.Text.StringBuilder();
        text.AppendLine($"{Format.Plural(r.Items, "item")} saved in {Format.Plural(r.Folders, "folder")}, with {Format.Plural(r.Attachments, "attachment")}.");
        if (r.OrphanItems > 0)
            text.AppendLine($"{Format.Plural(r.OrphanItems, "item")} without a folder {Format.Were(r.OrphanItems)} put in \"Lost and Found\".");
        if (r.DeletedItemsRecovered > 0)
            text.AppendLine($"{Format.Plural(r.DeletedItemsRecovered, "deleted item")} {Format.Were(r.DeletedItemsRecovered)} recovered into \"Recovered Deleted Items\".");
        if (r.FailedItems > 0)
            text.AppendLine($"{Format.Plural(r.FailedItems, "item")} {Format.Were(r.FailedItems)} too damaged to read and {Format.Were(r.FailedItems)} left out.");
        if (r.DamagedAttachments > 0)
            text.AppendLine($"{Format.Plural(r.DamagedAttachments, "damaged attachment")} {Format.Were(r.DamagedAttachments)} left out.");
        text.AppendLine($"Time taken: {Format.Duration(r.Elapsed)}.");
        ResultText = text.ToString().TrimEnd();
        // The demo notice shows only when the item limit actually skipped items. Buying a license
        // later hides it through OnLicenseChanged.
        ResultLimited = r.SkippedByLimit > 0;
        ResultLimitText = $"Free demo: {Format.Plural(r.SkippedByLimit, "more item")} {Format.Were(r.SkippedByLimit)} not saved. {FreeSavesText} Buy the full version to save everything.";
    }

    [ObservableProperty] private string _resultTitle = "";
    [ObservableProperty] private string _resultText = "";
    [ObservableProperty] private bool _resultLimited;
    [ObservableProperty] private string _resultLimitText = "";

    [RelayCommand]
    private void OpenOutputFolder()
    {
        // Does nothing until a save has produced a result.
        if (Result != null) Shell.ShowInExplorer(Result.OutputPath);
    }

    /// <summary>What the engine did to the source file - for support.</summary>
    public string BuildReport()
    {
        var sb = new System.Text.StringBuilder();
        // Uses the local time at which the report is built, not the time of the save.
        sb.AppendLine($"{Brand.ProductName} report  {DateTime.Now:yyyy-MM-dd HH:mm}");
        sb.AppendLine($"Task:   {TaskTitle}");
        sb.AppendLine($"Source: {SourcePath}");
        // Read once into a local, so the whole block reports the same result.
        ConversionResult? r = Result;
        if (r is not null)
        {
            sb.AppendLine($"Output: {r.OutputPath}");
            sb.AppendLine();
            sb.AppendLine(ResultText);
            if (r.Warnings.Count > 0)
            {
                sb.AppendLine();
                sb.AppendLine("Details:");
                foreach (string w in r.Warnings) sb.AppendLine("  - " + w);
            }
        }
        HealthReport? h = _session?.Health;
        // Problems is null-checked as well as the report, and only a non-empty list gets a
        // section.
        if (h is not null && h.Problems is { Count: > 0 })
        {
            sb.AppendLine();
            sb.AppendLine("Problems found in the source file:");
            // At most 200 problems are listed, keeping the report a readable size for badly
            // damaged files.
            foreach (string p in h.Problems.Take(200)) sb.AppendLine("  - " + p);
        }
        return sb.ToString();
    }
}
