/*
 * Hosts the retro firmware setup screen as a WinForms control. The constructor resolves the stored
 * font preference, builds the AmiCanvas with its paint, input and disposal handlers, and loads CRT
 * settings. OnLoad defers the first load: it tries to resume a scheduled live-discovery return,
 * and otherwise LoadSnapshot builds the presentation model from an export or native sources and
 * attaches it. Live discovery schedules a collector boot and records return state, which a later
 * start imports. The pending change sets, journals, backends and restart counters live here for
 * the apply methods to use.
 */
using RENDAREN.UI.WinForms.Fonts;
using System.ComponentModel;
using System.Security.Cryptography;
using RENDAREN.Cli;
using RENDAREN.Firmware.Core.Hii;
using RENDAREN.Firmware.Core.Hii.Setup;
using RENDAREN.Firmware.Core.Images;
using RENDAREN.Firmware.Core.Machine;
using RENDAREN.Firmware.Core.Sources;
using RENDAREN.Theming;
using RENDAREN.UI.WinForms;
using Path = System.IO.Path;
namespace RENDAREN.Firmware;
public sealed partial class RetroSetupView : UserControl, IPaletteAware
{
    private readonly string? _initialSource;
    /// <summary>
    /// Stores the result of the product policy for the requested flag, not the raw argument.
    /// </summary>
    private readonly bool _enableWrites;
    private readonly bool _enablePrebootTestbed;
    private readonly bool _diagnosticsMode;
    /// <summary>
    /// _font and _fontFace are owned as a pair. They are replaced together and disposed together
    /// when the canvas is disposed.
    /// </summary>
    private Font _font;
    private RendarenFontFace _fontFace;
    private string _fontId;
    private float _fontSize;
    private RetroFontLayout.Group _fontGroup;
    /// <summary>
    /// Null until an automatic size is chosen, and reset to null whenever a fixed font or a new
    /// group is set.
    /// </summary>
    private RetroFontLayout.Selection _fontSelection;
    /// <summary>
    /// The viewport the current automatic selection was made for. Empty forces a new selection.
    /// </summary>
    private Size _fontViewport;
    public void ApplyPalette(ThemePalette palette)
    {
        // If building colors from the palette throws ArgumentException, it is retried with
        // FirmwareSetup removed. Colors then come from the rest of the palette instead of the
        // exception escaping.
        ReducedEffects = palette.ClassicRendering;
        try
        {
            Colors = RetroSetupColors.FromPalette(palette);
        }
        catch (ArgumentException)
        {
            Colors = RetroSetupColors.FromPalette(palette with
            {
                FirmwareSetup = null
            });
        }
    }

    /// <summary>
    /// When set, LoadSnapshot skips native source discovery and the default Windows backends, and
    /// Apply writes variables through it.
    /// </summary>
    internal IUefiVariableAccess? Runtime { get; set; }

    public IUefiBootManagerMutation? BootManagerMutation { get; set; }

    private bool bootManagerWritesEnabled;

    public bool BootManagerWritesEnabled
    {
        get => bootManagerWritesEnabled;
        // The stored value is whatever the product policy returns for the request.
        set => bootManagerWritesEnabled = FirmwareProductPolicy.AllowMutation(value);
    }

    /// <summary>
    /// True only when writes, boot-manager writes and the preboot testbed are all off. MayWrite
    /// does not look at the testbed flag, so a non-read-only view can still refuse writes.
    /// </summary>
    public bool IsReadOnly => !_enableWrites && !BootManagerWritesEnabled && !_enablePrebootTestbed;
    internal IHiiNameValueBackend? NameValueBackend { get; set; }
    internal IHiiBufferBackend? BufferBackend { get; set; }
    public string? CollectorEfiPath { get; set; }

    public bool ReducedEffects
    {
        get => _reducedEffects;
        set
        {
            // An equal assignment returns early, avoiding a needless CRT frame rebuild and
            // repaint.
            if (_reducedEffects == value)
            {
                return;
            }

            _reducedEffects = value;
            _crtFrameDirty = true;
            _canvas.Invalidate();
        }
    }

    private bool _reducedEffects;
    private RetroSetupColors _colors = RetroSetupColors.Default;
    private bool _automaticFont = true;
    private readonly AmiCanvas _canvas;
    private SetupSnapshot? _snapshot;
    private SetupPresentationModel _model;
    private SetupNavigation _navigation;
    private RetroPopup? _popup;
    /// <summary>
    /// The three pending sets are cleared together on a fresh load and discarded per setting by the
    /// apply methods. PendingCount sums them.
    /// </summary>
    private readonly SettingChangeSet _changes = new();
    private readonly TextSettingChangeSet _textChanges = new();
    private readonly OrderedListSettingChangeSet _orderedListChanges = new();
    /// <summary>
    /// Each write path has its own journal with its own default path. All are settable, so another
    /// journal instance can be substituted.
    /// </summary>
    internal FirmwareWriteJournal Journal { get; set; } = new(FirmwareWriteJournal.DefaultPath);
    internal HiiNameValueWriteJournal NameValueJournal { get; set; } = new(HiiNameValueWriteJournal.DefaultPath);
    internal HiiNameValueTextWriteJournal NameValueTextJournal { get; set; } = new(HiiNameValueTextWriteJournal.DefaultPath);
    internal HiiNameValueOrderedListWriteJournal NameValueOrderedListJournal { get; set; } = new(HiiNameValueOrderedListWriteJournal.DefaultPath);
    internal HiiBufferWriteJournal BufferJournal { get; set; } = new(HiiBufferWriteJournal.DefaultPath);
    /// <summary>
    /// Live discovery calls the scheduler, collector and return-state store only through these
    /// delegates. They default to the Windows scheduler and the return-state store.
    /// </summary>
    internal Func<CollectorBootScheduleRequest, CollectorBootScheduleResult> CollectorBootScheduler { get; set; }
        = WindowsCollectorBootScheduler.Schedule;
    internal Func<string, CollectorCaptureResult> CollectorResultCollector { get; set; }
        = WindowsCollectorBootScheduler.CollectLatest;
    internal Func<CollectorDiscoveryReturnState?> CollectorReturnStateReader { get; set; }
        = () => CollectorDiscoveryReturnStateStore.TryRead();
    internal Action<CollectorDiscoveryReturnState> CollectorReturnStateWriter { get; set; }
        = state => CollectorDiscoveryReturnStateStore.Remember(state);
    internal Action CollectorReturnStateClearer { get; set; }
        = () => CollectorDiscoveryReturnStateStore.Clear();
    /// <summary>
    /// Only ever set to true and incremented in the code shown, so restart status accumulates over
    /// the control's lifetime.
    /// </summary>
    private bool _restartRequired;
    private int _restartRequiredChanges;
    private string? _preparedPrebootPlanPath;
    private string? _preparedPrebootBinaryPath;
    private bool _prebootScheduled;
    private ushort? _prebootBootNumber;
    private CollectorDiscoveryReturnState? _collectorReturnState;
    private string? _collectorReturnMessage;

    private bool _loaded;
    private const int ScreenColumns = 100;
    private const int ScreenRows = 34;
    private const int ListTop = 6;
    private const int ListRows = 17;
    private const int GlyphPadding = 4;
    /// <summary>
    /// Cache of rendered glyph bitmaps keyed by character plus four integers and two floats. It is
    /// emptied through ClearGlyphs on font change and disposal.
    /// </summary>
    private readonly Dictionary<(char, int, int, int, int, float, float), Bitmap> _glyphs = [];
    private CrtFilterOptions _crt;
    private Bitmap? _crtFrame;
    private CrtFrameOptions _crtFrameOptions;
    /// <summary>
    /// Starts dirty so the first paint builds the CRT frame.
    /// </summary>
    private bool _crtFrameDirty = true;
    public RetroSetupView(string? initialSource = null, bool enableWrites = false,
        bool enablePrebootTestbed = false, bool diagnosticsMode = true)
    {
        _initialSource = initialSource;
        _enableWrites = FirmwareProductPolicy.AllowMutation(enableWrites);
        _enablePrebootTestbed = FirmwareProductPolicy.AllowMutation(enablePrebootTestbed);
        _diagnosticsMode = diagnosticsMode;
        BackColor = _colors.Screen;
        // With nothing stored, this defaults to the "IBM VGA" group at 12.
        var storedSelection = RendarenFontPreferences.Load(
            "retro-viewer", new RendarenFontPreference("group:IBM VGA", 12f));
        // "group:IBM VGA" yields "IBM VGA" by dropping the six-character prefix. A plain font id
        // maps to that font's design family, and an unknown id falls back to "IBM VGA".
        var groupName = storedSelection.Id.StartsWith("group:", StringComparison.Ordinal)
            ? storedSelection.Id[6..]
            : DisplayFonts.Choices.FirstOrDefault(f => f.Id == storedSelection.Id)?.DesignFamily
              ?? "IBM VGA";
        // An unknown stored group falls back to "IBM VGA". Single throws if the catalog has no
        // such group.
        _fontGroup = FontGroups.Value.FirstOrDefault(g => g.Name == groupName)
                     ?? FontGroups.Value.Single(g => g.Name == "IBM VGA");
        _fontId = _fontGroup.Preview.Id;
        _fontFace = DisplayFonts.Open(_fontId);
        // Starts with the group's preview at its native pixel height. _automaticFont is true and
        // _fontSelection null, so EnsureAdaptiveFont picks a size for the first real viewport.
        _font = _fontFace.CreateFont(_fontGroup.Preview.PixelHeight,
            FontStyle.Regular, GraphicsUnit.Pixel);
        _fontSize = _font.SizeInPoints;
        _canvas = new AmiCanvas { Dock = DockStyle.Fill, TabStop = true, Screen = BuildTextScreen };
        _canvas.Paint += PaintSetup;
        // Every invalidation marks the CRT frame dirty. Setters that only call Invalidate, such as
        // Colors and Crt, therefore still force a frame rebuild.
        _canvas.Invalidated += delegate
        {
            _crtFrameDirty = true;
        };
        // Frees the frame bitmap, cached glyphs and the font before its face when the canvas goes
        // away.
        _canvas.Disposed += delegate
        {
            _crtFrame?.Dispose();
            _crtFrame = null;
            ClearGlyphs();
            _font.Dispose();
            _fontFace.Dispose();
        };
        _canvas.MouseDown += CanvasMouseDown;
        Controls.Add(_canvas);
        _canvas.KeyPress += HandleKeyPress;
        _crt = CrtSettings.Load();
        _canvas.MouseUp += (_, e) =>
        {
            if (e.Button == MouseButtons.Right) ShowCrtMenu(e.Location);
        };
    }

    public CrtFilterOptions Crt
    {
        get => _crt;
        // Each change is persisted immediately, then repainted.
        set { _crt = value; CrtSettings.Save(value); _canvas.Invalidate(); }
    }

    /// <summary>
    /// Builds a fresh context menu on every right-click. Checked states and preset option values
    /// are captured when the menu is built.
    /// </summary>
    private void ShowCrtMenu(Point location)
    {
        var menu = new ContextMenuStrip();
        menu.Items.Add(Strings.RetroSetupView_Font, null, (_, _) => ShowFontPopup());
        menu.Items.Add(new ToolStripSeparator());
        var crtMenu = new ToolStripMenuItem(Strings.RetroSetupView_Crt);
        // ____ START: Crt Presets
        AddCrtItem(Strings.RetroSetupView_CrtOff, null);
        crtMenu.DropDownItems.Add(new ToolStripSeparator());
        AddCrtItem(Strings.RetroSetupView_CrtApertureGrille, CrtMode.ColorApertureGrille);
        AddCrtItem(Strings.RetroSetupView_CrtGreen, CrtMode.GreenPhosphor);
        AddCrtItem(Strings.RetroSetupView_CrtAmber, CrtMode.AmberPhosphor);
        AddCrtItem(Strings.RetroSetupView_CrtComposite, CrtMode.CompositeNtsc);
        AddCrtItem(Strings.RetroSetupView_CrtC64, CrtMode.C64Color);
        AddCrtItem(Strings.RetroSetupView_CrtGameBoy, CrtMode.GameBoy);
        AddCrtItem(Strings.RetroSetupView_CrtArcade, CrtMode.ArcadeDotMatrix);
        AddCrtItem(Strings.RetroSetupView_CrtVga, CrtMode.VgaTextMode);
        crtMenu.DropDownItems.Add(new ToolStripSeparator());
        // ____ END: Crt Presets

        var defaults = new CrtFilterOptions(); 

        AddCrtToggle(Strings.RetroSetupView_CrtScanlines, o => o.ScanlineIntensity > 0,
            (o, on) => { o.ScanlineIntensity = on ? defaults.ScanlineIntensity : 0f; });

        AddCrtToggle(Strings.RetroSetupView_CrtNoise, o => o.EnableRgbNoise,
            (o, on) => o.EnableRgbNoise = on);

        AddCrtToggle(Strings.RetroSetupView_CrtBloom, o => o.BloomIntensity > 0,
            (o, on) => { o.BloomIntensity = on ? defaults.BloomIntensity : 0f; });

        AddCrtToggle(Strings.RetroSetupView_CrtCurvature, o => o.EnableCurvature,
            (o, on) => o.EnableCurvature = on);
        menu.Items.Add(crtMenu);
        // Disposal is queued with BeginInvoke so the menu is not disposed while its own Closed
        // event is still running. Focus returns to the canvas for keyboard input.
        menu.Closed += (_, _) =>
        {
            _canvas.Focus();
            BeginInvoke(new Action(menu.Dispose));
        };
        menu.Show(_canvas, location);

        void AddCrtItem(string text, CrtMode? mode)
        {
            // Presets keep the current options and change only the mode. "Off" resets everything
            // to a fresh default options object.
            var opt = mode.HasValue ? Crt.WithMode(mode.Value) : new CrtFilterOptions();
            crtMenu.DropDownItems.Add(
                text: text,
                image: null,
                onClick: (_, _) => Crt = opt);
        }

        void AddCrtToggle(string text, Func<CrtFilterOptions, bool> isOn,
            Action<CrtFilterOptions, bool> apply)
        {
            var item  = new ToolStripMenuItem(text) { Checked = isOn(Crt) };
            item.Click += (_, _) =>
            {
                // Assigning back through Crt persists the toggled options and repaints.
                var next = Crt;
            apply(next, !isOn(next));
            Crt = next;
            };
            crtMenu.DropDownItems.Add(item);
        }
    }
    public RetroSetupColors Colors
    {
        get => _colors;
        set
        {
            // Null falls back to the default colors, and BackColor follows the screen color.
            _colors = value ?? RetroSetupColors.Default;
            BackColor = _colors.Screen;

            _canvas.Invalidate();
        }
    }
    public event EventHandler? ExitRequested;
    public event EventHandler? FirmwareFileRequested;
    // Replaces the current setup view with another exported firmware snapshot. Intended for
    // embedding the viewer as a UserControl; the whole UI (rendering, inputs, labels) is the
    // current snapshot's data, so loading a new one swaps exactly that.
    public void LoadSource(string? source) => LoadSnapshot(source);
    public string? OfflineHiiPath { get; set; }
    internal SettingChangeSet Changes => _changes;
    internal TextSettingChangeSet TextChanges => _textChanges;
    internal OrderedListSettingChangeSet OrderedListChanges => _orderedListChanges;
    private int PendingCount => _changes.Count + _textChanges.Count + _orderedListChanges.Count;

    /// <summary>
    /// A prepared preboot plan counts only while its binary still exists on disk.
    /// </summary>
    private bool HasPreparedPrebootPlan =>
        _preparedPrebootBinaryPath is not null && System.IO.File.Exists(_preparedPrebootBinaryPath);

    // Railway: load failures are a value the owner inspects or an explicit modal, never guesswork inside UI construction.
    internal string? LoadError { get; private set; }

    protected override void OnLoad(EventArgs e)
    {
        base.OnLoad(e);
        // Runs once per instance and never in the designer.
        if (_loaded || DesignMode || LicenseManager.UsageMode == LicenseUsageMode.Designtime)
        {
            return;
        }

        _loaded = true;
        // Through the UI thread's context: a terminal session creates no window handle to BeginInvoke on.
        (SynchronizationContext.Current ?? new WindowsFormsSynchronizationContext()).Post(_ =>
        {
            if (IsDisposed)
            {
                return;
            }

            // A pending collector return takes priority over the normal load. A false result falls
            // through to LoadSnapshot.
            if (!IsReadOnly && TryResumeLiveDiscovery())
            {
                // Session return is part of the viewer loop, not a separate tool.
                _canvas.Focus();
                return;
            }

            // Live discovery is a product path; arbitrary snapshot/mock data is only
            // used when the caller explicitly asked for a source.
            LoadSnapshot(_initialSource, quiet: _initialSource is null);
            _canvas.Focus();
        }, null);
    }

    // Snapshot -> UI, and on a bad file the owner sees a dialog rather than an exception thrown into WinForms.
    private void LoadSnapshot(string? source, bool quiet = false, bool resetPendingChanges = true)
    {
        // Pending changes are cleared before loading is attempted, so they are gone even if the
        // load then fails.
        if (resetPendingChanges) { _changes.Clear(); _textChanges.Clear(); _orderedListChanges.Clear(); }
        try
        {
            // Loading can take a noticeable moment; the wait cursor acknowledges it, and the
            // finally below gives it back on every exit path.
            Cursor = Cursors.WaitCursor;
            string? explicitPath;
            try
            {
                // A missing default export becomes null only when no source was given, no Runtime
                // is injected and the OS is Windows. That path falls through to native discovery.
                // Otherwise the exception reaches the outer catch.
                explicitPath = SetupSnapshotLoader.ResolveExportPath(source);
            }
            catch (FileNotFoundException) when (string.IsNullOrWhiteSpace(source) && Runtime is null
                && OperatingSystem.IsWindows())
            {
                explicitPath = null;
            }
            FirmwareSourceSnapshot? nativeSources = Runtime is null && OperatingSystem.IsWindows()
                ? FirmwareSourceDiscovery.Capture()
                : null;
            // With no explicit export but native sources captured, the model is built straight
            // from those sources. Backend setup, OEM mapping and the source cache are skipped.
            if (explicitPath is null && nativeSources is not null)
            {
                var snapshot = SetupSnapshotLoader.FromSources(nativeSources);
                LoadError = null;
                Attach(snapshot, SetupPresentationModelBuilder.Build(snapshot, _diagnosticsMode));
                return;
            }
            // ??= keeps a backend that was set earlier, so the Windows default is created at most
            // once.
            NameValueBackend ??= Runtime is null && OperatingSystem.IsWindows()
                ? RENDAREN.Firmware.Windows.WindowsHiiNameValueBackendFactory.CreateDefault()
                : null;
            // An OEM mapping is created only for an explicit export with no buffer backend, no
            // Runtime, a name/value backend and Windows. It also receives the WMI part of the
            // native sources when present.
            var mappedBackend = explicitPath is not null && BufferBackend is null && Runtime is null
                && NameValueBackend is not null && OperatingSystem.IsWindows()
                ? OemSetupMapping.Create(explicitPath, NameValueBackend, nativeSources?.Wmi)
                : null;
            var loaded = SetupSnapshotLoader.Load(source, _enableWrites, Runtime, Journal, NameValueBackend,
                NameValueJournal, NameValueTextJournal, NameValueOrderedListJournal, BufferBackend,
                BufferJournal, BootManagerMutation, BootManagerWritesEnabled, OfflineHiiPath,
                mappedBackend, nativeSources);
            LoadError = null;
            Attach(loaded, SetupPresentationModelBuilder.Build(loaded, _diagnosticsMode));
            try
            {
                // Remember where this snapshot came from so discovering it again skips
                // re-exporting.
                SetupSourceCache.Remember(loaded.ExportPath, offlineExportPath: loaded.OfflineExportPath);
            }
            catch (Exception cachError) when (cachError is IOException or UnauthorizedAccessException)
            {
                // An unwritable cache directory costs re-export time, nothing more.
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException
                 or FormatException or ArgumentException or NotSupportedException)
        {
            // Quiet mode suppresses only the dialog, plus a missing-file message. For example,
            // OnLoad with no source and no export leaves LoadError null, while a corrupt export
            // still records its message.
            LoadError = quiet && ex is FileNotFoundException ? null : ex.Message;
            if (!quiet)
            {
                RendarenMessageBox.Show(this, ex.Message, Strings.RetroSetupForm_RendarenSetupUtility,
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
        finally
        {
            Cursor = Cursors.Default;
            _canvas.Invalidate();
        }
    }
    private void OpenSnapshot()
    {
        using var dialog = new FolderBrowserDialog
        {
            Description = Strings.RetroSetupView_OpenSnapshot,
            UseDescriptionForTitle = true
        };
        if (dialog.ShowDialog(this) == DialogResult.OK)
        {
            // The chosen folder path is the source, so the loader resolves the export inside the
            // directory.
            LoadSnapshot(dialog.SelectedPath);
        }
    }

    // A scheduled collector returns to the same firmware page. Refusing a pending
    // result because one source turned red would make a product feature disappear.
    private bool TryResumeLiveDiscovery()
    {
        // Returning true means the return was handled and the caller must not load a snapshot
        // itself.
        if (IsReadOnly)
        {
            return false;
        }

        CollectorDiscoveryReturnState? state;
        try
        {
            state = CollectorReturnStateReader();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException)
        {
            LoadError = ex.Message;
            return false;
        }
        // No stored state means no pending collector return.
        if (state is null)
        {
            return false;
        }

        _collectorReturnState = state;
        var captureDirectory = CollectorDiscoveryReturnStateStore.GetCaptureDirectory(state);
        try
        {
            CollectorCaptureResult? capture = CollectorResultCollector(captureDirectory);
            // The collector has produced nothing yet. The screen shows a waiting message with the
            // boot number, keeps the state and loads no snapshot.
            if (capture is null)
            {
                _collectorReturnMessage = string.Format(
                    Strings.RetroSetupView_LiveDiscoveryWaiting, state.BootNumber);
                _canvas.Invalidate();
                return true;
            }
            if (!capture.Complete || capture.ExportPath is null)
            {
                // A failed handoff must not block the last known good screen or
                // trap the owner in a boot loop.
                CollectorReturnStateClearer();
                _collectorReturnState = null;
                LoadError = string.Format(Strings.RetroSetupView_LiveDiscoveryImportFailed,
                    string.IsNullOrWhiteSpace(capture.Status) ? "unknown" : capture.Status);
                _collectorReturnMessage = LoadError;
                _canvas.Invalidate();
                return false;
            }

            // The marker is cleared before the import. A failing export therefore shows its load
            // error instead of being retried on every start.
            CollectorReturnStateClearer();
            _collectorReturnState = null;
            _collectorReturnMessage = null;
            LoadSnapshot(capture.ExportPath);
            // The success popup appears only when LoadSnapshot recorded no error.
            if (LoadError is null)
            {
                _popup = Message(Strings.RetroSetupView_LiveDiscoveryImported,
                    string.Format(Strings.RetroSetupView_LiveDiscoveryImportedDetail,
                        capture.OutputDirectory));
            }
            _canvas.Invalidate();
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
                                      or InvalidDataException or PlatformNotSupportedException)
        {
            // Keep the pending marker. Missing or locked capture artifacts can be
            // temporary; losing the return path would be the more damaging error.
            _collectorReturnMessage = ex.Message;
            LoadError = null;
            _canvas.Invalidate();
            return true;
        }
    }

    private RetroPopup LiveDiscoveryPopup()
    {
        if (IsReadOnly)
        {
            return ReadOnlyNotice();
        }

        var collector = ResolveCollectorBinary();
        var notes = new List<string>
        {
            Strings.RetroSetupView_LiveDiscoveryReadOnly,
            Strings.RetroSetupView_LiveDiscoveryBootNext,
            Strings.RetroSetupView_LiveDiscoveryAutoImport
        };
        if (collector is null)
        {
            notes.Add(Strings.RetroSetupView_LiveDiscoveryCollectorMissing);
        }

        var options = new List<string>();
        var actions = new List<Action>();
        // options and actions stay index-aligned because Confirm runs actions[choice]. With a
        // collector this gives [Prepare, Cancel]; without one, only [Cancel].
        if (collector is not null)
        {
            options.Add(Strings.RetroSetupView_PrepareBootNext);
            actions.Add(() => ScheduleLiveDiscovery(collector));
        }
        options.Add(Strings.RetroSetupForm_Cancel);
        actions.Add(() => { });
        return new RetroPopup
        {
            Title = Strings.RetroSetupView_LiveDiscoveryTitle,
            Lines = notes,
            Options = options,
            Selected = options.Count - 1,
            Confirm = choice => actions[choice]()
        };
    }

    private void ScheduleLiveDiscovery(string collectorPath)
    {
        if (IsReadOnly)
        {
            _popup = ReadOnlyNotice();
            return;
        }

        try
        {
            // Not inside the write-ceremony journal: the variables touched are one
            // BootNext, one reserved Boot#### and a one-shot OsIndications bit.
            // Collector output remains diagnostics, not durable firmware configuration.
            var result = CollectorBootScheduler(new CollectorBootScheduleRequest(collectorPath));
            // Return state is recorded only after scheduling succeeded, using the boot number the
            // scheduler returned.
            var returnState = CollectorDiscoveryReturnStateStore.Create(result.BootNumber);
            CollectorReturnStateWriter(returnState);
            _collectorReturnState = returnState;
            _collectorReturnMessage = string.Format(
                Strings.RetroSetupView_LiveDiscoveryScheduled, result.BootNumber);
            _popup = Message(Strings.RetroSetupView_LiveDiscoveryPrepared,
                string.Format(Strings.RetroSetupView_LiveDiscoveryPreparedLine, result.BootNumber),
                Strings.RetroSetupView_LiveDiscoveryReturnHint);
            _popup.Options = [Strings.RetroSetupForm_Continue];
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or InvalidOperationException
                                      or UnauthorizedAccessException or PlatformNotSupportedException)
        {
            _popup = Message(Strings.RetroSetupView_LiveDiscoveryTitle, ex.Message);
        }
    }

    /// <summary>
    /// The first existing file wins. The order is the explicit CollectorEfiPath, then beside the
    /// current export, then under the application directory, then under the current directory. A
    /// relative CollectorEfiPath is resolved against the current directory by GetFullPath.
    /// </summary>
    private string? ResolveCollectorBinary()
    {
        List<string> candidates = [];
        if (!string.IsNullOrWhiteSpace(CollectorEfiPath))
        {
            candidates.Add(CollectorEfiPath);
        }
        if (_snapshot is not null && !string.IsNullOrEmpty(_snapshot.ExportPath))
        {
            var directory = Path.GetDirectoryName(Path.GetFullPath(_snapshot.ExportPath));
            if (!string.IsNullOrWhiteSpace(directory))
            {
                candidates.Add(Path.Combine(directory, "RendarenHiiCollector.efi"));
            }
        }
        candidates.Add(Path.Combine(AppContext.BaseDirectory, "efi", "RendarenHiiCollector.efi"));
        candidates.Add(Path.Combine(AppContext.BaseDirectory, "RendarenHiiCollector.efi"));
        candidates.Add(Path.Combine(AppContext.BaseDirectory, "artifacts", "RendarenHiiCollector.efi"));
        candidates.Add(Path.Combine(Environment.CurrentDirectory, "efi", "RendarenHiiCollector.efi"));
        candidates.Add(Path.Combine(Environment.CurrentDirectory, "RendarenHiiCollector.efi"));
        candidates.Add(Path.Combine(Environment.CurrentDirectory, "artifacts", "RendarenHiiCollector.efi"));
        foreach (var candidate in candidates)
        {
            try
            {
                var fullPath = Path.GetFullPath(candidate);
                if (File.Exists(fullPath))
                {
                    return fullPath;
                }
            }
            catch (Exception ex) when (ex is ArgumentException or NotSupportedException)
            {
            }
        }
        return null;
    }
}
