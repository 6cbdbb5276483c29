/*
 * Builds and runs the host's main window. The constructor sets up three media players: quick sound
 * effects, background filler music and Quick Play. It also starts the timers that drive clock,
 * theme, idle screensaver, ad, mirror and progress updates, loads the saved rotation and history,
 * and shows the cached song catalog if there is one. Once the window has loaded, it opens the
 * stage window and starts watching the MP4 karaoke folder. New tracks arrive through a debounced
 * watcher, a 30-second poll and a guarded background scan. On closing, the host chooses whether to
 * keep or reset the rotation and show count, and the window stays open if any save fails.
 */
using System.Collections.Concurrent;
using System.ComponentModel;
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

namespace TordaLio;

public partial class MainWindow : Window
{
    private double _fillerStartFadeSeconds = 4d;
    private readonly DispatcherTimer reconnectTimer = new() { Interval = TimeSpan.FromMinutes(2) };
    /// <summary>
    /// Each store is bound to its own JSON file under AppDataFolder by field initializers, which
    /// run before the constructor body.
    /// </summary>
    private readonly SingerHistoryDeletions _historyDeletions = new(Path.Combine(AppDataFolder, "singer-history-deletions.json"));
    private readonly SingerSongArchive _singerSongArchive = new(Path.Combine(AppDataFolder, "singer-song-history.json"));
    private readonly SingerNameCorrections _singerNameCorrections = new(Path.Combine(AppDataFolder, "singer-name-corrections.json"));
    private readonly VolumeSettingsStore _volumeSettingsStore = new(Path.Combine(AppDataFolder, "volume-settings.json"));
    private readonly DispatcherTimer _volumeSaveTimer = new() { Interval = TimeSpan.FromMilliseconds(400) };
    private readonly DispatcherTimer _clockTimer = new();
    /// <summary>
    /// Polled every 100 ms for the auto-hide caption bar. It is started on Loaded and stopped in
    /// the first Closed handler.
    /// </summary>
    private readonly DispatcherTimer _captionMonitorTimer = new() { Interval = TimeSpan.FromMilliseconds(100) };
    private string _preferredTheme = "Metal";
    /// <summary>
    /// MinValue never equals today's date, so the first clock tick applies a theme right away.
    /// </summary>
    private DateTime _lastAutomaticThemeDate = DateTime.MinValue;
    private readonly DispatcherTimer _idleTimer = new();
    private readonly Dictionary<string, object> _metalThemeResources = new(StringComparer.Ordinal);
    private readonly DispatcherTimer _adRotationTimer = new();
    /// <summary>
    /// A 33 ms interval gives about 30 mirror CDG frames per second (1000 / 33 ≈ 30).
    /// </summary>
    private readonly DispatcherTimer _mirrorCdgTimer = new() { Interval = TimeSpan.FromMilliseconds(33) };
    private readonly DispatcherTimer _songProgressTimer = new() { Interval = TimeSpan.FromMilliseconds(250) };
    private readonly List<AdvertisementSlot> _adImages = [];
    private List<AdvertisementSlot> _adSlots = [];
    private AdvertisementSlot? _heldAd;
    private int _adFlipSeconds;
    /// <summary>
    /// Slot i of the path and name arrays pairs with QuickEffect i in _quickEffectButtons, so all
    /// three must keep their length of 20.
    /// </summary>
    private readonly string[] _quickEffectPaths = new string[20];
    private readonly string[] _quickEffectNames = new string[20];
    private Button[] _quickEffectButtons = [];
    private readonly MediaPlayer _quickEffectPlayer = new();
    private readonly MediaPlayer _fillerPlayer = new();
    private readonly MediaPlayer _quickPlayPlayer = new();
    /// <summary>
    /// Every 100 ms this timer feeds karaoke position to the filler handoff and fades filler out
    /// near the end of each track.
    /// </summary>
    private readonly DispatcherTimer _fillerTailTimer = new() { Interval = TimeSpan.FromMilliseconds(100) };
    /// <summary>
    /// Drives FillerFadeTimer_Tick every 50 ms while a volume fade is running.
    /// </summary>
    private readonly DispatcherTimer _fillerFadeTimer = new() { Interval = TimeSpan.FromMilliseconds(50) };
    private List<LocalMusicTrack> _fillerTracks = [];
    private List<LocalMusicTrack> _fillerShuffleOrder = [];
    private double _fillerVolumeStep = 0.02;
    private double _quickPlayVolume = 1d;
    private int _nextSingerTickerCount = 3;
    private double _tempoMultiplier = 1d;
    private IReadOnlyList<KaraokeHistoryEntry> _justKaraokeHistory = [];
    private readonly List<KaraokeHistoryEntry> _localPlaybackHistory = [];
    private readonly List<KaraokeHistoryEntry> _songsSungThisSession = [];
    private readonly List<Song> _songLibrary = [];
    private readonly List<ImportedSongData> _locallyImportedSongs = [];
    /// <summary>
    /// Keys ignore case, so "pat" and "Pat" share one playlist.
    /// </summary>
    private readonly Dictionary<string, List<SongAssignment>> _singerPlaylists = new(StringComparer.OrdinalIgnoreCase);
    private string _selectedSinger = "Pat";
    private bool _showAllSongs = true;
    /// <summary>
    /// The Tick handler stops this timer before refreshing, so each start gives one search refresh.
    /// </summary>
    private readonly DispatcherTimer _songSearchDelay = new() { Interval = TimeSpan.FromMilliseconds(160) };
    private readonly FastSongSearch _fastSongSearch = new();
    private readonly ConcurrentDictionary<string, HashSet<string>> _karaokeGraphicsByFolder = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Filled from the saved eligibility data during field initialization, so it is ready before
    /// any folder scan.
    /// </summary>
    private readonly ConcurrentDictionary<string, bool> _karaokeSearchEligibility = LoadSavedKaraokeEligibility();
    private ShowSession _showSession = new();
    /// <summary>
    /// Cancelled in MainWindow_Closing only after every save has succeeded.
    /// </summary>
    private readonly CancellationTokenSource _startupScanCancellation = new();
    /// <summary>
    /// The stage window runs on its own thread; it is null until MainWindow_Loaded opens it and
    /// again once it closes.
    /// </summary>
    private StagePlaybackHost? _stageWindow;
    private FillerMusicWindow? _fillerWindow;
    private FillerMusicWindow? _quickPlayWindow;
    private CdgRenderer? _mirrorCdgRenderer;
    private CancellationTokenSource? _songScanCancellation;
    private DispatcherTimer? _mp4KaraokeChangeTimer;
    private DispatcherTimer? _mp4KaraokePollTimer;
    private FileSystemWatcher? _mp4KaraokeWatcher;
    private bool _mp4KaraokeScanRunning;
    private Task<Dictionary<string, Song[]>>? _historySongLookupTask;
    private Dictionary<string, Song>? _historyPathLookup;
    private string[]? _historySearchPaths;
    private bool _historyImportInProgress;
    private string? _playbackHistoryReadError;
    private bool _playbackHistoryFromBackup;
    /// <summary>
    /// The singer and song on stage now; SavePendingSingerPerformance records and clears them.
    /// </summary>
    private string? _playingQueuedSinger;
    private SongAssignment? _playingQueuedAssignment;
    private bool _playingQueuedHasStarted;
    private bool _playingQueuedHistorySaved;
    private string? _currentlyPlayingSinger;
    private string? _tickerAnchorSinger;
    private string? _tickerLastCompletedSinger;
    private string? _lastTickerRotationSnapshot;
    private bool _nextSingerTickerEnabled;
    private bool _isReorderingSingers;
    private bool _isSeekingSongProgress;
    private bool _songPaused;
    private bool _rotationShutdownSaved;
    private bool _volumeSettingsReady;
    private int _playRequestVersion;
    private int _songSearchVersion;
    private int _playerKeyChange;
    private bool _quickEffectIsPlaying;
    private bool _quickPlayActive;
    private bool _fillerEnabled;
    private bool _fillerIsPlaying;
    private bool _fillerIsPaused;
    private bool _fillerMuted;
    private bool _fillerMutedForProgramAudio;
    private bool _fillerTrackLoaded;
    private bool _fillerHandoffActive;
    private double _fillerHandoffStartRemaining;
    private bool _fillerPreRollStartedForTrack;
    private bool _pauseFillerAfterFade;
    private bool _advanceFillerAfterProgramAudio;
    private double _fillerTargetVolume;
    private TimeSpan _fillerResumePosition;
    private int _fillerShuffleIndex;
    private string _currentFillerTrackPath = string.Empty;
    /// <summary>
    /// A filler track started part-way opens this many seconds in.
    /// </summary>
    private const double FillerStartOffsetSeconds = 30;
    /// <summary>
    /// Karaoke plays at this share of its level while a quick effect sounds.
    /// </summary>
    private const double KaraokeVolumeDuringQuickEffect = 0.35;

    public MainWindow(HosterLicense license)
    {
        StartupTrace.Mark("before InitializeComponent();");
        InitializeComponent();
        InitializeDailySingerCounter();
        StartupTrace.Mark("after InitializeComponent();");

        // Trial licenses get a trial prefix on the company name, and full licenses show the
        // company name alone.
        LicenseCompanyText.Text = license.IsTrial ? "10-DAY TRIAL · " + license.Company : license.Company;
        // Days left are rounded up and kept at 1 or more. At 2.3 days Ceiling gives 3. At 0.2 days
        // it gives 1. At -0.5 days Ceiling gives 0, which Math.Max raises to 1.
        LicenseIdText.Text = license.IsTrial && license.ExpiresUtc is { } expiresUtc
            ? $"TRIAL ENDS: {expiresUtc.ToLocalTime():MMM d} · {Math.Max(1, (int)Math.Ceiling((expiresUtc - DateTimeOffset.UtcNow).TotalDays))} DAYS LEFT"
            : "LICENSE: " + license.LicenseId;

        _captionMonitorTimer.Tick += UpdateAutoHideCaptionBar;
        // The caption monitor starts only after the window has loaded, so its first tick sees
        // laid-out controls.
        Loaded += (_, _) => _captionMonitorTimer.Start();
        // Closed handlers run in the order they were added, so this one runs before the later
        // handlers that dispose the folder watcher and stop the search delay.
        Closed += (_, _) =>
        {
            _captionMonitorTimer.Stop();
            SaveRememberedVolumes();
            _idleTimer.Stop();
            _quickPlayPlayer.Stop();
            _quickPlayPlayer.Close();
            SavePendingSingerPerformance(false);
            // The stage window is opened only in MainWindow_Loaded, so it may be null here.
            _stageWindow?.Close();
        };

        LoadNextSingerTickerCount();
        InitializeTheme();
        // The handler is attached before remembered volumes load, so any slider value that changes
        // during loading raises it.
        FillerVolumeSlider.ValueChanged += FillerVolumeSlider_ValueChanged;
        LoadRememberedVolumes();

        for (var index = 0; index < _quickEffectPaths.Length; index++)
        {
            // Each slot first gets its bundled default path; LoadQuickEffects then runs once the
            // button array exists.
            _quickEffectPaths[index] = GetBundledQuickEffectPath(index);
        }

        _quickEffectButtons =
        [
            QuickEffect0, QuickEffect1, QuickEffect2, QuickEffect3, QuickEffect4,
            QuickEffect5, QuickEffect6, QuickEffect7, QuickEffect8, QuickEffect9,
            QuickEffect10, QuickEffect11, QuickEffect12, QuickEffect13, QuickEffect14,
            QuickEffect15, QuickEffect16, QuickEffect17, QuickEffect18, QuickEffect19
        ];
        LoadQuickEffects();

        // The slider value is divided by 100 for MediaPlayer's volume, so a value of 75 gives
        // 0.75.
        _quickEffectPlayer.Volume = QuickEffectVolumeSlider.Value / 100d;
        // Play starts only once media has opened. The playing flag is set first so
        // UpdateKaraokeOutputVolume sees the effect as active.
        _quickEffectPlayer.MediaOpened += (_, _) =>
        {
            _quickEffectIsPlaying = true;
            UpdateKaraokeOutputVolume();
            _quickEffectPlayer.Play();
        };
        // Ended and failed effects do the same cleanup, so a file that fails to open does not
        // leave the playing flag set.
        _quickEffectPlayer.MediaEnded += (_, _) =>
        {
            _quickEffectIsPlaying = false;
            UpdateKaraokeOutputVolume();
            ResumeFillerMusicIfIdle();
        };
        _quickEffectPlayer.MediaFailed += (_, _) =>
        {
            _quickEffectIsPlaying = false;
            UpdateKaraokeOutputVolume();
            ResumeFillerMusicIfIdle();
        };

        // Filler starts silent, and every audible level is reached through FadeFillerVolumeTo.
        _fillerPlayer.Volume = 0d;
        _fillerPlayer.MediaOpened += (_, _) =>
        {
            // A saved resume position is used only if the track runs more than 5 s past it.
            // Resuming at 3:00 on a 3:04 track starts from the beginning instead. The position is
            // cleared either way, so the next track starts at zero.
            if (_fillerResumePosition > TimeSpan.Zero)
            {
                var resumePosition = _fillerResumePosition;
                if (_fillerPlayer.NaturalDuration.HasTimeSpan &&
                    _fillerPlayer.NaturalDuration.TimeSpan > resumePosition + TimeSpan.FromSeconds(5))
                {
                    _fillerPlayer.Position = resumePosition;
                }

                _fillerResumePosition = TimeSpan.Zero;
            }

            _fillerTrackLoaded = true;
            // Playback starts only when filler is on and not muted for program audio. If filler is
            // on but muted, the track stays loaded and is marked paused.
            if (_fillerEnabled && !_fillerMutedForProgramAudio)
            {
                // Volume is reset to zero so the fade-in always rises from silence.
                _fillerPlayer.Volume = 0d;
                StartFillerPlayback();
                _fillerIsPlaying = true;
                _fillerIsPaused = false;
                if (!_fillerMutedForProgramAudio)
                {
                    FadeFillerVolumeTo(FillerMusicVolume, false, null, false);
                }
            }
            else if (_fillerEnabled)
            {
                _fillerIsPlaying = false;
                _fillerIsPaused = true;
            }
        };
        // At the end of a track, the next one plays, unless filler is muted for an active karaoke
        // track or Quick Play. In that case nothing advances and the pre-roll flag is cleared for
        // the next track.
        _fillerPlayer.MediaEnded += (_, _) =>
        {
            _fillerTrackLoaded = false;
            _fillerIsPlaying = false;
            _fillerIsPaused = false;
            _fillerPlayer.Volume = 0d;
            if (_fillerMutedForProgramAudio && (_stageWindow?.HasActiveTrack == true || _quickPlayActive))
            {
                _fillerPreRollStartedForTrack = false;
                return;
            }

            PlayNextFillerTrack(false, false);
        };

        _quickPlayPlayer.Volume = _quickPlayVolume;
        _quickPlayPlayer.MediaOpened += (_, _) =>
        {
            _quickPlayPlayer.Play();
            _quickPlayWindow?.SetStatus("Quick Play is playing audio. The TV display and ads continue.");
        };
        // Quick Play that ends normally closes the player, turns off the window's music controls
        // and lets filler resume.
        _quickPlayPlayer.MediaEnded += (_, _) =>
        {
            _quickPlayActive = false;
            _quickPlayPlayer.Close();
            _quickPlayWindow?.SetMusicEnabled(false);
            _quickPlayWindow?.SetStatus("Quick Play finished.");
            ShowStatusText.Text = "READY";
            ResumeFillerMusicIfIdle();
        };
        _quickPlayPlayer.MediaFailed += (_, args) =>
        {
            _quickPlayActive = false;
            _quickPlayWindow?.SetMusicEnabled(false);
            _quickPlayWindow?.SetStatus("This file could not be played. Try an MP3 or WAV file.");
            ShowStatusText.Text = "READY";
            SilentMessageBox.Show(
                "Quick Play could not play this file. Try an MP3 or WAV file.\n\n" + args.ErrorException?.Message,
                "Quick Play",
                MessageBoxButton.OK,
                MessageBoxImage.Warning,
                MessageBoxResult.None,
                MessageBoxOptions.None);
            ResumeFillerMusicIfIdle();
        };

        _fillerFadeTimer.Tick += FillerFadeTimer_Tick;
        _fillerTailTimer.Tick += (_, _) =>
        {
            var stage = _stageWindow;
            if (stage is not null && stage.HasActiveTrack && !_quickPlayActive && stage.TrackDuration is { } trackDuration)
            {
                // ContentEnd is used when the stage reports one, and the full track duration
                // otherwise, as the end point for the filler handoff.
                UpdateKaraokeFillerHandoff(stage.CurrentPosition, stage.ContentEnd ?? trackDuration, stage.IsPlaying);
            }

            // Filler fades out once 900 ms or less remain, over 850 ms, so it reaches silence
            // before the track ends. With 180 s total and 179.2 s played, 0.8 s remain and the
            // fade starts. A target volume of zero means a fade-out is already running, so it is
            // not restarted on every tick.
            if (_fillerIsPlaying &&
                !_fillerMutedForProgramAudio &&
                _fillerPlayer.NaturalDuration.HasTimeSpan &&
                _fillerPlayer.NaturalDuration.TimeSpan - _fillerPlayer.Position <= TimeSpan.FromMilliseconds(900) &&
                _fillerTargetVolume > 0d &&
                !_pauseFillerAfterFade)
            {
                FadeFillerVolumeTo(0d, false, TimeSpan.FromMilliseconds(850), false);
            }
        };
        _fillerTailTimer.Start();

        StartupTrace.Mark("before LoadRotation();");
        LoadRotation();
        StartupTrace.Mark("after LoadRotation();");

        // LoadRotation runs first so the archive records the restored playlists. A failed write
        // only shows in the status tooltip, and startup goes on.
        try
        {
            _singerSongArchive.Remember(_singerPlaylists);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            ShowStatusText.ToolTip = "Permanent singer songs could not be saved: " + ex.Message;
        }

        LoadPlaybackHistory();
        LoadLocallyImportedSongs();
        SetNowPlaying(null, null);

        Loaded += MainWindow_Loaded;
        Closing += MainWindow_Closing;

        // Ads change every 10 s once this timer is started. The constructor does not start it.
        _adRotationTimer.Interval = TimeSpan.FromSeconds(10);
        _adRotationTimer.Tick += (_, _) => ShowNextAdvertisement();
        _mirrorCdgTimer.Tick += (_, _) => RenderMirrorCdgFrame();
        _songProgressTimer.Tick += (_, _) => UpdateSongProgress();

        // Final teardown: watcher, folder timers, filler timers, mirror playback, and the effect
        // and filler players.
        Closed += (_, _) =>
        {
            SavePendingSingerPerformance(false);
            _mp4KaraokeWatcher?.Dispose();
            _mp4KaraokeChangeTimer?.Stop();
            _mp4KaraokePollTimer?.Stop();
            _fillerFadeTimer.Stop();
            _fillerTailTimer.Stop();
            StopMirrorPlayback();
            _quickEffectPlayer.Stop();
            _quickEffectPlayer.Close();
            _fillerPlayer.Stop();
            _fillerPlayer.Close();
        };

        StartupTrace.Mark("before LoadAdvertisements();");
        LoadAdvertisements();
        StartupTrace.Mark("after LoadAdvertisements();");

        _clockTimer.Interval = TimeSpan.FromSeconds(1);
        _clockTimer.Tick += (_, _) =>
        {
            var now = DateTime.Now;
            ClockText.Text = now.ToString("h:mm tt");
            // The theme check runs once per calendar day. A seasonal theme for the date wins, and
            // otherwise the host's preferred theme is used.
            if (now.Date != _lastAutomaticThemeDate)
            {
                _lastAutomaticThemeDate = now.Date;
                ApplyTheme(GetAutomaticSeasonalTheme(now) ?? _preferredTheme);
            }
        };
        _clockTimer.Start();
        ClockText.Text = DateTime.Now.ToString("h:mm tt");

        // The promotional screensaver appears after 5 minutes unless ResetIdleTimer restarts the
        // countdown.
        _idleTimer.Interval = TimeSpan.FromMinutes(5);
        _idleTimer.Tick += (_, _) => ShowPromotionalScreensaver();
        ResetIdleTimer();

        _songSearchDelay.Tick += (_, _) =>
        {
            _songSearchDelay.Stop();
            RefreshSongSearchResults();
        };
        Closed += (_, _) =>
        {
            _songSearchDelay.Stop();
            _songSearchVersion++;
        };

        SongSearchBox.TextChanged += SongSearchBox_TextChanged;
        SongSearchBox.KeyDown += SongSearchBox_KeyDown;
        SongSearchScope.SelectionChanged += SongSearchScope_SelectionChanged;
        SongSearchBox.GotFocus += (_, _) => SearchPlaceholder.Visibility = Visibility.Collapsed;
        // The placeholder comes back on blur only when the box is empty or whitespace.
        SongSearchBox.LostFocus += (_, _) =>
        {
            if (string.IsNullOrWhiteSpace(SongSearchBox.Text))
            {
                SearchPlaceholder.Visibility = Visibility.Visible;
            }
        };

        // Selects the second singer when there are two or more, and the first when there is one.
        // With no singers, Min(1, -1) gives -1. No selection change is raised then, so the display
        // is updated directly.
        SingerList.SelectedIndex = Math.Min(1, SingerList.Items.Count - 1);
        if (SingerList.SelectedIndex < 0)
        {
            UpdateSingerDisplay();
        }

        RefreshSongSearchResults();

        StartupTrace.Mark("before var cachedCatalog = JustKaraokeRepository.TryLoadCachedImport();");
        var cachedCatalog = JustKaraokeRepository.TryLoadCachedImport();
        StartupTrace.Mark("after var cachedCatalog = JustKaraokeRepository.TryLoadCachedImport();");
        // With a cached catalog the constructor returns here, so it skips the merge of local
        // imports and the loading messages below.
        if (cachedCatalog is not null)
        {
            StartupTrace.Mark("before ApplyImportedCatalog(cachedCatalog);");
            ApplyImportedCatalog(cachedCatalog);
            StartupTrace.Mark("after ApplyImportedCatalog(cachedCatalog);");
            ShowStatusText.Text = $"{_songLibrary.Count:N0} SONGS";
            ShowStatusText.ToolTip = "Your saved song catalog is ready. New karaoke is checked automatically at startup.";
            return;
        }

        // Without a cache, locally imported songs are searchable right away while the full catalog
        // is still loading.
        MergeCatalogSongs(_locallyImportedSongs.Select(data => data.ToSong()));
        ShowStatusText.Text = "LOADING DB...";
        SearchResultCountText.Text = "LOADING SONGS";
        // The hint tells the host whether anything is searchable yet. It is visible only when the
        // library is still empty.
        NoSearchResultsText.Text = _songLibrary.Count == 0
            ? "Loading your JustKaraoke song catalog..."
            : "Loading your JustKaraoke catalog. Your imported songs are already available.";
        NoSearchResultsText.Visibility = _songLibrary.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private void MainWindow_Closing(object? sender, CancelEventArgs e)
    {
        var answer = SilentMessageBox.Show(
            "Would you like to save the singer rotation and this show's songs for next time?\n\n" +
            "Yes: Restore the singers, songs, singer count and filler play history when you reopen.\n" +
            "No: Start a new show with an empty rotation and reset count. Permanent singer history will be kept.\n" +
            "Cancel: Keep Hoster Plus open.",
            "Save Singer Rotation?",
            MessageBoxButton.YesNoCancel,
            MessageBoxImage.Question,
            MessageBoxResult.None,
            MessageBoxOptions.None);

        // Cancel keeps the window open with nothing saved.
        if (answer == MessageBoxResult.Cancel)
        {
            e.Cancel = true;
            return;
        }

        _playRequestVersion++;
        SavePendingSingerPerformance(false);
        // Yes passes (true, false) to keep the rotation, and No passes (false, true) to reset it.
        // A false result cancels the close.
        if (!SaveRotation(answer == MessageBoxResult.Yes, answer == MessageBoxResult.No))
        {
            e.Cancel = true;
            return;
        }

        try
        {
            // No saves a fresh ShowSession, so the show count restarts at the next launch. Yes
            // saves the current session.
            var session = answer == MessageBoxResult.No ? new ShowSession() : _showSession;
            session.Save(ShowSessionFile);
            _showSession = session;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            SilentMessageBox.Show(
                "The show count could not be saved. Please try closing again.\n\n" + ex.Message,
                "Save Show",
                MessageBoxButton.OK,
                MessageBoxImage.None,
                MessageBoxResult.None,
                MessageBoxOptions.None);
            // A failed session save cancels the close so the host can try again.
            e.Cancel = true;
            return;
        }

        // These steps run only after the rotation and session are both saved.
        _rotationShutdownSaved = true;
        _startupScanCancellation.Cancel();
        FillerLoudnessCache.Stop();
    }

    /// <summary>
    /// Async void event handler. The MP4 folder import is awaited, so the filler list and the later
    /// steps wait for it.
    /// </summary>
    private async void MainWindow_Loaded(object sender, RoutedEventArgs e)
    {
        StartupTrace.Mark("loaded: display monitoring");
        MonitorDisplayChanges();
        StartupTrace.Mark("loaded: audience window");
        OpenStageWindow();
        StartupTrace.Mark("loaded: MP4 folder monitor");
        StartMp4KaraokeFolderMonitor();
        await ImportMp4KaraokeFolderAsync();

        StartupTrace.Mark("loaded: filler list");
        // Saved filler tracks whose files no longer exist are dropped. Each remaining file is
        // queued for loudness analysis.
        _fillerTracks = FillerMusicWindow.LoadTracks(FillerMusicWindow.FillerStorageFile)
            .Where(track => File.Exists(track.FilePath))
            .ToList();
        foreach (var track in _fillerTracks)
        {
            FillerLoudnessCache.Queue(track.FilePath);
        }

        UpdateFillerControls();
        // A JustKaraoke sync starts only if the library is still empty and the database exists at
        // this fixed path. It is not awaited.
        if (_songLibrary.Count == 0 && File.Exists(JustKaraokeRepository.DefaultDatabasePath))
        {
            SyncJustKaraokeAsync(true);
        }

        StartupTrace.Mark("loaded: reconnect and scan");
        StartAutomaticReconnect();
        // The startup scan is not awaited. MainWindow_Closing cancels it through
        // _startupScanCancellation.
        ScanAtStartupAsync();
        StartupTrace.Mark("startup ready");
    }

    private void StartMp4KaraokeFolderMonitor()
    {
        // If the folder is not configured or missing, nothing is set up: no timers and no watcher.
        var folder = GetMp4KaraokeFolder();
        if (folder is null || !Directory.Exists(folder))
        {
            return;
        }

        _mp4KaraokeChangeTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
        // The tick stops this timer before importing, so each start of the timer leads to one
        // import.
        _mp4KaraokeChangeTimer.Tick += async (_, _) =>
        {
            _mp4KaraokeChangeTimer.Stop();
            await ImportMp4KaraokeFolderAsync();
        };

        // The 30-second poll starts before the watcher is created, so folder changes are still
        // picked up if the watcher cannot be made.
        _mp4KaraokePollTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(30) };
        _mp4KaraokePollTimer.Tick += async (_, _) => await ImportMp4KaraokeFolderAsync();
        _mp4KaraokePollTimer.Start();

        try
        {
            // Watches .mp4 names in all subfolders for creates, changes and renames. Watcher
            // errors also queue an import, so a rescan follows.
            _mp4KaraokeWatcher = new FileSystemWatcher(folder, "*.mp4")
            {
                IncludeSubdirectories = true,
                NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.Size | NotifyFilters.LastWrite,
                EnableRaisingEvents = true
            };
            _mp4KaraokeWatcher.Created += (_, _) => QueueMp4KaraokeImport();
            _mp4KaraokeWatcher.Changed += (_, _) => QueueMp4KaraokeImport();
            _mp4KaraokeWatcher.Renamed += (_, _) => QueueMp4KaraokeImport();
            _mp4KaraokeWatcher.Error += (_, _) => QueueMp4KaraokeImport();
        }
        catch (IOException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }
    }

    private async Task ImportMp4KaraokeFolderAsync()
    {
        // Poll ticks, change ticks and Loaded all call this on the UI thread. No await lies
        // between this check and setting the flag, so scans never overlap.
        if (_mp4KaraokeScanRunning)
        {
            return;
        }

        var folder = GetMp4KaraokeFolder();
        if (folder is null || !Directory.Exists(folder))
        {
            return;
        }

        _mp4KaraokeScanRunning = true;
        try
        {
            // Known paths come from the library and the local imports. They are compared by full
            // path, ignoring case, and empty results from SafeFullPath are dropped.
            var knownPaths = _songLibrary
                .Concat(_locallyImportedSongs.Select(data => data.ToSong()))
                .Select(song => SafeFullPath(song.FilePath))
                .Where(path => path.Length > 0)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);

            // The folder is enumerated on a worker thread so large folders do not freeze the
            // window.
            var newSongs = await Task.Run(() =>
            {
                var found = new List<Song>();
                var options = new EnumerationOptions
                {
                    RecurseSubdirectories = true,
                    IgnoreInaccessible = true
                };
                try
                {
                    foreach (var file in Directory.EnumerateFiles(folder, "*.mp4", options))
                    {
                        var fullPath = SafeFullPath(file);
                        // Add returns false for a path already known or already found, so each
                        // file becomes one new Song.
                        if (fullPath.Length > 0 && knownPaths.Add(fullPath))
                        {
                            found.Add(CreateSongFromFile(fullPath));
                        }
                    }
                }
                catch (IOException)
                {
                }
                catch (UnauthorizedAccessException)
                {
                }

                return found;
            });

            // Returning here still runs the finally block, which clears the scan flag.
            if (newSongs.Count == 0)
            {
                return;
            }

            _locallyImportedSongs.AddRange(newSongs.Select(ImportedSongData.FromSong));
            MergeCatalogSongs(newSongs);
            // A copy is handed to the background save, so later changes to the live list on the UI
            // thread do not affect what is written.
            var savedSongs = _locallyImportedSongs.ToList();
            await Task.Run(() => SaveLocallyImportedSongs(savedSongs));
            RefreshSongSearchResults();
            ShowStatusText.Text = $"{_songLibrary.Count:N0} SONGS";
            ShowStatusText.ToolTip = "New MP4 karaoke tracks are monitored in 00 MP4 Karaoke.";
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            ShowStatusText.ToolTip = "Could not update MP4 karaoke songs: " + ex.Message;
        }
        finally
        {
            // Cleared on every exit path so later ticks can scan again.
            _mp4KaraokeScanRunning = false;
        }
    }
}
