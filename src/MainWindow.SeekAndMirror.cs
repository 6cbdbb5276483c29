/*
 * Drives the host's seek bar and a preview panel that mirrors the stage's current song. Dragging
 * the seek bar moves the stage track, and releasing it either seeks once more or, near the end,
 * finishes the song. StartMirrorPlayback loads the stage's media into a muted preview, plus a
 * graphics renderer when a graphics file exists. The preview gets its speed and position again on
 * MediaOpened. RenderMirrorCdgFrame snaps the preview back to the stage position when they drift
 * apart, and StopMirrorPlayback resets the panel.
 */
using NAudio.Wave;
using SoundTouch;
using System;
using System.Diagnostics.CodeAnalysis;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Threading;

namespace TordaLio;

public partial class MainWindow
{
    private void SongProgressBar_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        // Value changes made outside a drag leave the flag clear and are ignored here, so progress
        // updates never cause a seek; a zero duration is ignored as well.
        if (!_isSeekingSongProgress || _stageWindow is not { HasActiveTrack: true, TrackDuration: { } duration } || duration <= TimeSpan.Zero)
        {
            return;
        }

        // A drag stops half a second short of the end, where releasing finishes the song instead.
        var targetSeconds = Math.Clamp(SongProgressBar.Value, 0, Math.Max(0, duration.TotalSeconds - 0.5));
        _stageWindow.SeekTo(TimeSpan.FromSeconds(targetSeconds));
        // The label shows the slider's own value, which can differ from the clamped seek target.
        SongProgressTimeText.Text = $"{FormatSongTime(TimeSpan.FromSeconds(SongProgressBar.Value))} / {FormatSongTime(duration)}";
    }

    private void SongProgressBar_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (!_isSeekingSongProgress)
        {
            return;
        }

        // The flag is cleared before UpdateSongProgress so that any value change it causes is
        // ignored by the ValueChanged handler.
        _isSeekingSongProgress = false;
        if (_stageWindow is not { HasActiveTrack: true, TrackDuration: { } songDuration })
        {
            return;
        }

        // Releasing within half a second of the end finishes the song instead of seeking; with a
        // 200 s track, a value of 199.6 ends it.
        if (SongProgressBar.Value >= songDuration.TotalSeconds - 0.5)
        {
            Stage_TrackEnded(_stageWindow, EventArgs.Empty);
            return;
        }

        _stageWindow.SeekTo(TimeSpan.FromSeconds(Math.Clamp(SongProgressBar.Value, 0, songDuration.TotalSeconds)));
        UpdateSongProgress();
    }

    private static string FormatSongTime(TimeSpan time)
    {
        // For example, 75 minutes gives "1:15:00" and 185 seconds gives "3:05".
        return time.TotalHours >= 1
            ? time.ToString(@"h\:mm\:ss")
            : time.ToString(@"m\:ss");
    }

    private void StartMirrorPlayback(SongAssignment assignment)
    {
        var mediaPath = _stageWindow?.CurrentMediaPath;
        if (mediaPath is null || !File.Exists(mediaPath)) { return; }

        AdImage.Visibility = Visibility.Hidden;
        AdPlaceholder.Visibility = Visibility.Hidden;
        AdMirrorReadyText.Visibility = Visibility.Hidden;
        AdMirrorTitleText.Text = assignment.Title;
        AdMirrorArtistText.Text = assignment.Artist;
        AdMirrorTrackInfo.Visibility = Visibility.Visible;
        AdMirrorMedia.Visibility = Visibility.Visible;
        AdMirrorCdgImage.Visibility = Visibility.Hidden;
        AdMirrorCdgImage.Source = null;

        var graphicsPath = _stageWindow!.CurrentGraphicsPath;
        // No renderer is created when the stage has no graphics path or the file is missing.
        _mirrorCdgRenderer = graphicsPath is not null && File.Exists(graphicsPath) ? new CdgRenderer(graphicsPath) : null;
        var isVideo = IsVideoFile(mediaPath);
        AdMirrorMessageText.Text = $"{assignment.Title}{Environment.NewLine}{assignment.Artist}";
        // The title and artist text is shown only when there are neither graphics nor video, as
        // with an audio-only track.
        AdMirrorMessageText.Visibility = _mirrorCdgRenderer is null && !isVideo ? Visibility.Visible : Visibility.Hidden;
        if (_mirrorCdgRenderer is not null) { AdMirrorCdgImage.Visibility = Visibility.Visible; }

        try
        {
            // Muted so the panel adds no second audio stream.
            AdMirrorMedia.Volume = 0;
            AdMirrorMedia.SpeedRatio = _tempoMultiplier;
            AdMirrorMedia.Source = new Uri(mediaPath, UriKind.Absolute);
            AdMirrorMedia.Play();
            _mirrorCdgTimer.Start();
        }
        catch (InvalidOperationException)
        {
            _mirrorCdgTimer.Stop();
            AdMirrorCdgImage.Visibility = Visibility.Hidden;
        }
    }

    private void StopMirrorPlayback()
    {
        _mirrorCdgTimer.Stop();
        try
        {
            AdMirrorMedia.Stop();
            // If Stop or Close throws, the catch below still clears the source.
            AdMirrorMedia.Close();
            AdMirrorMedia.Source = null;
        }
        catch (InvalidOperationException)
        {
            AdMirrorMedia.Source = null;
        }
        AdMirrorMedia.Visibility = Visibility.Hidden;
        AdMirrorCdgImage.Source = null;
        AdMirrorCdgImage.Visibility = Visibility.Hidden;
        AdMirrorMessageText.Visibility = Visibility.Hidden;
        AdMirrorTrackInfo.Visibility = Visibility.Hidden;
        // The renderer is dropped here, so the next start builds a new one from the current
        // graphics path.
        _mirrorCdgRenderer = null;
    }

    private void RenderMirrorCdgFrame()
    {
        if (_stageWindow is { HasActiveTrack: true } &&
            AdMirrorMedia.NaturalDuration.HasTimeSpan &&
            (AdMirrorMedia.Position - _stageWindow.CurrentPosition).Duration() > TimeSpan.FromMilliseconds(250))
        {
            AdMirrorMedia.Position = _stageWindow.CurrentPosition;
        }

        if (_mirrorCdgRenderer is null || !AdMirrorMedia.NaturalDuration.HasTimeSpan) { return; }
        // Falls back to the preview's own position when there is no stage window.
        var position = _stageWindow?.CurrentPosition ?? AdMirrorMedia.Position;
        // CD+G graphics run at 300 packets per second, so 12.5 s becomes frame 3750.
        var frameNumber = (long)(position.TotalSeconds * 300);
        AdMirrorCdgImage.Source = _mirrorCdgRenderer.RenderThrough(frameNumber);
    }

    private void AdMirrorMedia_MediaOpened(object sender, RoutedEventArgs e)
    {
        // Speed and position are applied again once the media has opened; failures are swallowed
        // so that playback still starts.
        try { AdMirrorMedia.SpeedRatio = _tempoMultiplier; }
        catch (InvalidOperationException) { }
        if (_stageWindow is { HasActiveTrack: true })
        {
            try { AdMirrorMedia.Position = _stageWindow.CurrentPosition; }
            catch (InvalidOperationException) { }
        }
        AdMirrorMedia.Play();
        _mirrorCdgTimer.Start();
    }

    private void AdMirrorMedia_MediaFailed(object sender, ExceptionRoutedEventArgs e)
    {
        _mirrorCdgTimer.Stop();
        AdMirrorCdgImage.Visibility = Visibility.Hidden;
    }

    private static bool IsVideoFile(string path)
    {
        // Lowercasing first lets ".MP4" match.
        var extension = Path.GetExtension(path).ToLowerInvariant();
        return extension is ".mp4" or ".avi" or ".mpg" or ".mpeg" or ".wmv" or ".dat";
    }
}
