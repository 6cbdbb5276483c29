/*
 * Edits a singer's saved identity and history, remembers the mixer volumes, and names the window's
 * storage files. A rename first commits the name correction, then rebuilds the playlist dictionary
 * and list rows, passes the in-memory histories through CorrectSingerName, replaces the history
 * file, and refreshes the views and rotation. A merge runs the song archive merge and then the
 * same rename from source to destination. A delete journals every raw history name that resolves
 * to the singer before it changes the archive and the history file. Volume changes go through a
 * restartable timer and are ignored until the stored settings have been loaded.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;

namespace TordaLio;

public partial class MainWindow
{
    /// <summary>
    /// Changes every saved identity field for one singer as one coordinated local edit. Merging into an existing name
    /// adopts saved songs without overwriting songs that already exist under the destination name, and every open view
    /// is updated immediately so no stale name survives to be saved again later.
    /// </summary>
    private bool ChangeSingerIdentity(Window owner, string oldName, string newName)
    {
        // The correction is written first, so if it fails the method returns false before any
        // list, view or file has changed.
        try
        {
            _singerNameCorrections.Rename(oldName, newName);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            SilentMessageBox.Show(owner, "The corrected name could not be saved.\n\n" + exception.Message,
                "Edit Singer Name", MessageBoxButton.OK, MessageBoxImage.Warning,
                MessageBoxResult.None, MessageBoxOptions.None);
            return false;
        }

        // Only a singer with a saved playlist needs songs and list rows moved; the history lists
        // below are corrected either way.
        if (_singerPlaylists.ContainsKey(oldName))
        {
            // Snapshot of the key/value pairs, so the dictionary can be cleared and rebuilt in its
            // original order.
            var originalPlaylists = _singerPlaylists.ToArray();
            var destinationSongs = _singerPlaylists.TryGetValue(newName, out var existing)
                ? existing : [];
            foreach (var song in _singerPlaylists[oldName])
            {
                // A song counts as a duplicate when its non-blank file path matches, or when title
                // and artist both match, all ignoring case; && binds tighter than ||, so a blank
                // path falls back to the title-and-artist test. For example, an old "Song A" by
                // "X" with no path is skipped when the destination already holds "song a" by "x".
                if (!destinationSongs.Any(item =>
                        (!string.IsNullOrWhiteSpace(song.FilePath) &&
                         item.FilePath.Equals(song.FilePath, StringComparison.OrdinalIgnoreCase)) ||
                        item.Title.Equals(song.Title, StringComparison.OrdinalIgnoreCase) &&
                        item.Artist.Equals(song.Artist, StringComparison.OrdinalIgnoreCase)))
                    destinationSongs.Add(song);
            }

            // A rename that only changes letter case is not a merge, so the old entry is renamed
            // in place instead of dropped.
            var destinationAlreadyExists = _singerPlaylists.ContainsKey(newName) &&
                !oldName.Equals(newName, StringComparison.OrdinalIgnoreCase);
            _singerPlaylists.Clear();
            foreach (var playlist in originalPlaylists)
            {
                // The old key keeps its position under the new name, unless the destination
                // already exists; then it is dropped and the destination keeps its own position
                // with the combined songs.
                if (playlist.Key.Equals(oldName, StringComparison.OrdinalIgnoreCase))
                {
                    if (!destinationAlreadyExists)
                        _singerPlaylists.Add(newName, destinationSongs);
                }
                else
                {
                    _singerPlaylists.Add(playlist.Key,
                        playlist.Key.Equals(newName, StringComparison.OrdinalIgnoreCase)
                            ? destinationSongs : playlist.Value);
                }
            }

            // ToArray copies the rows first because removing from Items while enumerating it would
            // throw. In a merge the source row is removed because the destination already has one;
            // otherwise the row is retagged.
            foreach (var listedItem in SingerList.Items.OfType<ListBoxItem>().ToArray())
            {
                if (!string.Equals(listedItem.Tag as string, oldName, StringComparison.OrdinalIgnoreCase)) continue;
                if (destinationAlreadyExists) SingerList.Items.Remove(listedItem);
                else listedItem.Tag = newName;
            }
        }

        // OrderBy is stable, so entries already under the new name move to the front and all
        // others keep their order; the comparison uses the names before CorrectSingerName runs.
        _justKaraokeHistory = _justKaraokeHistory
            .OrderBy(entry => entry.Singer.Equals(newName, StringComparison.OrdinalIgnoreCase) ? 0 : 1)
            .Select(CorrectSingerName).ToArray();
        // The playback history gets the same reordering, but the list is cleared and refilled in
        // place instead of being replaced.
        var reordered = _localPlaybackHistory
            .OrderBy(entry => entry.Singer.Equals(newName, StringComparison.OrdinalIgnoreCase) ? 0 : 1).ToArray();
        _localPlaybackHistory.Clear();
        _localPlaybackHistory.AddRange(reordered);
        for (var index = 0; index < _localPlaybackHistory.Count; index++)
            _localPlaybackHistory[index] = CorrectSingerName(_localPlaybackHistory[index]);
        // Session entries are corrected without reordering.
        for (var index = 0; index < _songsSungThisSession.Count; index++)
            _songsSungThisSession[index] = CorrectSingerName(_songsSungThisSession[index]);
        try
        {
            // An unreadable history file is kept: the in-memory list would replace it with less.
            if (_playbackHistoryReadError is not null)
                throw new IOException(_playbackHistoryReadError);
            // Commit the resolved name to the durable local history itself, not only through the next
            // ordinary whole-file rewrite.
            File.WriteAllText(PlaybackHistoryFile + ".tmp",
                System.Text.Json.JsonSerializer.Serialize(_localPlaybackHistory));
            // Writing a .tmp sibling and moving it over the target means a failed write leaves the
            // previous history file in place.
            File.Move(PlaybackHistoryFile + ".tmp", PlaybackHistoryFile, overwrite: true);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // A failed history write only sets a tooltip; the name itself is already saved, so the
            // method still returns true.
            ShowStatusText.ToolTip = "Singer name saved; history order could not be saved: " + exception.Message;
        }

        // Each singer-name field that held the old name now holds the new one, so selection and
        // playback keep their singer.
        if (string.Equals(_selectedSinger, oldName, StringComparison.OrdinalIgnoreCase))
            _selectedSinger = newName;
        if (string.Equals(_currentlyPlayingSinger, oldName, StringComparison.OrdinalIgnoreCase))
            _currentlyPlayingSinger = newName;
        if (string.Equals(_playingQueuedSinger, oldName, StringComparison.OrdinalIgnoreCase))
            _playingQueuedSinger = newName;

        // Refreshing singer changes ListView selection notifications. Preserve the selected song's exact original
        // object.
        var preservedSong = SingerSongsList.SelectedItem;
        UpdateSingerListPresentation();
        UpdateSingerDisplay();
        SingerSongsList.SelectedItem = preservedSong;
        RefreshNextSingerTicker(false);
        SaveRotation(askBeforeDiscardingNextSinger: false, authoritative: false);

        // Remove returns true only when the old name was in the session, so the session file and
        // daily counter change only in that case.
        if (_showSession.Singers.Remove(oldName))
        {
            _showSession.Singers.Add(newName);
            SaveShowSession();
            UpdateDailySingerCounter();
        }
        return true;
    }

    /// <summary>
    /// Permanently removes exactly one singer's history. Other singers and their music files are left untouched.
    /// </summary>
    private bool DeleteHistorySinger(Window owner, string name)
    {
        // Deletion is refused during a history import or while this singer's queued song is
        // playing.
        if (_historyImportInProgress ||
            string.Equals(_playingQueuedSinger, name, StringComparison.OrdinalIgnoreCase))
        {
            SilentMessageBox.Show(owner, "Finish adding or stop this singer's song before deleting their history.",
                "Delete Singer", MessageBoxButton.OK, MessageBoxImage.None);
            return false;
        }
        if (SilentMessageBox.Show(owner,
                $"Permanently delete {name} and all their saved songs?\n\n" +
                "This also removes them from the current rotation. Other singers and music files stay unchanged.",
                "Delete Singer Permanently", MessageBoxButton.YesNo, MessageBoxImage.None) != MessageBoxResult.Yes)
            return false;
        try
        {
            // A corrupt whole-history file must stop this historical mutation outright. Do not journal a sibling and
            // then discard it merely because replacing the unreadable original fails a moment later.
            if (_playbackHistoryReadError is not null)
                throw new IOException(_playbackHistoryReadError);
            // Collects each raw history name that resolves to this singer, plus the name itself,
            // so older spellings are journaled too. For example, entries "Ann" and "ANN" that both
            // resolve to "Ann" give ["Ann", "ANN", "Ann"].
            var historyNames = _justKaraokeHistory
                .Where(entry => _singerNameCorrections.Resolve(entry.Singer)
                               .Equals(name, StringComparison.OrdinalIgnoreCase))
                .Select(entry => entry.Singer).Append(name).ToArray();
            _historyDeletions.Add(historyNames);
            _singerSongArchive.DeleteSinger(name, _singerNameCorrections.Resolve);
            // Unlike the journal, this filter matches only the raw stored name, ignoring case.
            var remaining = _localPlaybackHistory
                .Where(entry => !entry.Singer.Equals(name, StringComparison.OrdinalIgnoreCase)).ToList();
            File.WriteAllText(PlaybackHistoryFile + ".tmp",
                System.Text.Json.JsonSerializer.Serialize(remaining));
            File.Move(PlaybackHistoryFile + ".tmp", PlaybackHistoryFile, overwrite: true);
            // Once the replacement succeeds, the new file is also copied to the .last-good backup.
            File.Copy(PlaybackHistoryFile, PlaybackHistoryFile + ".last-good", overwrite: true);
            // In-memory lists and views change only after the file steps succeed; an exception
            // before here leaves them as they were.
            _localPlaybackHistory.Clear();
            _localPlaybackHistory.AddRange(remaining);
            _justKaraokeHistory = _justKaraokeHistory.Where(entry =>
                !entry.Singer.Equals(name, StringComparison.OrdinalIgnoreCase)).ToArray();
            _songsSungThisSession.RemoveAll(entry =>
                entry.Singer.Equals(name, StringComparison.OrdinalIgnoreCase));
            _singerPlaylists.Remove(name);
            foreach (var item in SingerList.Items.OfType<ListBoxItem>().Where(item =>
                         string.Equals(item.Tag as string, name, StringComparison.OrdinalIgnoreCase)).ToArray())
                SingerList.Items.Remove(item);
            // Clearing the selection keeps the display from showing the deleted singer.
            if (_selectedSinger.Equals(name, StringComparison.OrdinalIgnoreCase)) _selectedSinger = string.Empty;
            UpdateSingerListPresentation();
            UpdateSingerDisplay();
            RefreshNextSingerTicker(false);
            SaveRotation(askBeforeDiscardingNextSinger: false, authoritative: false);
            return true;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // Any I/O or access failure, including the corrupt-history case raised above, ends
            // here with a message and a false result.
            SilentMessageBox.Show(owner, "The history deletion could not finish.\n\n" +
                                  exception.Message, "Delete Singer", MessageBoxButton.OK,
                MessageBoxImage.None, MessageBoxResult.None, MessageBoxOptions.None);
            return false;
        }
    }

    /// <summary>
    /// Folds source into destination: the song archive merges first, then ChangeSingerIdentity
    /// renames source to destination and combines the playlists in memory. The result is false when
    /// the names match ignoring case, an import is running, either singer's song is playing, the
    /// host declines, or a step fails.
    /// </summary>
    private bool MergeHistorySingers(Window owner, string destination, string source)
    {
        if (_historyImportInProgress || destination.Equals(source, StringComparison.OrdinalIgnoreCase))
            return false;
        if (string.Equals(_playingQueuedSinger, destination, StringComparison.OrdinalIgnoreCase) ||
            string.Equals(_playingQueuedSinger, source, StringComparison.OrdinalIgnoreCase))
        {
            SilentMessageBox.Show(owner, "Stop this singer's song before merging their saved history.",
                "Merge Singers", MessageBoxButton.OK, MessageBoxImage.None);
            return false;
        }
        if (SilentMessageBox.Show(owner,
                $"Keep: {destination}\nMerge from: {source}\n\n" +
                $"Combine their saved songs under {destination}? Existing songs keep their saved key and tempo. For duplicates, the destination's settings take priority.",
                "Merge Singers", MessageBoxButton.YesNo, MessageBoxImage.None) != MessageBoxResult.Yes)
            return false;
        try
        {
            // If the archive merge fails, nothing else has changed and the rename is not
            // attempted.
            _singerSongArchive.MergeSingers(destination, source, _singerNameCorrections.Resolve);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            SilentMessageBox.Show(owner, "Singer songs could not be merged.\n\n" + exception.Message,
                "Merge Singers", MessageBoxButton.OK, MessageBoxImage.None);
            return false;
        }
        return ChangeSingerIdentity(owner, source, destination);
    }

    /// <summary>
    /// Reads the stored volumes and pushes them into the sliders and the quick-play player; the
    /// timer's save handler is attached here.
    /// </summary>
    private void LoadRememberedVolumes()
    {
        _volumeSaveTimer.Tick += (_, _) => SaveRememberedVolumes();
        try
        {
            var settings = _volumeSettingsStore.Load();
            _fillerStartFadeSeconds = settings.FillerStartFadeSeconds;
            UpdateFillerFadeButton();
            // Any save queued while these values are set is dropped, because _volumeSettingsReady
            // is still false.
            VolumeSlider.Value = settings.Karaoke;
            FillerVolumeSlider.Value = settings.Filler;
            QuickEffectVolumeSlider.Value = settings.Effects;
            // Quick play is stored as a percentage and used as a 0–1 volume: a stored 80 gives
            // 0.8.
            _quickPlayVolume = settings.QuickPlay / 100.0;
            _quickPlayPlayer.Volume = _quickPlayVolume;
        }
        catch (IOException exception)
        {
            // Only an IOException is caught here. The ready flag is still set afterwards, but the
            // store refuses to save over the unread file.
            ShowStatusText.ToolTip = exception.Message;
        }
        _volumeSettingsReady = true;
    }

    /// <summary>
    /// Stop then Start restarts the interval, so a burst of slider moves produces one save once
    /// changes pause for a full interval.
    /// </summary>
    private void QueueVolumeSettingsSave()
    {
        if (!_volumeSettingsReady) return;   // The slider's initial value must never replace a settings file that has not been read yet.
        _volumeSaveTimer.Stop();
        _volumeSaveTimer.Start();
    }

    private void SaveRememberedVolumes()
    {
        // Stopping the timer turns each tick into a single save instead of a repeating one.
        _volumeSaveTimer.Stop();
        if (!_volumeSettingsReady) return;
        try
        {
            // Quick play goes back to a percentage here, so 0.8 is stored as 80.
            _volumeSettingsStore.Save(new VolumeSettings
            {
                Karaoke = VolumeSlider.Value,
                Filler = FillerVolumeSlider.Value,
                QuickPlay = _quickPlayVolume * 100,
                Effects = QuickEffectVolumeSlider.Value,
                FillerStartFadeSeconds = _fillerStartFadeSeconds
            });
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            ShowStatusText.ToolTip = "Volume settings could not be saved: " + exception.Message;
        }
    }

    /// <summary>
    /// Converts the slider's percentage to a 0–1 volume, e.g. 50 gives 0.5.
    /// </summary>
    private double FillerMusicVolume => FillerVolumeSlider.Value / 100.0;

    /// <summary>
    /// AppDataFolder resolves to the same Root/TordaLio folder used by the paths below.
    /// </summary>
    private static string PlaybackHistoryFile => Path.Combine(AppDataFolder, "played-song-history.json");

    private static string AdStorageFolder =>
        Path.Combine(IntegrationPaths.Root, "TordaLio", "BetweenSongAds");

    private static string AdSettingsFile =>
        Path.Combine(IntegrationPaths.Root, "TordaLio", "advertisements.json");

    private static string RotationStorageFile =>
        Path.Combine(IntegrationPaths.Root, "TordaLio", "rotation.json");

    /// <summary>
    /// The backup is the rotation file name with .last-good appended, matching the history backup
    /// written on delete.
    /// </summary>
    private static string RotationBackupFile => RotationStorageFile + ".last-good";

    private static string NextSingerTickerCountFile =>
        Path.Combine(IntegrationPaths.Root, "TordaLio", "next-singer-ticker-count.txt");

    private static string QuickEffectsStorageFile =>
        Path.Combine(IntegrationPaths.Root, "TordaLio", "quick-effects.json");

    private static string QuickEffectNamesStorageFile =>
        Path.Combine(IntegrationPaths.Root, "TordaLio", "quick-effect-names.json");

    private static string ThemeStorageFile =>
        Path.Combine(IntegrationPaths.Root, "TordaLio", "theme.json");

    private static string ImportedSongsStorageFile =>
        Path.Combine(IntegrationPaths.Root, "TordaLio", "imported-songs.json");

    private static string AppDataFolder => Path.Combine(IntegrationPaths.Root, "TordaLio");

    /// <summary>
    /// The index must lie within DefaultQuickEffectFiles; the file is looked up in
    /// Assets/SoundEffects under the app's base directory.
    /// </summary>
    private static string GetBundledQuickEffectPath(int index) =>
        Path.Combine(AppContext.BaseDirectory, "Assets", "SoundEffects", DefaultQuickEffectFiles[index]);
}
