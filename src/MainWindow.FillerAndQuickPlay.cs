/*
 * Resolves a singer-history entry to a playable catalog file and appends it to the selected
 * singer's playlist. It also runs a filler-music deck that shuffles saved tracks, skips any
 * already played in the show, and ducks around program audio: karaoke stage tracks, Quick Play and
 * quick effects. The filler state lives in shared fields: enabled, user-muted,
 * muted-for-program-audio, loaded/playing/paused flags, fade target and step, shuffle order and
 * index, and pre-roll/handoff flags. FadeFillerVolumeTo sets a target and step, and
 * FillerFadeTimer_Tick walks the volume toward it; a fade to silence can close the player and
 * remember its position. PauseFillerForProgramAudio ducks the deck, and ResumeFillerMusicIfIdle
 * restores it once no program audio remains. During a karaoke song's final lead-in,
 * UpdateKaraokeFillerHandoff raises a pre-rolled filler track in step with the time left.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Net.Http;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using LibVLCSharp.Shared;
using NAudio.Wave;

namespace TordaLio;

public partial class MainWindow : Window
{
    /// <summary>
    /// Looks up a history entry under both field orders in a title+artist index, built once on a
    /// background thread and kept in _historySongLookupTask. Songs added to _songLibrary after the
    /// first call are not in the index while that cached task stays set.
    /// </summary>
    private async Task<Song?> ResolveHistoryCatalogSongAsync(SingerHistorySong historySong)
    {
        if (_historySongLookupTask is null)
        {
            // The library is copied to an array on the calling thread, so the background query
            // never enumerates the live collection.
            var catalogSnapshot = _songLibrary.ToArray();
            // Songs missing a title or an artist are left out, and songs that share a key are
            // grouped into one array; key comparison ignores case.
            _historySongLookupTask = Task.Run(() => catalogSnapshot.Where(song => !string.IsNullOrWhiteSpace(song.Title) &&
                    !string.IsNullOrWhiteSpace(song.Artist))
                .GroupBy(song => HistorySongKey(song.Title!, song.Artist!), StringComparer.OrdinalIgnoreCase)
                .ToDictionary(group => group.Key, group => group.ToArray(), StringComparer.OrdinalIgnoreCase));
        }
        var candidates = await _historySongLookupTask;
        string primaryKey = HistorySongKey(historySong.SongName, historySong.Artist);
        // The swapped key catches history rows whose song and artist fields were stored the other
        // way round. For example, song "X" by "Y" also tries title "Y" with artist "X".
        string swappedKey = HistorySongKey(historySong.Artist, historySong.SongName);
        var matches = new List<Song>();
        if (candidates.TryGetValue(primaryKey, out var primaryMatches)) matches.AddRange(primaryMatches);
        // When both fields normalize to the same text, the two keys are equal, and this check
        // keeps the same matches from being added twice.
        if (swappedKey != primaryKey && candidates.TryGetValue(swappedKey, out var swappedMatches)) matches.AddRange(swappedMatches);
        // Trust only an unambiguous match: several records proving the same disc, or just one.
        var confident = matches.Where(song => File.Exists(song.FilePath)).Take(3).ToArray();
        // Only songs whose file exists now count, and at most three are examined; one existing
        // file is accepted as it stands.
        if (confident.Length == 1) return confident[0];
        if (confident.Length > 1)
        {
            // Several existing files are accepted only if they all share one non-empty disc ID
            // after normalizing and upper-casing. For example, "ab1" and "AB1" return the first
            // song, while "AB1" and a blank ID return null.
            var discIds = confident.Select(song => NormalizeSongText(song.DiscId).ToUpperInvariant())
                .Distinct(StringComparer.Ordinal).ToArray();
            if (discIds.Length == 1 && discIds[0].Length > 0) return confident[0];
        }
        return null;
    }

    /// <summary>
    /// The U+001F character separates the two parts, so title "AB" with artist "C" and title "A"
    /// with artist "BC" give different keys.
    /// </summary>
    private static string HistorySongKey(string title, string artist) =>
        $"{NormalizeSongText(title).ToUpperInvariant()}\u001F{NormalizeSongText(artist).ToUpperInvariant()}";

    /// <summary>
    /// This is async void, so _historyImportInProgress drops repeat calls while the file lookup is
    /// awaited. A rotation singer must be selected, because the playlist comes from
    /// _singerPlaylists.
    /// </summary>
    private async void AddSelectedHistorySongToCurrentSinger(SingerHistorySong historySong)
    {
        if (_historyImportInProgress) return;
        if (!_singerPlaylists.TryGetValue(_selectedSinger, out var playlist))
        {
            SilentMessageBox.Show("Select a singer in the rotation first. To add this history singer and all their songs, choose Add All Songs and Singer.",
                "Select a Singer", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        _historyImportInProgress = true;
        // The status text is captured so the finally block restores it on every exit, including
        // the early returns.
        string priorStatus = ShowStatusText.Text;
        try
        {
            var (catalogSong, resolvedPath, artistAndTitleWereReversed) = await ResolveHistorySongFileAsync(historySong);
            // An empty path and a file that is missing at this moment are both treated as having
            // no usable match.
            if (resolvedPath.Length == 0 || !File.Exists(resolvedPath))
            {
                SilentMessageBox.Show($"The history entry for \"{historySong.SongName}\" has no close, playable match in " +
                        "the known karaoke folders. Import the folder if the file is stored somewhere else, then try again.",
                    "Song File Not Found", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            // Without a catalog song, artistAndTitleWereReversed swaps the history fields: the
            // history Artist becomes the title and SongName becomes the artist.
            string songTitle = catalogSong?.Title ?? (artistAndTitleWereReversed ? historySong.Artist : historySong.SongName);
            string songArtist = catalogSong?.Artist ?? (artistAndTitleWereReversed ? historySong.SongName : historySong.Artist);
            // A duplicate only sets a tooltip and returns, with no dialog, and the status text is
            // still restored.
            if (playlist.Any(existing => IsDuplicateSong(existing, songTitle, songArtist, resolvedPath)))
            {
                ShowStatusText.ToolTip = $"\"{songTitle}\" is already in {_selectedSinger}'s playlist.";
                return;
            }

            // The key change, multiplex and tempo from the history entry carry over to the new
            // assignment.
            playlist.Add(new SongAssignment(songTitle, songArtist, historySong.KeyChange, resolvedPath)
            {
                Multiplex = historySong.Multiplex,
                TempoPercent = historySong.TempoPercent
            });
            SaveRotation(announce: false, toast: false);
            UpdateSingerDisplay();
            // The new assignment is appended last, so selecting the final list index highlights it
            // after the display refresh.
            SingerSongsList.SelectedIndex = SingerSongsList.Items.Count - 1;
        }
        finally
        {
            ShowStatusText.Text = priorStatus;
            _historyImportInProgress = false;
        }
    }

    /// <summary>
    /// A visible filler window is brought to the front instead of opening a second one. Otherwise a
    /// new window is wired to the deck callbacks, and ReloadFillerTracks runs once it is shown.
    /// </summary>
    private void Filler_Click(object sender, RoutedEventArgs e)
    {
        if (_fillerWindow is { IsVisible: true })
        {
            _fillerWindow.Activate();
            return;
        }

        _fillerWindow = new FillerMusicWindow("FILLER MUSIC", FillerMusicWindow.FillerStorageFile,
            PlayFillerTrack, ReloadFillerTracks, StartFillerMusic, StopFillerMusic, _fillerEnabled)
        {
            Owner = this
        };
        // Clearing the field on Closed lets the next click build a fresh window, and it turns the
        // `_fillerWindow?` calls elsewhere into no-ops.
        _fillerWindow.Closed += (_, _) => _fillerWindow = null;
        _fillerWindow.Show();
        ReloadFillerTracks();
    }

    private void FillerPlay_Click(object sender, RoutedEventArgs e)
    {
        // StartFillerMusic returns false only when none of the saved tracks exists on disk.
        if (!StartFillerMusic())
        {
            SilentMessageBox.Show("No available filler tracks are saved yet. Click ADD MUSIC to choose the actual MP3 or WAV files, then use PLAY to start them.",
                "Filler Music", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        UpdateFillerControls();
    }

    private void FillerPause_Click(object sender, RoutedEventArgs e)
    {
        // Mute toggles only while filler is enabled, and it fades instead of pausing, so the track
        // keeps advancing. FadeFillerVolumeTo forces a target of 0 while muted, and unmuting fades
        // back up unless program audio still holds the deck down.
        if (!_fillerEnabled) return;
        _fillerMuted = !_fillerMuted;
        FadeFillerVolumeTo(_fillerMuted ? 0 : FillerMusicVolume);
        UpdateFillerControls();
    }

    private void FillerSkip_Click(object sender, RoutedEventArgs e)
    {
        if (!_fillerEnabled) return;
        PlayNextFillerTrack();
        UpdateFillerControls();
    }

    private void UpdateFillerControls()
    {
        // Returns quietly while the buttons are not available. Play is enabled when filler is off,
        // and pause and skip are enabled when it is on.
        if (FillerPlayButton is null || FillerPauseButton is null) return;
        FillerPlayButton.IsEnabled = !_fillerEnabled;
        FillerPauseButton.IsEnabled = _fillerEnabled;
        if (FillerSkipButton is not null) FillerSkipButton.IsEnabled = _fillerEnabled;
        FillerPauseButton.Content = _fillerMuted ? "UNMUTE" : "MUTE";
        FillerPauseButton.ToolTip = _fillerMuted
            ? "Unmute filler music; playback continues from its current position"
            : "Mute filler music without stopping playback";
    }

    private void FillerVolumeSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        // The format drops a trailing zero: 42.5 shows "FILLER 42.5%" and 40 shows "FILLER 40%".
        FillerVolumeLabel.Text = $"FILLER {FillerVolumeSlider.Value:0.#}%";
        QueueVolumeSettingsSave();
        // The new level is faded in only during normal audible playback. A fade-to-pause or a
        // karaoke handoff ramp sets the volume itself and must not be overridden.
        if (_fillerEnabled && _fillerIsPlaying && !_pauseFillerAfterFade && !_fillerHandoffActive)
        {
            FadeFillerVolumeTo(FillerMusicVolume);
        }
    }

    /// <summary>
    /// Quick Play reuses the filler window type with its own storage file and callbacks. The window
    /// is given the volume times 100 as a percent, while volumeChanged values go straight to the
    /// player's Volume and are queued for saving.
    /// </summary>
    private void QuickPlay_Click(object sender, RoutedEventArgs e)
    {
        if (_quickPlayWindow is { IsVisible: true })
        {
            _quickPlayWindow.Activate();
            return;
        }

        _quickPlayWindow = new FillerMusicWindow(
            "QUICK PLAY",
            FillerMusicWindow.QuickPlayStorageFile,
            PlayQuickTrack,
            onStop: StopQuickPlay,
            musicEnabled: _quickPlayActive,
            volumeChanged: value =>
            {
                _quickPlayVolume = value;
                _quickPlayPlayer.Volume = value;
                QueueVolumeSettingsSave();
            },
            quickVolumePercent: _quickPlayVolume * 100)
        {
            Owner = this
        };
        _quickPlayWindow.Closed += (_, _) => _quickPlayWindow = null;
        _quickPlayWindow.Show();
    }

    /// <summary>
    /// Re-reads the saved list, keeping only tracks whose files exist, queues each path with
    /// FillerLoudnessCache, and reshuffles. An enabled deck with tracks resumes if idle; otherwise
    /// it fades to silence and releases the player.
    /// </summary>
    private void ReloadFillerTracks()
    {
        _fillerTracks = FillerMusicWindow.LoadTracks(FillerMusicWindow.FillerStorageFile)
            .Where(track => File.Exists(track.FilePath))
            .ToList();
        foreach (var track in _fillerTracks) FillerLoudnessCache.Queue(track.FilePath);
        ResetFillerShuffleOrder();
        if (_fillerEnabled && _fillerTracks.Count > 0)
        {
            ResumeFillerMusicIfIdle();
        }
        else if (!_fillerEnabled || _fillerTracks.Count == 0)
        {
            FadeFillerVolumeTo(0, pauseWhenSilent: true);
        }
        UpdateFillerControls();
    }

    /// <summary>
    /// The saved list is read fresh. With no existing files it returns false and leaves
    /// _fillerEnabled unchanged.
    /// </summary>
    private bool StartFillerMusic()
    {
        _fillerTracks = FillerMusicWindow.LoadTracks(FillerMusicWindow.FillerStorageFile)
            .Where(track => File.Exists(track.FilePath))
            .ToList();
        if (_fillerTracks.Count == 0) return false;
        foreach (var track in _fillerTracks) FillerLoudnessCache.Queue(track.FilePath);
        _fillerEnabled = true;
        // Active program audio ducks the deck first. The pending advance is requested for a stage
        // track or Quick Play, but not for a quick effect alone.
        if (_stageWindow?.HasActiveTrack == true || _quickPlayActive || _quickEffectIsPlaying)
        {
            PauseFillerForProgramAudio(_stageWindow?.HasActiveTrack == true || _quickPlayActive);
        }
        UpdateFillerControls();
        _fillerWindow?.SetMusicEnabled(true);
        // Because _fillerMutedForProgramAudio may have just been set, this fade-up targets 0 while
        // program audio runs. The second branch reopens a released track at zero volume, keeping
        // the saved _fillerResumePosition, and the last branch starts a fresh shuffle.
        if (_fillerIsPaused && _fillerTrackLoaded)
        {
            StartFillerPlayback();
            _fillerIsPlaying = true;
            _fillerIsPaused = false;
            FadeFillerVolumeTo(FillerMusicVolume);
        }
        else if (_fillerIsPaused && !string.IsNullOrWhiteSpace(_currentFillerTrackPath) &&
                 File.Exists(_currentFillerTrackPath))
        {
            _fillerPlayer.Volume = 0;
            _fillerPlayer.Open(new Uri(FillerLoudnessCache.PlaybackPath(_currentFillerTrackPath), UriKind.Absolute));
        }
        else
        {
            ResetFillerShuffleOrder();
            PlayNextFillerTrack();
        }
        return true;
    }

    /// <summary>
    /// Disables the deck and fades it to silence with a release, keeping _currentFillerTrackPath so
    /// a later start can reopen the same track.
    /// </summary>
    private void StopFillerMusic()
    {
        _fillerEnabled = false;
        UpdateFillerControls();
        _fillerWindow?.SetMusicEnabled(false);
        FadeFillerVolumeTo(0, pauseWhenSilent: true);
    }

    /// <summary>
    /// The target is clamped to the range 0 to FillerMusicVolume. A user mute forces it to 0, and
    /// so does a program-audio mute unless allowDuringProgramAudio is set. Any running fade is
    /// stopped and its pause request replaced.
    /// </summary>
    private void FadeFillerVolumeTo(double targetVolume, bool pauseWhenSilent = false,
        TimeSpan? fadeDuration = null, bool allowDuringProgramAudio = false)
    {
        if (_fillerMuted || (!allowDuringProgramAudio && _fillerMutedForProgramAudio))
        {
            if (targetVolume > 0) targetVolume = 0;
        }
        _fillerTargetVolume = Math.Clamp(targetVolume, 0, FillerMusicVolume);
        _pauseFillerAfterFade = pauseWhenSilent;
        _fillerFadeTimer.Stop();

        // The volume is set at once when it is already at the target or the duration is zero or
        // negative, so no timer tick is needed.
        if (Math.Abs(_fillerPlayer.Volume - _fillerTargetVolume) < 0.000001 ||
            fadeDuration is { TotalMilliseconds: <= 0 })
        {
            _fillerPlayer.Volume = _fillerTargetVolume;
            if (pauseWhenSilent && _fillerTargetVolume == 0 && _fillerTrackLoaded)
            {
                // Opening a replacement media item is far cheaper than holding a
                // paused MediaPlayer decoder open for the rest of a two-hour show.
                PauseFillerPlayerAndReleaseAudio();
            }
            return;
        }

        var duration = fadeDuration ?? TimeSpan.FromMilliseconds(900);
        // At least one step is used. For example, a 900 ms fade with a 50 ms interval gives 18
        // steps, so fading 0.6 to 0 moves about 0.033 per tick.
        double steps = Math.Max(1, duration.TotalMilliseconds / _fillerFadeTimer.Interval.TotalMilliseconds);
        _fillerVolumeStep = Math.Abs(_fillerTargetVolume - _fillerPlayer.Volume) / steps;
        _fillerFadeTimer.Start();
    }

    /// <summary>
    /// Each tick moves one fixed step toward the target, following the sign of the current
    /// difference. Within one step it snaps, stops the timer and, if a pause was requested at
    /// silence, releases the player.
    /// </summary>
    private void FillerFadeTimer_Tick(object? sender, EventArgs e)
    {
        double current = _fillerPlayer.Volume;
        double difference = _fillerTargetVolume - current;
        if (Math.Abs(difference) <= _fillerVolumeStep)
        {
            _fillerPlayer.Volume = _fillerTargetVolume;
            _fillerFadeTimer.Stop();
            if (_pauseFillerAfterFade && _fillerTargetVolume == 0 && _fillerTrackLoaded)
                PauseFillerPlayerAndReleaseAudio();
            return;
        }
        _fillerPlayer.Volume = current + Math.Sign(difference) * _fillerVolumeStep;
    }

    /// <summary>
    /// Records the position, using zero if reading it throws, then closes the media. The track is
    /// marked paused and not loaded, so resume paths reopen the file instead of calling play.
    /// </summary>
    private void PauseFillerPlayerAndReleaseAudio()
    {
        try { _fillerResumePosition = _fillerPlayer.Position; }
        catch (InvalidOperationException) { _fillerResumePosition = TimeSpan.Zero; }
        _fillerPlayer.Close();
        _fillerPlayer.Volume = 0;
        _fillerTrackLoaded = false;
        _fillerIsPlaying = false;
        _fillerIsPaused = true;
    }

    /// <summary>
    /// With advanceAfterProgramAudio set, a new filler track is queued for when program audio ends,
    /// and any pre-roll or handoff state is cancelled.
    /// </summary>
    private void PauseFillerForProgramAudio(bool advanceAfterProgramAudio = false,
        TimeSpan? fadeDuration = null)
    {
        _fillerMutedForProgramAudio = true;
        if (advanceAfterProgramAudio)
        {
            // Advance to the next filler track once the program audio gives the deck back.
            _advanceFillerAfterProgramAudio = true;
            _fillerHandoffActive = false;
            _fillerHandoffStartRemaining = 0;
            _fillerPreRollStartedForTrack = false;
        }
        // An audible loaded track fades out over 1.5 s by default and is then released; otherwise
        // the volume is just zeroed.
        if (_fillerTrackLoaded && (_fillerIsPlaying || _fillerPlayer.Volume > 0))
        {
            FadeFillerVolumeTo(0, pauseWhenSilent: true,
                fadeDuration ?? TimeSpan.FromSeconds(1.5));
            return;
        }
        _fillerPlayer.Volume = 0;
    }

    /// <summary>
    /// Does nothing while any program audio is active. The program-audio mute must be cleared
    /// before any fade, or FadeFillerVolumeTo would force the target to 0.
    /// </summary>
    private void ResumeFillerMusicIfIdle()
    {
        if (_stageWindow?.HasActiveTrack == true || _quickPlayActive || _quickEffectIsPlaying) return;
        _fillerMutedForProgramAudio = false;
        _fillerHandoffActive = false;
        _fillerHandoffStartRemaining = 0;
        if (!_fillerEnabled || _fillerTracks.Count == 0) return;
        // A track pre-rolled during karaoke is already the next track, so the pending advance is
        // dropped and that track simply continues.
        if (_fillerPreRollStartedForTrack)
        {
            _fillerPreRollStartedForTrack = false;
            _advanceFillerAfterProgramAudio = false;
            if (_fillerTrackLoaded)
            {
                StartFillerPlayback();
                _fillerIsPlaying = true;
                _fillerIsPaused = false;
                FadeFillerVolumeTo(FillerMusicVolume);
            }
            return;
        }
        // A pending advance starts a new shuffled track at the start offset instead of resuming
        // the old one.
        if (_advanceFillerAfterProgramAudio)
        {
            _advanceFillerAfterProgramAudio = false;
            _fillerPreRollStartedForTrack = false;
            PlayNextFillerTrack(startAtOffset: true);
            return;
        }
        // The remaining cases resume a loaded paused track, reopen a released one silently, fade
        // up a playing one, or start the next track.
        if (_fillerIsPaused && _fillerTrackLoaded)
        {
            StartFillerPlayback();
            _fillerIsPlaying = true;
            _fillerIsPaused = false;
            FadeFillerVolumeTo(FillerMusicVolume);
        }
        else if (_fillerIsPaused && !string.IsNullOrWhiteSpace(_currentFillerTrackPath) &&
                 File.Exists(_currentFillerTrackPath))
        {
            _fillerPlayer.Volume = 0;
            _fillerPlayer.Open(new Uri(FillerLoudnessCache.PlaybackPath(_currentFillerTrackPath), UriKind.Absolute));
        }
        else if (_fillerIsPlaying)
        {
            FadeFillerVolumeTo(FillerMusicVolume);
        }
        else
        {
            PlayNextFillerTrack(startAtOffset: true);
        }
    }

    /// <summary>
    /// Acts only on a pre-rolled track that is playing. A running handoff ramp jumps straight to
    /// full volume, or to 0 under a user mute or quick effect, without a fade.
    /// </summary>
    private void FinishKaraokeFillerHandoff()
    {
        if (!_fillerPreRollStartedForTrack || !_fillerIsPlaying) return;
        if (_fillerHandoffActive)
        {
            _fillerFadeTimer.Stop();
            _pauseFillerAfterFade = false;
            _fillerTargetVolume = _fillerPlayer.Volume = _fillerMuted || _quickEffectIsPlaying
                ? 0
                : FillerMusicVolume;
            return;
        }
        // The staged program fade was cancelled before handoff; keep its current
        // position, but restore it with the normal up/down-ride timing.
        FadeFillerVolumeTo(FillerMusicVolume, fadeDuration: TimeSpan.FromMilliseconds(400));
    }

    /// <summary>
    /// Runs only while an advance is pending and a pre-rolled track is loaded. The time left is
    /// divided by the tempo multiplier, clamped to 0.8–1.2: 12 s of media at 1.2 gives 10 s.
    /// </summary>
    private void UpdateKaraokeFillerHandoff(TimeSpan position, TimeSpan ending, bool playing)
    {
        if (!_fillerEnabled || !_advanceFillerAfterProgramAudio ||
            !_fillerPreRollStartedForTrack || !_fillerTrackLoaded) return;
        double remaining = Math.Max(0, (ending - position).TotalSeconds / Math.Clamp(_tempoMultiplier, 0.8, 1.2));
        // Outside the lead-in window, for example after seeking back, a running ramp is undone.
        // The track is silenced, paused and rewound to FillerStartOffsetSeconds if it is longer
        // than 25 s, or to the start otherwise.
        if (remaining > FillerLeadIn.TotalSeconds)
        {
            if (_fillerHandoffActive)
            {
                _fillerFadeTimer.Stop();
                _pauseFillerAfterFade = false;
                _fillerTargetVolume = 0;
                _fillerPlayer.Pause();
                _fillerPlayer.Volume = 0;
                _fillerIsPlaying = false;
                _fillerIsPaused = true;
                _fillerPlayer.Position = _fillerPlayer.NaturalDuration.HasTimeSpan &&
                    _fillerPlayer.NaturalDuration.TimeSpan.TotalSeconds > 25
                    ? TimeSpan.FromSeconds(FillerStartOffsetSeconds)
                    : TimeSpan.Zero;
            }
            _fillerHandoffActive = false;
            _fillerHandoffStartRemaining = 0;
            return;
        }
        if (!playing || _isSeekingSongProgress || _quickEffectIsPlaying)
        {
            if (_fillerHandoffActive)
            {
                // Scrubbing or a pause is not permission to start a pre-roll track.
                // Keep or restore the deck silent at its current place.
                _fillerFadeTimer.Stop();
                _pauseFillerAfterFade = false;
                _fillerPlayer.Pause();
                _fillerPlayer.Volume = 0;
                _fillerTargetVolume = 0;
                _fillerIsPlaying = false;
                _fillerIsPaused = true;
            }
            return;
        }
        if (_fillerMuted)
        {
            // An explicit user mute owns this track too; keep it silent.
            _fillerPlayer.Volume = 0;
            return;
        }
        // On entering the window, the time left becomes the ramp length, capped at FillerLeadIn
        // and floored at 0.001 so the division below never divides by zero.
        if (!_fillerHandoffActive)
        {
            _fillerHandoffActive = true;
            _fillerHandoffStartRemaining = Math.Max(0.001, Math.Min(FillerLeadIn.TotalSeconds, remaining));
            _fillerPlayer.Volume = 0;
        }
        // The fade timer is stopped on each call so it cannot fight the volume set directly below.
        _fillerFadeTimer.Stop();
        _pauseFillerAfterFade = false;
        if (!_fillerIsPlaying)
        {
            StartFillerPlayback();
            _fillerIsPlaying = true;
            _fillerIsPaused = false;
        }
        // The volume rises with the share of the ramp already elapsed. For example, with a ramp
        // length of 8 s and 2 s left, the fraction is 0.75 and the volume is 0.75 ×
        // FillerMusicVolume.
        double fraction = Math.Clamp(1 - remaining / _fillerHandoffStartRemaining, 0, 1);
        _fillerTargetVolume = _fillerPlayer.Volume = FillerMusicVolume * fraction;
    }

    /// <summary>
    /// Sets the volume at once with no fade, cancelling any running fade and any pending pause.
    /// </summary>
    private void ApplyFillerVolume()
    {
        _fillerFadeTimer.Stop();
        _pauseFillerAfterFade = false;
        _fillerTargetVolume = _fillerMuted || _fillerMutedForProgramAudio
            ? 0
            : FillerMusicVolume;
        _fillerPlayer.Volume = _fillerTargetVolume;
    }

    /// <summary>
    /// Opens the first usable track from the shuffle at zero volume and resets the per-track state.
    /// The loaded and playing flags are cleared here, and this method does not set them.
    /// </summary>
    private void PlayNextFillerTrack(bool startAtOffset = false, bool preRoll = false)
    {
        if (!_fillerEnabled || _fillerTracks.Count == 0) return;
        // An exhausted order is reshuffled from the unplayed tracks. If that leaves nothing, the
        // loop is skipped and the end-of-list branch runs.
        if (_fillerShuffleIndex >= _fillerShuffleOrder.Count) ResetFillerShuffleOrder();
        while (_fillerShuffleIndex < _fillerShuffleOrder.Count)
        {
            var track = _fillerShuffleOrder[_fillerShuffleIndex++];
            // The index advances before this check, so a skipped or failed track is not retried in
            // the same pass.
            if (!File.Exists(track.FilePath) || FillerAlreadyPlayed(track)) continue;
            try
            {
                _fillerPlayer.Stop();
                _fillerPlayer.Volume = 0;
                _currentFillerTrackPath = track.FilePath;
                _fillerResumePosition = startAtOffset
                    ? TimeSpan.FromSeconds(FillerStartOffsetSeconds)
                    : TimeSpan.Zero;
                _fillerPreRollStartedForTrack = preRoll;
                _fillerHandoffActive = false;
                _fillerHandoffStartRemaining = 0;
                _fillerTrackLoaded = false;
                _fillerIsPlaying = false;
                _fillerIsPaused = false;
                _fillerPlayer.Open(new Uri(FillerLoudnessCache.PlaybackPath(track.FilePath), UriKind.Absolute));
                return;
            }
            catch (Exception exception) when (exception is IOException or UriFormatException or InvalidOperationException)
            {
                // Try the next track rather than interrupting an unattended show.
            }
        }
        // No unplayed, existing track is left, so the deck stops, forgets the current path, and
        // reports this in the filler window and on the label tooltip.
        _fillerPlayer.Stop();
        _fillerPlayer.Volume = 0;
        _fillerTrackLoaded = _fillerIsPlaying = _fillerIsPaused = false;
        _currentFillerTrackPath = string.Empty;
        _fillerWindow?.SetStatus("All filler songs have played for this show. Add new songs or start a new show; songs will not repeat.");
        FillerVolumeLabel.ToolTip = "All filler songs have played for this show. Add new songs or start a new show.";
    }

    /// <summary>
    /// Unplayed, existing tracks are deduplicated by ShowSession.SongIdentity, keeping the first,
    /// then Fisher–Yates shuffled. If the current track lands first and there is another track, it
    /// is swapped out so it doesn't repeat back to back.
    /// </summary>
    private void ResetFillerShuffleOrder()
    {
        _fillerShuffleOrder = _fillerTracks.Where(track => File.Exists(track.FilePath) && !FillerAlreadyPlayed(track))
            .GroupBy(track => ShowSession.SongIdentity(track.Title, track.Artist, track.FilePath), StringComparer.OrdinalIgnoreCase)
            .Select(group => group.First()).ToList();
        for (int i = _fillerShuffleOrder.Count - 1; i > 0; i--)
        {
            int j = Random.Shared.Next(i + 1);
            (_fillerShuffleOrder[i], _fillerShuffleOrder[j]) = (_fillerShuffleOrder[j], _fillerShuffleOrder[i]);
        }
        if (_fillerShuffleOrder.Count > 1 &&
            string.Equals(_fillerShuffleOrder[0].FilePath, _currentFillerTrackPath, StringComparison.OrdinalIgnoreCase))
        {
            int j = Random.Shared.Next(1, _fillerShuffleOrder.Count);
            (_fillerShuffleOrder[0], _fillerShuffleOrder[j]) = (_fillerShuffleOrder[j], _fillerShuffleOrder[0]);
        }
        _fillerShuffleIndex = 0;
    }

    /// <summary>
    /// Removes only the first match at or after the shuffle index, compared by path ignoring case,
    /// so positions already consumed are untouched.
    /// </summary>
    private void RemoveFromUpcomingFillerShuffle(LocalMusicTrack track)
    {
        for (int i = _fillerShuffleIndex; i < _fillerShuffleOrder.Count; i++)
        {
            if (string.Equals(_fillerShuffleOrder[i].FilePath, track.FilePath, StringComparison.OrdinalIgnoreCase))
            {
                _fillerShuffleOrder.RemoveAt(i);
                return;
            }
        }
    }

    /// <summary>
    /// A manual pick refuses tracks already played in the show and fails silently when the file is
    /// missing. It is removed from the upcoming shuffle so it is not repeated.
    /// </summary>
    private bool PlayFillerTrack(LocalMusicTrack track)
    {
        if (FillerAlreadyPlayed(track))
        {
            _fillerWindow?.SetStatus("That song has already played in this show. Choose an unplayed song.");
            return false;
        }
        if (!File.Exists(track.FilePath)) return false;
        RemoveFromUpcomingFillerShuffle(track);
        try
        {
            _fillerEnabled = true;
            // Active program audio ducks the deck without queueing an advance, so the picked track
            // is opened and held silent until program audio ends.
            if (_stageWindow?.HasActiveTrack == true || _quickPlayActive || _quickEffectIsPlaying)
            {
                PauseFillerForProgramAudio();
            }
            _fillerPlayer.Stop();
            _fillerPlayer.Volume = 0;
            _fillerTrackLoaded = false;
            _fillerIsPlaying = false;
            _fillerIsPaused = false;
            _currentFillerTrackPath = track.FilePath;
            _fillerResumePosition = TimeSpan.Zero;
            _fillerPlayer.Open(new Uri(FillerLoudnessCache.PlaybackPath(track.FilePath), UriKind.Absolute));
            _fillerWindow?.SetMusicEnabled(true);
            return true;
        }
        catch (Exception exception) when (exception is IOException or UriFormatException or InvalidOperationException)
        {
            // After a failed open, the deck is resumed if nothing else is playing, before the
            // warning dialog appears.
            ResumeFillerMusicIfIdle();
            SilentMessageBox.Show($"That filler song could not be played.\n\n{exception.Message}",
                "Filler Music", MessageBoxButton.OK, MessageBoxImage.Warning);
            return false;
        }
    }

    /// <summary>
    /// Karaoke takes priority, so Quick Play is refused while a stage track is active. The filler
    /// deck is ducked with an advance queued, so a new filler track follows.
    /// </summary>
    private bool PlayQuickTrack(LocalMusicTrack track)
    {
        if (_stageWindow?.HasActiveTrack == true)
        {
            _quickPlayWindow?.SetStatus("Karaoke has priority. Stop the current song before starting Quick Play.");
            return false;
        }
        try
        {
            PauseFillerForProgramAudio(true);
            // The flag is set after ducking. On failure it is cleared before
            // ResumeFillerMusicIfIdle, which returns early while Quick Play is active.
            _quickPlayActive = true;
            _quickPlayPlayer.Stop();
            _quickPlayPlayer.Volume = _quickPlayVolume;
            // Quick Play opens the file path directly, without FillerLoudnessCache.PlaybackPath.
            _quickPlayPlayer.Open(new Uri(track.FilePath, UriKind.Absolute));
            SetCurrentlyPlayingSinger(null);
            SetNowPlaying(track.Title, track.Artist);
            PauseButton.IsEnabled = false;
            StopButton.IsEnabled = false;
            ShowStatusText.Text = "QUICK PLAY";
            _quickPlayWindow?.SetMusicEnabled(true);
            _quickPlayWindow?.SetStatus($"Starting audio: {track.Title}");
            return true;
        }
        catch (Exception exception) when (exception is IOException or InvalidDataException or UnauthorizedAccessException or UriFormatException or InvalidOperationException)
        {
            _quickPlayActive = false;
            ResumeFillerMusicIfIdle();
            SilentMessageBox.Show($"That Quick Play song could not be started.\n\n{exception.Message}",
                "Quick Play", MessageBoxButton.OK, MessageBoxImage.Warning);
            _quickPlayWindow?.SetMusicEnabled(false);
            return false;
        }
    }

    /// <summary>
    /// A no-op when Quick Play is not active. The flag is cleared first so the final
    /// ResumeFillerMusicIfIdle call is not blocked by it.
    /// </summary>
    private void StopQuickPlay()
    {
        if (!_quickPlayActive) return;
        _quickPlayActive = false;
        _quickPlayPlayer.Stop();
        _quickPlayPlayer.Close();
        _quickPlayWindow?.SetMusicEnabled(false);
        _quickPlayWindow?.SetStatus("Quick Play stopped.");
        ShowStatusText.Text = "READY";
        ResumeFillerMusicIfIdle();
    }
}
