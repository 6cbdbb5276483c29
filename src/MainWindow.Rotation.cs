/*
 * Keeps the singer rotation in memory and on disk, and fills it and the song library from folder
 * scans and a read-only karaoke catalogue database. LoadRotation reads the main rotation file, or
 * the backup if the main file fails, and rebuilds the singer list. SaveRotation writes the
 * rotation back in list order, using a temporary file and a rolling backup. The scan handlers
 * share one cancellation source, so pressing a scan button while a scan runs cancels that scan
 * instead of starting another. Catalogue imports replace the song library and the filtered singer
 * history.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Forms = System.Windows.Forms;

namespace TordaLio;

public partial class MainWindow
{
    private void LoadRotation()
    {
        // Stays null until one file yields a non-null dictionary; only then is the in-memory
        // rotation replaced.
        Dictionary<string, List<SongAssignment>>? saved = null;
        // Holds the last read failure; it is reported only when neither file produced data.
        Exception? readError = null;

        // The main file is tried first and the backup second, so a damaged main file falls back to
        // the previous save.
        foreach (var path in new[] { RotationStorageFile, RotationBackupFile })
        {
            // Missing backups are expected and are not app errors.
            if (!File.Exists(path)) continue;
            try
            {
                // JSON property names remain case-insensitive.
                saved = JsonSerializer.Deserialize<Dictionary<string, List<SongAssignment>>>(
                    File.ReadAllText(path),
                    new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                // A file containing JSON null deserializes to null without throwing, so the loop
                // moves on to the backup.
                if (saved is not null) break;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
            {
                readError = ex;
            }
        }

        if (saved is not null)
        {
            // If both files are missing, nothing is cleared and no warning appears, so the current
            // rotation stays as it is.
            _singerPlaylists.Clear();
            foreach (var pair in saved.Where(pair => !string.IsNullOrWhiteSpace(pair.Key)))
            {
                // Saved names that resolve to the same corrected name are merged: if A holds 2
                // songs, B holds 3 and both resolve to C, then C gets all 5, with A's songs first.
                string corrected = _singerNameCorrections.Resolve(pair.Key);
                if (!_singerPlaylists.TryGetValue(corrected, out var songs))
                    _singerPlaylists[corrected] = songs = new List<SongAssignment>();
                // A null song list in the file counts as an empty list, so the singer is still
                // kept.
                songs.AddRange(pair.Value ?? new List<SongAssignment>());
            }
        }
        else if (readError is not null)
        {
            SilentMessageBox.Show($"The saved singer rotation could not be read. The current list was kept.\n\n{readError.Message}",
                "Singer Rotation", MessageBoxButton.OK, MessageBoxImage.Warning);
        }

        SingerList.Items.Clear();
        // The list box is rebuilt from the dictionary keys, so its order follows the dictionary's
        // enumeration order.
        foreach (var singer in _singerPlaylists.Keys) SingerList.Items.Add(CreateSingerListItem(singer));
        UpdateSingerListPresentation();
        // With no singers, the selection is reset and the display refreshed; otherwise the first
        // singer is selected only if nothing is selected yet.
        if (SingerList.Items.Count == 0)
        {
            _selectedSinger = string.Empty;
            UpdateSingerDisplay();
        }
        else if (SingerList.SelectedIndex < 0) SingerList.SelectedIndex = 0;
    }

    private ListBoxItem CreateSingerListItem(string singerName)
    {
        // Tag holds the singer name used as the key, which SaveRotation reads back; Content is
        // only what is shown.
        return new ListBoxItem
        {
            Content = singerName,
            Tag = singerName,
            Style = (Style)FindResource("SingerRotationItemStyle"),
            Padding = new Thickness(7, 2, 7, 2)
        };
    }

    /// <summary>
    /// announce and askBeforeDiscardingNextSinger let the stage ticker be refreshed for the new
    /// order; callers that refreshed it themselves pass false. saveShare false leaves the permanent
    /// singer-song archive to a caller that records history itself, toast false reports a failure
    /// in the status tooltip instead of a message box, and authoritative false keeps the backup of
    /// the previous save.
    /// </summary>
    private bool SaveRotation(bool restorePlayed = false, bool clear = false, bool saveShare = true, bool announce = true,
        bool toast = true, bool askBeforeDiscardingNextSinger = true, bool authoritative = true)
    {
        // After the shutdown save has run, later calls report success without writing, so that
        // save is the last one.
        if (_rotationShutdownSaved) return true;
        // The ticker refresh is skipped when restoring played songs or clearing the rotation.
        if (!restorePlayed && !clear && announce && askBeforeDiscardingNextSinger) RefreshNextSingerTicker(true);
        var temporaryFile = RotationStorageFile + ".tmp";
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(RotationStorageFile)!);
            // Singers are taken in list-box order, keeping only items whose Tag names a playlist;
            // the dictionary compares names case-insensitively.
            var ordered = SingerList.Items.OfType<ListBoxItem>().Select(i => i.Tag as string)
                .Where(n => !string.IsNullOrWhiteSpace(n) && _singerPlaylists.ContainsKey(n)).ToDictionary(n => n!, n => _singerPlaylists[n!], StringComparer.OrdinalIgnoreCase);
            // Playlists with no list-box item are appended after the listed singers, so no singer
            // is left out of the file.
            foreach (var pair in _singerPlaylists.Where(pair => !ordered.ContainsKey(pair.Key))) ordered.Add(pair.Key, pair.Value);
            // The archive is given the full rotation before restoring or clearing changes it.
            if (saveShare) _singerSongArchive.Remember(ordered);
            if (restorePlayed)
            {
                // Return every song sung this session to its singer's list.
                foreach (var pair in ordered.ToArray())
                {
                    // ToList makes a copy, so restored songs reach only the saved file and the
                    // live playlists stay unchanged.
                    var songs = pair.Value.ToList();
                    // The session list is walked newest first. A song is skipped when
                    // IsDuplicateSong matches an entry already in the list, so a song sung twice
                    // is restored once.
                    foreach (var played in _songsSungThisSession.AsEnumerable().Reverse().Where(e => e.Singer.Equals(pair.Key, StringComparison.OrdinalIgnoreCase)))
                        if (!songs.Any(e => IsDuplicateSong(e, played.SongTitle, played.SongArtist, played.SongPath)))
                            songs.Add(new(played.SongTitle, played.SongArtist, played.KeyChange, played.SongPath) { Multiplex = played.Multiplex, TempoPercent = played.TempoPercent });
                    // The loop runs over a snapshot taken with ToArray, so each singer's entry in
                    // ordered can be replaced inside it.
                    ordered[pair.Key] = songs;
                }
            }
            // Clearing writes an empty JSON object, so the next load starts with no singers.
            if (clear) ordered.Clear();
            var json = JsonSerializer.Serialize(ordered, new JsonSerializerOptions { WriteIndented = true });
            // The new content goes to a temporary file first, so a failed write leaves the main
            // file as it was.
            File.WriteAllText(temporaryFile, json);
            // The previous main file is copied to the backup before it is replaced, so the backup
            // holds the save before this one.
            if (authoritative && File.Exists(RotationStorageFile)) File.Copy(RotationStorageFile, RotationBackupFile, overwrite: true);
            File.Move(temporaryFile, RotationStorageFile, overwrite: true);
            // After a restore or a clear, the backup is overwritten with the new content, so a
            // fallback load cannot bring back the older rotation.
            if (restorePlayed || clear) File.Copy(RotationStorageFile, RotationBackupFile, overwrite: true);
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            if (!toast) ShowStatusText.ToolTip = "The singer rotation could not be saved: " + ex.Message;
            else SilentMessageBox.Show($"The singer and playlist change is active now but could not be saved for next time.\n\n{ex.Message}",
                "Save Singer Rotation", MessageBoxButton.OK, MessageBoxImage.Warning);
            return false;
        }
        finally
        {
            // Removes a temporary file left by a failed write; failures here are ignored so the
            // save result and any warning stand.
            try { if (File.Exists(temporaryFile)) File.Delete(temporaryFile); }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
    }

    private async void SyncSingers_Click(object sender, RoutedEventArgs e)
    {
        // If a scan is running, this click cancels it and returns.
        if (CancelSongScanIfActive()) return;
        if (SilentMessageBox.Show(
            "Look through available drives for singer folders and their karaoke/video songs, and refresh JustKaraoke singer history? This includes locally synced folders. Online-only cloud files may need to be synced first.",
            "Sync Singers", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;

        var cancellation = new CancellationTokenSource();
        // The shared field lets CancelSongScanIfActive cancel this scan from any scan button.
        _songScanCancellation = cancellation;
        var previousStatus = ShowStatusText.Text;
        // The sync-singers button becomes the cancel button and stays enabled; the other scan
        // buttons are disabled until the finally block.
        SyncJustKaraokeButton.Content = "CANCEL";
        SyncJustKaraokeButton.ToolTip = "Stop the singer scan";
        SyncJustKaraokeButton.IsEnabled = true;
        SyncSongsButton.IsEnabled = false;
        ImportSongsButton.IsEnabled = false;
        ShowStatusText.Text = "SYNCING SINGERS...";
        try
        {
            var roots = GetAvailableSongScanRoots();
            // Progress is created on the UI thread, so the folder counts it reports update the
            // status text on that thread.
            var progress = new Progress<int>(count => ShowStatusText.Text = $"SEARCHING... {count:N0} FOLDERS");
            var folderSingers = await Task.Run(() => ScanSingerFolders(roots, _songLibrary.ToArray(), progress, cancellation.Token));
            JustKaraokeImport? imported = null;
            string? databaseNote = null;
            // A catalogue read failure is kept as a note in the result message and does not stop
            // the folder results from being merged.
            try { imported = await Task.Run(() => JustKaraokeRepository.ImportReadOnly(JustKaraokeRepository.DefaultDatabasePath)); }
            catch (Exception ex) { databaseNote = $"JustKaraoke history could not be refreshed: {ex.Message}"; }
            // Checked after both background steps, so a cancelled scan throws here before any
            // history or playlist is changed.
            cancellation.Token.ThrowIfCancellationRequested();

            if (imported is not null)
            {
                // History is dropped when either the raw or the corrected singer name has been
                // deleted, and the rest gets corrected names.
                _justKaraokeHistory = imported.History.Where(entry => !_historyDeletions.Contains(entry.Singer) && !_historyDeletions.Contains(_singerNameCorrections.Resolve(entry.Singer))).Select(CorrectSingerName).ToArray();
            }

            var addedSingers = 0;
            var addedSongs = 0;
            foreach (var (singerName, songs) in folderSingers)
            {
                // Folder names are corrected the same way as saved names, so a folder whose name
                // is a variant adds to the existing singer.
                var displayName = _singerNameCorrections.Resolve(singerName);
                if (!_singerPlaylists.TryGetValue(displayName, out var assignments))
                {
                    assignments = new List<SongAssignment>();
                    _singerPlaylists[displayName] = assignments;
                    SingerList.Items.Add(CreateSingerListItem(displayName));
                    // Only singers new to the rotation are added to the list and recorded for the
                    // day.
                    RecordDailySinger(displayName);
                    addedSingers++;
                }

                foreach (var song in songs)
                {
                    // Songs already in the singer's list are skipped, so running the scan again
                    // adds nothing new.
                    if (!assignments.Any(existing => IsDuplicateSong(existing, song.Title, song.Artist, song.FilePath)))
                    {
                        assignments.Add(new SongAssignment(song.Title, song.Artist, 0, song.FilePath));
                        addedSongs++;
                    }
                }
            }

            // Saving happens only when something was added, so a scan that finds nothing leaves
            // the files untouched.
            if (addedSingers > 0 || addedSongs > 0) SaveRotation();
            UpdateSingerListPresentation();
            if (!string.IsNullOrWhiteSpace(_selectedSinger)) UpdateSingerDisplay();
            // Names are trimmed, blanks dropped and case ignored: "Ann", " ann" and "" count as
            // one singer.
            var historySingerCount = _justKaraokeHistory.Select(entry => entry.Singer.Trim()).Where(name => name.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).Count();
            ShowStatusText.Text = $"{_songLibrary.Count:N0} SONGS";
            var resultMessage = $"Singer folder scan complete.\n\nNew singers added: {addedSingers:N0}\nSongs added to singer playlists: {addedSongs:N0}\nSinger folders found: {folderSingers.Count:N0}";
            if (imported is not null)
                resultMessage += $"\n\nJustKaraoke history refreshed: {historySingerCount:N0} singers, {imported.History.Count:N0} entries (available through SINGER HISTORY).";
            if (databaseNote is not null)
                resultMessage += "\n\n" + databaseNote;
            ShowStatusText.ToolTip = "Singer playlists were synced from recognized singer folders and history CSV exports; JustKaraoke history is available in Singer History.";
            SilentMessageBox.Show(resultMessage, "Sync Singers", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (OperationCanceledException)
        {
            ShowStatusText.Text = previousStatus;
            SilentMessageBox.Show("Singer scan canceled. Changes from this scan were not added.", "Sync Singers", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            ShowStatusText.Text = previousStatus;
            SilentMessageBox.Show($"Hoster Plus couldn't complete the singer scan.\n\n{ex.Message}", "Sync Singers", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            // The field is cleared only if it still points to this scan's source, so a newer
            // scan's source is not removed.
            if (ReferenceEquals(_songScanCancellation, cancellation)) _songScanCancellation = null;
            cancellation.Dispose();
            SyncJustKaraokeButton.Content = "SYNC SINGERS";
            SyncJustKaraokeButton.ToolTip = "Find singer folders and history CSV exports; refresh JustKaraoke singer history";
            SyncJustKaraokeButton.IsEnabled = true;
            SyncSongsButton.IsEnabled = true;
            ImportSongsButton.IsEnabled = true;
        }
    }

    private async Task SyncJustKaraokeAsync(bool automatic)
    {
        SyncJustKaraokeButton.IsEnabled = false;
        ShowStatusText.Text = "SYNCING...";
        RefreshShowStatusColor();
        try
        {
            // The catalogue is only read; a failure goes to the catch block, and the library keeps
            // its previous songs.
            var imported = await Task.Run(() => JustKaraokeRepository.ImportReadOnly(JustKaraokeRepository.DefaultDatabasePath));
            // Applied before caching, so the songs are available even if the local copy cannot be
            // written.
            ApplyImportedCatalog(imported);
            string? cacheFailure = null;
            try { await Task.Run(() => JustKaraokeRepository.SaveCachedImport(imported)); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { cacheFailure = "Catalog loaded, but this computer could not save its local catalog copy."; }
            _showAllSongs = true;
            ShowStatusText.Text = $"{_songLibrary.Count:N0} SONGS";
            RefreshShowStatusColor();
            RefreshSongSearchResults();
            ShowStatusText.ToolTip = cacheFailure ?? "Song catalog loaded. Singer names and history are managed in Hoster Plus.";
        }
        catch (Exception ex)
        {
            ShowStatusText.Text = "SYNC FAILED";
            RefreshShowStatusColor();
            NoSearchResultsText.Text = "Checking this computer for karaoke files. Your imported songs remain available.";
            NoSearchResultsText.Visibility = Visibility.Visible;
            // Automatic syncs fail without a dialog and show only the status text and the search
            // hint.
            if (!automatic)
                SilentMessageBox.Show("Hoster Plus could not read the JustKaraoke catalog at C:\\JSTFiles\\collections.mdb.\n\nThe source database is only read; Hoster Plus does not write to it.\n\nDetails: " + ex.Message,
                    "JustKaraoke Sync", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            SyncJustKaraokeButton.IsEnabled = true;
        }
    }

    private void ApplyImportedCatalog(JustKaraokeImport imported)
    {
        // History lookup caches are reset together with the library, so they are built again
        // against the new songs.
        _songLibrary.Clear();
        _historySongLookupTask = null;
        _historyPathLookup = null;
        _historySearchPaths = null;
        // Songs imported from local folders are added back after the catalogue songs, so a
        // catalogue refresh does not lose them.
        MergeCatalogSongs(imported.Songs.Concat(_locallyImportedSongs.Select(data => data.ToSong())));
        _justKaraokeHistory = imported.History.Where(entry => !_historyDeletions.Contains(entry.Singer) && !_historyDeletions.Contains(_singerNameCorrections.Resolve(entry.Singer))).Select(CorrectSingerName).ToArray();
        _showAllSongs = true;
        RefreshSongSearchResults();
    }

    private async void ImportSongs_Click(object sender, RoutedEventArgs e)
    {
        if (CancelSongScanIfActive()) return;
        using var dialog = new Forms.FolderBrowserDialog
        {
            Description = "Choose the folder containing your newly downloaded songs. Hoster Plus will include supported files in its subfolders.",
            UseDescriptionForTitle = true,
            ShowNewFolderButton = false
        };
        // A cancelled dialog or an empty selection returns without scanning.
        if (dialog.ShowDialog() != Forms.DialogResult.OK || string.IsNullOrWhiteSpace(dialog.SelectedPath)) return;
        // Only the chosen folder is scanned, with the default scan options.
        await ScanSongLocationsAsync(new[] { dialog.SelectedPath });
    }

    private async void SyncSongs_Click(object sender, RoutedEventArgs e)
    {
        if (CancelSongScanIfActive()) return;
        if (SilentMessageBox.Show(
            "Scan the available drives for karaoke and video files? You can also choose cloud folders such as OneDrive, Google Drive, or Dropbox. Only files available on this computer can be scanned; online-only files may need to be downloaded by the cloud app first. Existing song paths will be skipped. The JustKaraoke database is read-only.",
            "Sync Songs", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        var availableRoots = GetAvailableSongScanRoots().ToList();

        // Cloud folders can also be selected manually.
        var knownCloudRoots = GetKnownCloudScanRoots();
        var customCloudRoots = new List<string>();
        var includeCloud = SilentMessageBox.Show(
            "Would you like to choose a cloud-storage folder to include? Choose Yes to select a locally available OneDrive, Google Drive, Dropbox, or other cloud folder.",
            "Include Cloud Storage", MessageBoxButton.YesNo, MessageBoxImage.Question);

        while (includeCloud == MessageBoxResult.Yes)
        {
            using var cloudDialog = new Forms.FolderBrowserDialog();
            cloudDialog.Description = "Choose the locally available folder for the cloud service you want to scan (for example, OneDrive, Google Drive, or Dropbox). Online-only files must be downloaded by that service first.";
            cloudDialog.UseDescriptionForTitle = true;
            cloudDialog.ShowNewFolderButton = false;
            if (cloudDialog.ShowDialog() != Forms.DialogResult.OK || string.IsNullOrWhiteSpace(cloudDialog.SelectedPath)) break;

            var path = Path.GetFullPath(cloudDialog.SelectedPath);
            // Paths are made absolute and compared case-insensitively, so choosing the same folder
            // twice adds it once.
            if (!customCloudRoots.Contains(path, StringComparer.OrdinalIgnoreCase)) customCloudRoots.Add(path);

            includeCloud = SilentMessageBox.Show(
                "Cloud folder added. Would you like to choose another cloud folder?",
                "Include Cloud Storage", MessageBoxButton.YesNo, MessageBoxImage.Question);
        }

        // This check runs after the cloud prompts; when no drive is available, the chosen cloud
        // folders are not scanned either.
        if (availableRoots.Count == 0)
        {
            SilentMessageBox.Show("No available drives could be scanned.", "Sync Songs", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // Drive roots are scanned with every file included, together with the chosen folders and
        // the detected cloud roots.
        await ScanSongLocationsAsync(availableRoots, fullSync: true, cloudFolders: customCloudRoots, knownCloudRoots: knownCloudRoots);
    }

    /// <summary>
    /// Returns true when a scan was running and was asked to stop; callers then return at once. The
    /// owning handler disposes the source in its finally block.
    /// </summary>
    private bool CancelSongScanIfActive()
    {
        if (_songScanCancellation is null) return false;
        _songScanCancellation.Cancel();
        return true;
    }
}
