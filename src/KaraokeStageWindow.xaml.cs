/*
 * Runs the stage screen: it chooses a playback path for each song, keeps lyrics, video and timing
 * in step, and drives the scrolling next-singer banner. PlaySong unpacks or pairs the song files,
 * starts a KaraokeAudio instance as the music clock, and shows any picture through a muted
 * MediaElement or a muted VLC player; PlayQuickSong plays non-video files straight through the
 * MediaElement. CurrentPosition picks one clock, which an 8 ms timer turns into CD+G frames, and
 * which a lyric tail clock continues when the graphics outlast the music. StopSong resets
 * everything and runs before each new song and before the first advertisement after a song. Events
 * from VLC and the karaoke audio are marshalled onto the UI thread, and audio events are ignored
 * once that audio has been replaced.
 */
using System.IO;
using System.IO.Compression;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Input;
using System.Windows.Threading;
using LibVLCSharp.Shared;
using MediaPlayer = LibVLCSharp.Shared.MediaPlayer;

namespace TordaLio;

public partial class KaraokeStageWindow : Window
{
    /// <summary>
    /// Polls CurrentPosition about 125 times a second at Render priority so CD+G frames follow the
    /// music closely; it is started when playback starts or resumes and stopped when the track ends
    /// or is stopped.
    /// </summary>
    private readonly DispatcherTimer _cdgTimer = new(DispatcherPriority.Render)
    {
        Interval = TimeSpan.FromMilliseconds(8)
    };
    /// <summary>
    /// Gap between banner cycles: after a cycle's two slides finish, this timer waits 30 seconds
    /// before the banner is shown again.
    /// </summary>
    private readonly DispatcherTimer _tickerRepeatTimer = new()
    {
        Interval = TimeSpan.FromSeconds(30)
    };
    /// <summary>
    /// Smooths VLC's reported time for CurrentPosition; it is reset to a known position on seek,
    /// pause, resume and stop so sampling restarts from there.
    /// </summary>
    private readonly SmoothPlaybackClock _smoothClock = new();
    /// <summary>
    /// Retry timer and tick count for attaching the VLC video surface; the timer is null whenever
    /// no retry is pending.
    /// </summary>
    private DispatcherTimer? _videoSurfaceAttachTimer;
    private int _videoSurfaceAttachAttempts;
    private CdgRenderer? _cdgRenderer;
    /// <summary>
    /// Folder holding files unpacked from a ZIP song; StopSong deletes it and clears this field.
    /// </summary>
    private string? _temporaryFolder;
    private bool _isAdvertisement;
    private bool _hasActiveTrack;
    private bool _usingVlc;
    /// <summary>
    /// True while VLC draws video into VlcStageView; it also decides which of the two banner copies
    /// the ticker uses.
    /// </summary>
    private bool _vlcVideoOutput;
    private double _playbackRate = 1;
    private int _keySemitones;
    private KaraokeAudio? _karaokeAudio;
    /// <summary>
    /// Seconds at which the CD+G graphics finish, plus a 0.15 s margin, or 0 without graphics;
    /// compared with the music length to decide whether a lyric tail is needed.
    /// </summary>
    private double _lastGraphicsEnd;
    private readonly LyricTailClock _lyricTail = new();
    /// <summary>
    /// Makes the tail-end TrackEnded fire only once per tail; cleared on seek and stop.
    /// </summary>
    private bool _lyricTailEnded;
    private CancellationTokenSource? _tailCancellation;
    /// <summary>
    /// Whether VLC has accepted the playback rate for the current media; while false and the rate
    /// is not 1, the Playing handler tries again.
    /// </summary>
    private bool _rateSetForCurrentMedia;
    private LibVLC? _libVlc;
    private MediaPlayer? _vlcPlayer;
    private Media? _vlcMedia;
    private double _volume = 1;
    /// <summary>
    /// Bumped on every banner start and hide; deferred banner callbacks compare the value they
    /// captured and quit once it has moved on.
    /// </summary>
    private int _tickerAnimationVersion;
    private string? _tickerMessage;
    /// <summary>
    /// Output surface the current banner was started on, so a switch between plain and VLC output
    /// restarts the banner even when the text is unchanged.
    /// </summary>
    private bool _tickerVlcOutput;
    private bool _tickerEnabled;

    public KaraokeStageWindow()
    {
        InitializeComponent();
        _cdgTimer.Tick += (_, _) => RenderCdgFrame();
        // The timer stops itself on each tick, so it acts as a single delay rather than a
        // recurring one, and it starts a new cycle only if the banner is still enabled with text.
        _tickerRepeatTimer.Tick += (_, _) =>
        {
            _tickerRepeatTimer.Stop();
            if (_tickerEnabled && !string.IsNullOrWhiteSpace(_tickerMessage))
            {
                StartNextSingerTickerCycle();
            }
        };
    }

    /// <summary>
    /// Creates the LibVLC instance and player once; later calls return at once. The options switch
    /// off VLC's title and on-screen display and add the scaletempo audio filter. LibVLC raises its
    /// events on its own threads, so every handler goes through Dispatcher.BeginInvoke before
    /// touching window state.
    /// </summary>
    private void EnsureVlcInitialized()
    {
        if (_vlcPlayer is not null)
        {
            return;
        }

        Core.Initialize();
        _libVlc = new LibVLC("--no-video-title-show", "--no-osd", "--audio-filter=scaletempo");
        _vlcPlayer = new MediaPlayer(_libVlc);
        _vlcPlayer.Playing += (_, _) => Dispatcher.BeginInvoke(() =>
        {
            IsPlaying = true;
            // LibVLC's SetRate returns 0 on success, so a rate other than 1 that was not yet
            // accepted is applied again once playback is really running.
            if (!_rateSetForCurrentMedia && Math.Abs(_playbackRate - 1) > 0.001)
            {
                _rateSetForCurrentMedia = _vlcPlayer.SetRate((float)_playbackRate) == 0;
            }
            if (_cdgRenderer is not null)
            {
                RenderCdgFrame();
                _cdgTimer.Start();
            }
        });
        _vlcPlayer.Paused += (_, _) => Dispatcher.BeginInvoke(() => IsPlaying = false);
        _vlcPlayer.EndReached += (_, _) => Dispatcher.BeginInvoke(() =>
        {
            if (_karaokeAudio is not null)
            {
                // The karaoke audio reports the end of the song.
                return;
            }
            IsPlaying = false;
            TrackEnded?.Invoke(this, EventArgs.Empty);
        });
        // Any VLC error clears IsPlaying and reports one fixed message through PlaybackFailed.
        _vlcPlayer.EncounteredError += (_, _) => Dispatcher.BeginInvoke(() =>
        {
            IsPlaying = false;
            PlaybackFailed?.Invoke(this, "VLC could not decode this song or video file.");
        });
    }

    public bool IsPlaying { get; private set; }
    public bool HasActiveTrack => _hasActiveTrack;
    public bool IsShowingAdvertisement => _isAdvertisement;
    public string? CurrentMediaPath { get; private set; }
    public string? CurrentGraphicsPath { get; private set; }
    /// <summary>
    /// Chooses a single clock in this order: the lyric tail, the karaoke audio, VLC's time through
    /// the smoothing clock with negative values treated as zero, and finally the MediaElement
    /// position.
    /// </summary>
    public TimeSpan CurrentPosition => _lyricTail.IsActive
        ? TimeSpan.FromSeconds(_lyricTail.Position)
        : _karaokeAudio is not null ? _karaokeAudio.Position : _usingVlc
            ? TimeSpan.FromMilliseconds(_smoothClock.Sample(Math.Max(0, _vlcPlayer!.Time), IsPlaying, _playbackRate))
            : StageMedia.Position;
    /// <summary>
    /// With karaoke audio the duration is the longer of the music and the graphics end, for example
    /// 180 s of music with graphics ending at 185.15 s gives 185.15 s. Otherwise it comes from the
    /// active player, and is null until that player knows its length.
    /// </summary>
    public TimeSpan? TrackDuration => _karaokeAudio is not null
        ? TimeSpan.FromSeconds(Math.Max(_karaokeAudio.Duration.TotalSeconds, _lastGraphicsEnd))
        : !_usingVlc
            ? StageMedia.NaturalDuration.HasTimeSpan ? StageMedia.NaturalDuration.TimeSpan : null
            : _vlcPlayer!.Length > 0 ? TimeSpan.FromMilliseconds(_vlcPlayer.Length) : null;

    /// <summary>
    /// Does nothing without an active track. When a duration is known the target is clamped to
    /// between 0 and 0.25 s before the end, for example a request for 250 s on a 200 s track
    /// becomes 199.75 s.
    /// </summary>
    public void SeekTo(TimeSpan position)
    {
        if (!_hasActiveTrack)
        {
            return;
        }

        if (TrackDuration is { } duration && duration > TimeSpan.Zero)
        {
            position = TimeSpan.FromSeconds(Math.Clamp(
                position.TotalSeconds, 0, Math.Max(0, duration.TotalSeconds - 0.25)));
        }

        if (_karaokeAudio is not null)
        {
            bool wasPlaying = IsPlaying;
            _lyricTailEnded = false;
            // A target beyond the music but before the graphics end pauses the audio and runs the
            // tail clock from there; with 180 s of music and graphics ending at 185.15 s, a seek
            // to 182 s runs the tail from 182 s to 185.15 s in the previous play state.
            if (position >= _karaokeAudio.Duration && _lastGraphicsEnd > _karaokeAudio.Duration.TotalSeconds)
            {
                _karaokeAudio.Pause();
                _lyricTail.Start(position.TotalSeconds, _lastGraphicsEnd, _playbackRate, wasPlaying);
            }
            else
            {
                // Leaving the lyric tail must rewind the music before Play is called.
                _lyricTail.Reset();
                _karaokeAudio.Seek(position);
                if (wasPlaying && !_karaokeAudio.IsPlaying)
                {
                    _karaokeAudio.Play();
                }
            }
            // Restarts frame drawing in case the timer was stopped by an earlier end of track.
            if (wasPlaying)
            {
                _cdgTimer.Start();
            }
            // The video layer is moved to the same position so the picture stays with the music.
            if (_usingVlc)
            {
                _vlcPlayer!.Time = (long)position.TotalMilliseconds;
                return;
            }
            if (StageMedia.Source is not null)
            {
                StageMedia.Position = position;
            }
            return;
        }
        // Without karaoke audio the active player itself is the clock; the MediaElement is only
        // moved once it has opened media and knows its length.
        if (_usingVlc)
        {
            _smoothClock.Reset(position.TotalMilliseconds);
            _vlcPlayer!.Time = (long)position.TotalMilliseconds;
        }
        else if (StageMedia.NaturalDuration.HasTimeSpan)
        {
            StageMedia.Position = position;
        }
    }

    public bool HasCdgGraphics => _cdgRenderer is not null;

    /// <summary>
    /// Blank text hides the banner. Otherwise it records the text and current surface, cancels any
    /// pending repeat and starts a fresh cycle at once.
    /// </summary>
    public void ShowNextSingerTicker(string text)
    {
        // Repeated calls with unchanged text keep the current pass running.
        if (string.IsNullOrWhiteSpace(text))
        {
            HideNextSingerTicker();
            return;
        }
        if (_tickerEnabled && _tickerMessage == text && _tickerVlcOutput == _vlcVideoOutput)
        {
            return;
        }

        _tickerVlcOutput = _vlcVideoOutput;
        _tickerMessage = text;
        _tickerEnabled = true;
        _tickerRepeatTimer.Stop();
        StartNextSingerTickerCycle();
    }

    private void StartNextSingerTickerCycle()
    {
        if (!_tickerEnabled || string.IsNullOrWhiteSpace(_tickerMessage))
        {
            return;
        }

        // The new version cancels the deferred steps of any earlier cycle. The banner inside the
        // VLC view is used while VLC shows video, because the plain one would sit behind it, and
        // the other copy is collapsed.
        int version = ++_tickerAnimationVersion;
        var ticker = _vlcVideoOutput ? VlcNextSingerTicker : NextSingerTicker;
        var tickerText = _vlcVideoOutput ? VlcNextSingerTickerText : NextSingerTickerText;
        var transform = _vlcVideoOutput ? VlcNextSingerTickerTransform : NextSingerTickerTransform;
        (_vlcVideoOutput ? NextSingerTicker : VlcNextSingerTicker).Visibility = Visibility.Collapsed;
        ticker.Visibility = Visibility.Visible;
        ticker.Opacity = 1;
        ticker.BeginAnimation(OpacityProperty, null);
        tickerText.Text = _tickerMessage;

        // Text is measured at 60 and shrunk to fit the stage minus the 24-unit padding on each
        // side. Example: a 1920-wide stage gives 1872 available; text 2400 wide gives shrink (1872
        // - 8) / 2400 = 0.777, so the font becomes about 46.6, never below 18.
        double stageWidth = Math.Max(320, ActualWidth);
        // Keep one long song name on a single horizontal line: do not wrap the
        // text, and do not exceed the on-screen white background. Fit to the
        // content area first, then scale it only if it is still too wide.
        double availableTextWidth = Math.Max(
            160, stageWidth - ticker.Padding.Left - ticker.Padding.Right);
        tickerText.FontSize = 60d;
        tickerText.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        if (tickerText.DesiredSize.Width > availableTextWidth)
        {
            double shrink = Math.Max(0.2,
                (availableTextWidth - 8) / tickerText.DesiredSize.Width);
            tickerText.FontSize = Math.Max(18, tickerText.FontSize * shrink);
            tickerText.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        }
        // The banner is as wide as its text plus padding, capped at the stage width.
        ticker.Width = Math.Min(stageWidth,
            tickerText.DesiredSize.Width + ticker.Padding.Left + ticker.Padding.Right);
        // Removing the running slide lets the banner sit at its base position while layout runs.
        transform.BeginAnimation(TranslateTransform.XProperty, null);

        // Start the slide once layout has run so the measured widths are current.
        Dispatcher.BeginInvoke(() =>
        {
            if (version != _tickerAnimationVersion || !_tickerEnabled || !IsVisible)
            {
                return;
            }

            // Slide in from the right edge until the whole ticker has left the screen.
            tickerText.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            ticker.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            // The slide runs from the right edge until the whole banner has passed the left edge,
            // at about 100 units per second, limited to 14 to 32 seconds. Example: stage 1920 and
            // banner 1900 give 3820 / 100 = 38.2 s, clamped to 32 s.
            double tickerWidth = Math.Max(ticker.DesiredSize.Width,
                tickerText.DesiredSize.Width + ticker.Padding.Left + ticker.Padding.Right);
            double startX = Math.Max(0, ActualWidth);
            double endX = -tickerWidth;
            double duration = Math.Clamp((startX - endX) / 100.0, 14, 32);
            // The slide plays twice, and HoldEnd keeps the banner off screen when it finishes.
            var slide = new DoubleAnimation(startX, endX, TimeSpan.FromSeconds(duration))
            {
                RepeatBehavior = new RepeatBehavior(2),
                FillBehavior = FillBehavior.HoldEnd
            };
            // Unless a newer cycle or a hide has happened since, the finished banner is collapsed
            // and the 30-second wait before the next cycle begins.
            slide.Completed += (_, _) =>
            {
                if (version != _tickerAnimationVersion)
                {
                    return;
                }
                ticker.Visibility = Visibility.Collapsed;
                if (_tickerEnabled)
                {
                    _tickerRepeatTimer.Start();
                }
            };
            transform.BeginAnimation(TranslateTransform.XProperty, slide);
        }, DispatcherPriority.Loaded);
    }

    /// <summary>
    /// Turns the banner off for good: bumping the version stops pending slides and completion
    /// handlers, and both banner copies get their animations removed, their opacity and offset
    /// reset, and are collapsed.
    /// </summary>
    public void HideNextSingerTicker()
    {
        _tickerEnabled = false;
        _tickerMessage = null;
        _tickerRepeatTimer.Stop();
        _tickerAnimationVersion++;
        foreach (var ticker in new[] { NextSingerTicker, VlcNextSingerTicker })
        {
            ticker.BeginAnimation(OpacityProperty, null);
            ticker.Opacity = 1;
            ticker.Visibility = Visibility.Collapsed;
        }
        NextSingerTickerTransform.BeginAnimation(TranslateTransform.XProperty, null);
        NextSingerTickerTransform.X = 0;
        VlcNextSingerTickerTransform.BeginAnimation(TranslateTransform.XProperty, null);
        VlcNextSingerTickerTransform.X = 0;
    }

    /// <summary>
    /// The value is clamped to 0..1 and pushed to every output; VLC takes a whole number from 0 to
    /// 100, so 0.374 becomes 37.
    /// </summary>
    public double Volume
    {
        get => _volume;
        set
        {
            double volume = _volume = Math.Clamp(value, 0, 1);
            if (_karaokeAudio is not null)
            {
                _karaokeAudio.Volume = (float)volume;
            }
            StageMedia.Volume = volume;
            if (_vlcPlayer is not null)
            {
                _vlcPlayer.Volume = (int)Math.Round(volume * 100);
            }
        }
    }

    /// <summary>
    /// Clamps the speed to 0.5..2 and applies it to the tail clock, the karaoke audio and the
    /// active player. MediaElement changes always report success; the VLC result reports whether
    /// VLC accepted the rate, and an InvalidOperationException reports false.
    /// </summary>
    public bool TrySetSpeed(double speed)
    {
        try
        {
            _playbackRate = Math.Clamp(speed, 0.5, 2.0);
            if (_lyricTail.IsActive)
            {
                _lyricTail.SetRate(_playbackRate);
            }
            _karaokeAudio?.SetTempo(_playbackRate);
            if (!_usingVlc)
            {
                StageMedia.SpeedRatio = _playbackRate;
                return true;
            }

            bool changed = _vlcPlayer!.SetRate((float)_playbackRate) == 0;
            if (changed)
            {
                _rateSetForCurrentMedia = true;
            }
            return changed;
        }
        catch (InvalidOperationException)
        {
            return false;
        }
    }

    /// <summary>
    /// Clamped to one octave either way and kept, so the next KaraokeAudio also starts at this key.
    /// </summary>
    public void SetKey(int semitones)
    {
        _keySemitones = Math.Clamp(semitones, -12, 12);
        _karaokeAudio?.SetKey(_keySemitones);
    }

    /// <summary>
    /// If the audio cannot be created the whole song is stopped and the error is rethrown as an
    /// IOException. Otherwise the audio gets the current volume, the graphics end is computed, end
    /// and failure handlers are attached, and playback, frame drawing and the background tail
    /// analysis start.
    /// </summary>
    private void StartKaraokeAudio(string path)
    {
        KaraokeAudio audio;
        try
        {
            audio = new KaraokeAudio(path, _keySemitones, _playbackRate);
        }
        catch (Exception exception)
        {
            StopSong();
            throw new IOException("The karaoke audio output could not start: " + exception.Message, exception);
        }
        _karaokeAudio = audio;
        audio.Volume = (float)_volume;
        _lastGraphicsEnd = CurrentGraphicsPath is null
            ? 0 : KaraokeTailAnalysis.LastGraphicsEnd(CurrentGraphicsPath) + 0.15;
        audio.Ended += (_, _) => Dispatcher.BeginInvoke(() =>
        {
            // A stopped or replaced audio may still deliver an end event afterwards; only the
            // current audio may end the track.
            if (!ReferenceEquals(_karaokeAudio, audio))
            {
                return;
            }
            // Keep the lyric/CD+G timebase running through graphics
            // that finish after the music.
            if (_lastGraphicsEnd > audio.Duration.TotalSeconds + 0.01)
            {
                // Example: with 180 s of music and graphics ending at 184.2 s, the tail clock runs
                // from 180 s to 184.2 s at the current rate, and RenderCdgFrame raises TrackEnded
                // when it gets there.
                _lyricTail.Start(audio.Duration.TotalSeconds, _lastGraphicsEnd,
                    _playbackRate, IsPlaying);
                _lyricTailEnded = false;
                _cdgTimer.Start();
                return;
            }
            IsPlaying = false;
            _cdgTimer.Stop();
            TrackEnded?.Invoke(this, EventArgs.Empty);
        });
        audio.Failed += (_, message) => Dispatcher.BeginInvoke(() =>
        {
            if (ReferenceEquals(_karaokeAudio, audio))
            {
                PlaybackFailed?.Invoke(this, message);
            }
        });
        audio.Play();
        IsPlaying = true;
        _cdgTimer.Start();
        // Each song gets its own cancellation source, which StopSong cancels; the analysis runs
        // without being awaited here.
        _tailCancellation = new CancellationTokenSource();
        _ = AnalyzeTailAsync(audio, path, CurrentGraphicsPath, _tailCancellation.Token);
    }

    /// <summary>
    /// Stores the analysed content end only if the song was not stopped and the same audio is still
    /// playing, so a late result never lands on a newer song.
    /// </summary>
    private async Task AnalyzeTailAsync(KaraokeAudio audio, string path, string? graphics,
        CancellationToken cancellation)
    {
        var end = await KaraokeTailAnalysis.FindEnd(path, graphics, audio.Duration.TotalSeconds, cancellation);
        if (!cancellation.IsCancellationRequested && ReferenceEquals(_karaokeAudio, audio))
        {
            ContentEnd = end;
        }
    }
    public TimeSpan? ContentEnd { get; private set; }
    public event EventHandler? TrackEnded;
    public event EventHandler<string>? PlaybackFailed;

    /// <summary>
    /// Video files take the full PlaySong path. Other files play directly through the MediaElement
    /// at normal speed with no karaoke audio, so its MediaEnded event ends the track.
    /// </summary>
    public void PlayQuickSong(SongAssignment song)
    {
        if (IsVideo(song.FilePath))
        {
            PlaySong(song);
            return;
        }

        if (string.IsNullOrWhiteSpace(song.FilePath) || !File.Exists(song.FilePath))
        {
            throw new FileNotFoundException("The Quick Play file is missing.", song.FilePath);
        }

        StopSong();
        _isAdvertisement = false;
        _hasActiveTrack = true;
        _usingVlc = false;
        CurrentMediaPath = song.FilePath;
        CurrentGraphicsPath = null;
        StageMessage.Text = song.Title + "\n" + song.Artist;
        StageMessage.Visibility = Visibility.Visible;
        StageTitle.Text = song.Title;
        StageArtist.Text = song.Artist;
        StageTitle.Visibility = StageArtist.Visibility = Visibility.Visible;
        StageMedia.Visibility = Visibility.Visible;
        StageMedia.SpeedRatio = 1;
        StageMedia.Source = new Uri(song.FilePath, UriKind.Absolute);
        StageMedia.Play();
    }

    /// <summary>
    /// Checks the file through LocalPlaybackFiles first. MP4 files are shown by a muted
    /// MediaElement while KaraokeAudio plays the sound from the same file; other files go through
    /// PrepareTrackFiles, with non-video songs using KaraokeAudio alone and other video formats
    /// using a muted VLC player for the picture.
    /// </summary>
    public void PlaySong(SongAssignment song)
    {
        LocalPlaybackFiles.CheckSong(song.FilePath);
        if (Path.GetExtension(song.FilePath).Equals(".mp4", StringComparison.OrdinalIgnoreCase))
        {
            if (!File.Exists(song.FilePath))
            {
                throw new FileNotFoundException("The selected MP4 is missing.", song.FilePath);
            }
            StopSong();
            _hasActiveTrack = true;
            _isAdvertisement = false;
            _usingVlc = false;
            CurrentMediaPath = song.FilePath;
            CurrentGraphicsPath = null;
            StageMessage.Visibility = StageTitle.Visibility = StageArtist.Visibility = Visibility.Collapsed;
            StageMedia.Visibility = Visibility.Visible;
            StageMedia.SpeedRatio = _playbackRate;
            StageMedia.IsMuted = true;
            StageMedia.Source = new Uri(song.FilePath, UriKind.Absolute);
            StartKaraokeAudio(song.FilePath);
            StageMedia.Play();
            return;
        }

        if (string.IsNullOrWhiteSpace(song.FilePath) || !File.Exists(song.FilePath))
        {
            throw new FileNotFoundException("The selected song file is missing.", song.FilePath);
        }

        StopSong();
        _isAdvertisement = false;
        (string mediaPath, string? graphicsPath) = PrepareTrackFiles(song.FilePath);
        // Set only once the files are ready, so a preparation that throws leaves no active track.
        _hasActiveTrack = true;
        CurrentMediaPath = mediaPath;
        CurrentGraphicsPath = graphicsPath;
        _vlcVideoOutput = IsVideo(mediaPath);
        // Graphics are drawn only when the paired file exists; the title message is shown only for
        // songs without graphics.
        _cdgRenderer = graphicsPath is not null && File.Exists(graphicsPath) ? new CdgRenderer(graphicsPath) : null;
        CdgImage.Source = null;
        CdgImage.Visibility = _cdgRenderer is null ? Visibility.Collapsed : Visibility.Visible;
        AdvertisementImage.Visibility = Visibility.Collapsed;
        StageMessage.Text = _cdgRenderer is null
            ? song.Title + "\n" + song.Artist
            : string.Empty;
        // Video shows the title in its own overlay; audio without graphics
        // shows the title message instead.
        StageMessage.Visibility = _cdgRenderer is null && IsVideo(mediaPath)
            ? Visibility.Collapsed : _cdgRenderer is null ? Visibility.Visible : Visibility.Collapsed;
        StageTitle.Text = song.Title;
        StageArtist.Text = song.Artist;
        StageTitle.Visibility = StageArtist.Visibility = Visibility.Visible;
        // Without video the karaoke audio provides both sound and clock, and the muted
        // MediaElement area stays visible only to hold the title message.
        if (!IsVideo(mediaPath))
        {
            _usingVlc = false;
            VlcStageView.Visibility = Visibility.Collapsed;
            StageMedia.Visibility = _cdgRenderer is null ? Visibility.Visible : Visibility.Collapsed;
            StageMedia.SpeedRatio = _playbackRate;
            StageMedia.IsMuted = true;
            // The karaoke audio is the clock; MediaElement only shows video.
            if (IsVideo(mediaPath))
            {
                StageMedia.Source = new Uri(mediaPath, UriKind.Absolute);
            }
            StartKaraokeAudio(mediaPath);
            if (IsVideo(mediaPath))
            {
                StageMedia.Play();
            }
            return;
        }

        // The audio starts first and sets the clock, and VLC stays muted and only draws the
        // picture. The media is attached once the view is loaded and laid out, so VLC gets a
        // window to draw into.
        StartKaraokeAudio(mediaPath);
        EnsureVlcInitialized();
        _vlcPlayer!.Mute = true;
        _usingVlc = true;
        _rateSetForCurrentMedia = false;
        StageMedia.Stop();
        StageMedia.Close();
        StageMedia.Source = null;
        StageMedia.Visibility = Visibility.Collapsed;
        VlcStageView.Visibility = _vlcVideoOutput ? Visibility.Visible : Visibility.Collapsed;
        // VLC's own title overlay is turned off, so the title is shown in the WPF overlay.
        VlcStageTitle.Text = song.Title;
        VlcStageArtist.Text = song.Artist;
        _vlcMedia = new Media(_libVlc!, new Uri(mediaPath, UriKind.Absolute));
        Media media = _vlcMedia;
        if (!_vlcVideoOutput)
        {
            media.AddOption(":no-video");
        }
        if (VlcStageView.IsLoaded)
        {
            AttachVlcMediaAfterSurfaceLayout(media);
        }
        else
        {
            // A one-shot Loaded handler that removes itself, so later reloads of the view do not
            // attach the media again.
            RoutedEventHandler? onLoaded = null;
            onLoaded = (_, _) =>
            {
                VlcStageView.Loaded -= onLoaded;
                AttachVlcMediaAfterSurfaceLayout(media);
            };
            VlcStageView.Loaded += onLoaded;
        }
    }

    /// <summary>
    /// The smoothing clock is reset to the position at the moment of pausing so it does not keep
    /// advancing. While the tail runs, the tail clock is paused instead of the audio, which has
    /// already ended.
    /// </summary>
    public void PauseSong()
    {
        double currentMs = CurrentPosition.TotalMilliseconds;
        _smoothClock.Reset(currentMs);
        if (_lyricTail.IsActive)
        {
            _lyricTail.Pause();
        }
        else if (_karaokeAudio is not null)
        {
            _karaokeAudio.Pause();
        }
        if (_usingVlc)
        {
            _vlcPlayer!.Pause();
        }
        else
        {
            StageMedia.Pause();
        }
        IsPlaying = false;
    }
    /// <summary>
    /// A paused tail resumes on its own, because the music has ended. During an advertisement
    /// nothing is restarted.
    /// </summary>
    public void ResumeSong()
    {
        if (_lyricTail.IsActive)
        {
            _lyricTail.Resume();
            IsPlaying = true;
            _cdgTimer.Start();
            return;
        }
        _smoothClock.Reset(CurrentPosition.TotalMilliseconds);
        if (_isAdvertisement)
        {
            return;
        }

        if (_karaokeAudio is not null)
        {
            _karaokeAudio.Play();
        }
        // With VLC, IsPlaying is set by its Playing event rather than here.
        if (_usingVlc)
        {
            _vlcPlayer!.Play();
        }
        else
        {
            StageMedia.Play();
            IsPlaying = true;
        }
    }

    /// <summary>
    /// Only the first advertisement stops the song; later ones replace the image on screen.
    /// </summary>
    public void ShowAdvertisement(string imagePath)
    {
        if (!_isAdvertisement)
        {
            StopSong();
        }
        _isAdvertisement = true;
        CdgImage.Visibility = Visibility.Collapsed;
        StageMedia.Visibility = Visibility.Collapsed;
        VlcStageView.Visibility = Visibility.Collapsed;
        StageTitle.Visibility = StageArtist.Visibility = StageMessage.Visibility = Visibility.Collapsed;
        AdvertisementImage.Source = new BitmapImage(new Uri(imagePath, UriKind.Absolute));
        AdvertisementImage.Visibility = Visibility.Visible;
        _isAdvertisement = true;
    }

    /// <summary>
    /// Has no effect while a track is active; otherwise clears any advertisement and shows the
    /// paused message.
    /// </summary>
    public void ShowAdsPaused()
    {
        if (_hasActiveTrack)
        {
            return;
        }
        AdvertisementImage.Source = null;
        AdvertisementImage.Visibility = Visibility.Collapsed;
        StageMedia.Visibility = Visibility.Visible;
        VlcStageView.Visibility = Visibility.Collapsed;
        StageMessage.Text = "ADS PAUSED FOR EDITING";
        StageMessage.Visibility = Visibility.Visible;
        StageTitle.Visibility = StageArtist.Visibility = Visibility.Collapsed;
        _isAdvertisement = false;
    }

    /// <summary>
    /// Resets all playback state to the idle screen. It is safe to call repeatedly, and every new
    /// song or first advertisement runs it first.
    /// </summary>
    public void StopSong()
    {
        _lyricTail.Reset();
        _lastGraphicsEnd = 0;
        _lyricTailEnded = false;
        _tailCancellation?.Cancel();
        _tailCancellation?.Dispose();
        _tailCancellation = null;
        ContentEnd = null;
        // The field is cleared before disposing, so any end or failure event still queued from
        // this audio fails its identity check.
        KaraokeAudio? audio = _karaokeAudio;
        _karaokeAudio = null;
        audio?.Dispose();
        _smoothClock.Reset(0);
        _videoSurfaceAttachTimer?.Stop();
        _videoSurfaceAttachTimer = null;
        _cdgTimer.Stop();
        // The VLC player is stopped only when it was used, and its media is released before the
        // reference is dropped.
        if (_usingVlc)
        {
            _vlcPlayer!.Stop();
            _vlcPlayer.Media = null;
        }
        _vlcMedia?.Dispose();
        _vlcMedia = null;
        _usingVlc = false;
        _vlcVideoOutput = false;
        StageMedia.Stop();
        StageMedia.Close();
        StageMedia.Source = null;
        StageMedia.IsMuted = false;
        CurrentMediaPath = null;
        CurrentGraphicsPath = null;
        StageMedia.Visibility = Visibility.Visible;
        VlcStageView.Visibility = Visibility.Collapsed;
        VlcStageView.MediaPlayer = null;
        VlcStageTitle.Text = string.Empty;
        VlcStageArtist.Text = string.Empty;
        CdgImage.Source = null;
        CdgImage.Visibility = Visibility.Collapsed;
        AdvertisementImage.Source = null;
        AdvertisementImage.Visibility = Visibility.Collapsed;
        StageTitle.Text = string.Empty;
        StageArtist.Text = string.Empty;
        StageTitle.Visibility = StageArtist.Visibility = Visibility.Collapsed;
        StageMessage.Text = "KARAOKE READY";
        StageMessage.Visibility = Visibility.Visible;
        _cdgRenderer = null;
        IsPlaying = false;
        _isAdvertisement = false;
        _hasActiveTrack = false;
        // Deletion runs after the audio, VLC media and MediaElement have been released; IO and
        // access errors are ignored, leaving the folder on disk, and the field is cleared either
        // way.
        if (_temporaryFolder is not null)
        {
            try { Directory.Delete(_temporaryFolder, true); }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
            _temporaryFolder = null;
        }
    }

    /// <summary>
    /// A ZIP is unpacked into a new folder under the system temp path. A .cdg is paired with its
    /// companion .mp3 from SongReconnectService; any other file keeps its path and gets a companion
    /// .cdg only if that file exists.
    /// </summary>
    private (string Track, string? Graphics) PrepareTrackFiles(string path)
    {
        string extension = Path.GetExtension(path);
        if (extension.Equals(".zip", StringComparison.OrdinalIgnoreCase))
        {
            _temporaryFolder = Path.Combine(Path.GetTempPath(), "TordaLio",
                Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(_temporaryFolder);
            string? track = null;
            string? graphics = null;
            using ZipArchive archive = ZipFile.OpenRead(path);
            // Only .mp3 and .cdg entries are extracted, flattened to their file names, and the
            // first of each kind is used; a ZIP with no MP3 throws InvalidDataException.
            foreach (ZipArchiveEntry entry in archive.Entries)
            {
                string entryExtension = Path.GetExtension(entry.Name);
                if (!entryExtension.Equals(".mp3", StringComparison.OrdinalIgnoreCase) &&
                    !entryExtension.Equals(".cdg", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                string target = Path.Combine(_temporaryFolder, Path.GetFileName(entry.Name));
                using Stream source = entry.Open();
                using FileStream destination = File.Create(target);
                source.CopyTo(destination);
                if (entryExtension.Equals(".mp3", StringComparison.OrdinalIgnoreCase))
                {
                    track ??= target;
                }
                else
                {
                    graphics ??= target;
                }
            }
            if (track is null)
            {
                throw new InvalidDataException("The ZIP file does not contain an MP3 track.");
            }
            return (track, graphics);
        }

        if (extension.Equals(".cdg", StringComparison.OrdinalIgnoreCase))
        {
            return (SongReconnectService.Instance.Companion(path, ".mp3"), path);
        }

        string graphicsPath = SongReconnectService.Instance.Companion(path, ".cdg");
        return (path, File.Exists(graphicsPath) ? graphicsPath : null);
    }

    /// <summary>
    /// Decides by extension alone, in any letter case; .dat counts as video here.
    /// </summary>
    private static bool IsVideo(string path)
    {
        string extension = Path.GetExtension(path).ToLowerInvariant();
        return extension is ".mp4" or ".avi" or ".mpg" or ".mpeg" or ".wmv" or ".dat";
    }

    /// <summary>
    /// When karaoke audio is the clock, the freshly opened video jumps to the audio's position and
    /// stays paused if the audio is paused. Otherwise the MediaElement plays and drives the CD+G
    /// frames itself.
    /// </summary>
    private void StageMedia_MediaOpened(object sender, RoutedEventArgs e)
    {
        if (_karaokeAudio is not null)
        {
            StageMedia.Position = _karaokeAudio.Position;
            if (!_karaokeAudio.IsPlaying)
            {
                StageMedia.Pause();
                return;
            }
        }
        StageMedia.Play();
        IsPlaying = true;
        if (_cdgRenderer is not null)
        {
            RenderCdgFrame();
            _cdgTimer.Start();
        }
    }

    private void StageMedia_MediaEnded(object sender, RoutedEventArgs e)
    {
        if (_karaokeAudio is not null)
        {
            // A shorter video ends the video surface, but the karaoke audio
            // remains the music clock until it ends.
            return;
        }
        _cdgTimer.Stop();
        IsPlaying = false;
        TrackEnded?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Uses the media error's message when there is one, else a fixed message.
    /// </summary>
    private void StageMedia_MediaFailed(object sender, ExceptionRoutedEventArgs e)
    {
        IsPlaying = false;
        PlaybackFailed?.Invoke(this, e.ErrorException?.Message ?? "Windows could not open this media file.");
    }

    /// <summary>
    /// First checks whether a running tail has reached the graphics end, and if so ends the track
    /// once and stops the timer. Otherwise it draws the CD+G frame for the current position.
    /// </summary>
    private void RenderCdgFrame()
    {
        if (_lyricTail.IsActive && !_lyricTailEnded && IsPlaying && _lyricTail.Position >= _lastGraphicsEnd)
        {
            _lyricTailEnded = true;
            _lyricTail.Pause();
            IsPlaying = false;
            _cdgTimer.Stop();
            TrackEnded?.Invoke(this, EventArgs.Empty);
            return;
        }

        if (_cdgRenderer is null)
        {
            return;
        }

        // CD+G data carries 300 packets per second, so 12.5 s maps to packet 3750.
        long packet = (long)(CurrentPosition.TotalSeconds * 300);
        CdgImage.Source = _cdgRenderer.RenderThrough(packet);
    }

    /// <summary>
    /// Escape stops playback, deleting any temporary files, before closing the window.
    /// </summary>
    private void Stage_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            StopSong();
            Close();
        }
    }

    /// <summary>
    /// ContextIdle runs the attach only after pending layout and rendering work, so the view has
    /// its size.
    /// </summary>
    private void AttachVlcMediaAfterSurfaceLayout(Media media)
    {
        Dispatcher.BeginInvoke(DispatcherPriority.ContextIdle, () => AttachVlcMedia(media));
    }

    /// <summary>
    /// Gives up if the song changed since the attach was queued. It reattaches the player to the
    /// laid-out view; when VLC still has no window handle, it retries every 50 ms and reports
    /// failure after 40 retries, about 2 seconds.
    /// </summary>
    private void AttachVlcMedia(Media media)
    {
        if (!_hasActiveTrack || !_usingVlc || !ReferenceEquals(_vlcMedia, media))
        {
            return;
        }
        try
        {
            // Lay the surface out and reattach the player so VLC gets a
            // sized window handle before playback starts.
            VlcStageView.UpdateLayout();
            VlcStageView.MediaPlayer = null;
            VlcStageView.MediaPlayer = _vlcVideoOutput ? _vlcPlayer : null;
            if (_vlcVideoOutput && _vlcPlayer!.Hwnd == IntPtr.Zero)
            {
                if (_videoSurfaceAttachTimer is null)
                {
                    _videoSurfaceAttachAttempts = 0;
                    _videoSurfaceAttachTimer = new DispatcherTimer(DispatcherPriority.Loaded)
                    {
                        Interval = TimeSpan.FromMilliseconds(50)
                    };
                    _videoSurfaceAttachTimer.Tick += (_, _) =>
                    {
                        if (++_videoSurfaceAttachAttempts > 40)
                        {
                            _videoSurfaceAttachTimer?.Stop();
                            _videoSurfaceAttachTimer = null;
                            PlaybackFailed?.Invoke(this,
                                "The TV video surface did not become ready. No separate VLC window was opened.");
                            return;
                        }
                        AttachVlcMedia(media);
                    };
                    _videoSurfaceAttachTimer.Start();
                }
                return;
            }
            _videoSurfaceAttachTimer?.Stop();
            _videoSurfaceAttachTimer = null;
            // Once a surface is ready the media is set, video is forced to 16:9 and playback
            // starts; a refused start becomes an exception that the catch below reports through
            // PlaybackFailed.
            _vlcPlayer!.Media = media;
            if (_vlcVideoOutput)
            {
                _vlcPlayer.AspectRatio = "16:9";
            }
            if (!_vlcPlayer.Play())
            {
                throw new InvalidOperationException("VLC did not start song playback.");
            }
        }
        catch (Exception exception)
        {
            PlaybackFailed?.Invoke(this, exception.Message);
        }
    }

    /// <summary>
    /// Stops the song before disposing the VLC player, then the LibVLC instance, then the view.
    /// </summary>
    protected override void OnClosed(EventArgs e)
    {
        _cdgTimer.Stop();
        StopSong();
        _vlcPlayer?.Dispose();
        _libVlc?.Dispose();
        VlcStageView.Dispose();
        base.OnClosed(e);
    }
}
