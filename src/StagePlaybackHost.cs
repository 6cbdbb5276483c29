/*
 * Runs the audience display window on its own STA thread and dispatcher, so stage playback has a
 * message loop apart from the host UI. The constructor builds the window on that thread, blocks
 * until it is built, and rethrows any construction error on the caller's thread. Host-side
 * properties and commands marshal synchronously onto the stage dispatcher. Track-ended, failure
 * and close events are posted the other way, to the host dispatcher.
 */
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;

namespace TordaLio;

public sealed class StagePlaybackHost
{
    private readonly KaraokeStageWindow stage;
    private readonly System.Windows.Threading.Dispatcher dispatcher;
    /// <summary>
    /// Set on the stage thread and read on host threads, hence volatile. Once it is set, reads
    /// return their fallback and commands do nothing.
    /// </summary>
    private volatile bool closed;

    public event EventHandler? TrackEnded;
    public event EventHandler<string>? PlaybackFailed;
    public event EventHandler? Closed;

    public StagePlaybackHost(
        System.Windows.Threading.Dispatcher hostDispatcher,
        System.Drawing.Rectangle? bounds = null)
    {
        // The stage window is owned by its own STA thread and dispatcher;
        // its events are forwarded to the host dispatcher.
        using var ready = new ManualResetEventSlim();
        // Written by the stage thread and read here only after ready.Wait returns.
        KaraokeStageWindow? created = null;
        Exception? failure = null;
        // Posts rather than invokes, so the stage thread never blocks on the host. An event raised
        // after the host dispatcher has begun shutting down is dropped.
        void Forward(Action action)
        {
            if (!hostDispatcher.HasShutdownStarted)
                hostDispatcher.BeginInvoke(action);
        }
        var thread = new Thread(() =>
        {
            try
            {
                created = new KaraokeStageWindow
                {
                    ShowInTaskbar = false,
                    // The owning UI decides when a display becomes presentable;
                    // an initial move or construction must not raise a stage fullscreen.
                    ShowActivated = false
                };
                if (bounds is { } screen)
                {
                    created.WindowStartupLocation = WindowStartupLocation.Manual;
                    DisplayPlacement.SetBounds(created, screen, true);
                    // WPF can apply its initial owner/locale placement after the
                    // constructor. Reapplying the measured WinForms screen on
                    // Loaded makes second-display placement survive that pass.
                    created.Loaded += (_, _) => DisplayPlacement.SetBounds(created, screen, true);
                }
                created.TrackEnded += (_, _) => Forward(() => TrackEnded?.Invoke(this, EventArgs.Empty));
                created.PlaybackFailed += (_, message) => Forward(() => PlaybackFailed?.Invoke(this, message));
                // Closing ends the stage side in three steps. The flag stops further marshalling,
                // the host hears Closed, and shutting down this thread's dispatcher makes
                // Dispatcher.Run return so the thread can exit.
                created.Closed += (_, _) =>
                {
                    closed = true;
                    Forward(() => Closed?.Invoke(this, EventArgs.Empty));
                    System.Windows.Threading.Dispatcher.CurrentDispatcher
                        .BeginInvokeShutdown(System.Windows.Threading.DispatcherPriority.Background);
                };
            }
            catch (Exception error)
            {
                failure = error;
            }
            finally
            {
                // Runs in finally so the waiting constructor is released whether construction
                // succeeded or threw.
                ready.Set();
            }
            // Pumps stage messages until the Closed handler shuts the dispatcher down. After a
            // failure the thread ends at once.
            if (failure is null) System.Windows.Threading.Dispatcher.Run();
        })
        {
            IsBackground = true,
            Name = "Hoster Plus audience display",
            Priority = ThreadPriority.AboveNormal
        };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        ready.Wait();
        if (failure is not null)
            throw new InvalidOperationException("The audience display could not open.", failure);
        stage = created!;
        dispatcher = stage.Dispatcher;
    }

    /// <summary>
    /// Blocks the caller until the stage thread has run the action and returns its value. After
    /// close it returns the fallback, which is default(T) unless one is given: false for IsPlaying,
    /// null for CurrentMediaPath, TimeSpan.Zero for CurrentPosition.
    /// </summary>
    private T Read<T>(Func<T> action, T fallback = default!)
    {
        return closed ? fallback : dispatcher.Invoke(action);
    }

    /// <summary>
    /// Synchronous like Read, so commands reach the stage in call order and an exception from the
    /// stage call surfaces to the caller.
    /// </summary>
    private void Call(Action action)
    {
        if (!closed)
            dispatcher.Invoke(action);
    }

    public bool IsVisible => Read(() => stage.IsVisible);
    public bool IsPlaying => Read(() => stage.IsPlaying);
    public bool HasActiveTrack => Read(() => stage.HasActiveTrack);
    public bool HasCdgGraphics => Read(() => stage.HasCdgGraphics);
    public bool IsShowingAdvertisement => Read(() => stage.IsShowingAdvertisement);
    public string? CurrentMediaPath => Read(() => stage.CurrentMediaPath);
    public string? CurrentGraphicsPath => Read(() => stage.CurrentGraphicsPath);
    public TimeSpan CurrentPosition => Read(() => stage.CurrentPosition);
    public TimeSpan? ContentEnd => Read(() => stage.ContentEnd);
    public TimeSpan? TrackDuration => Read(() => stage.TrackDuration);
    public double Volume { get => Read(() => stage.Volume); set => Call(() => stage.Volume = value); }
    public void Show() => Call(stage.Show);
    public void SetDisplayBounds(System.Drawing.Rectangle bounds, bool topmost) =>
        Call(() => DisplayPlacement.SetBounds(stage, bounds, topmost));
    public void Close() => Call(stage.Close);
    public void PlaySong(SongAssignment song) => Call(() => stage.PlaySong(song));
    public void PlayQuickSong(SongAssignment song) => Call(() => stage.PlayQuickSong(song));
    public void StopSong() => Call(stage.StopSong);
    public void PauseSong() => Call(stage.PauseSong);
    public void ResumeSong() => Call(stage.ResumeSong);
    public void SeekTo(TimeSpan position) => Call(() => stage.SeekTo(position));
    public void SetKey(int semitones) => Call(() => stage.SetKey(semitones));
    /// <summary>
    /// Goes through Read so the stage's answer comes back, and reports false once the stage has
    /// closed.
    /// </summary>
    public bool TrySetSpeed(double speed) => Read(() => stage.TrySetSpeed(speed));
    public void ShowAdvertisement(string path) => Call(() => stage.ShowAdvertisement(path));
    public void ShowAdsPaused() => Call(stage.ShowAdsPaused);
    public void ShowNextSingerTicker(string text) => Call(() => stage.ShowNextSingerTicker(text));
    public void HideNextSingerTicker() => Call(stage.HideNextSingerTicker);
}
