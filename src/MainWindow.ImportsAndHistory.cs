/*
 * Checks song folders for new karaoke files at startup, saves them to an imported-songs JSON file,
 * and records each singer performance to a playback history file. A thread-pool scan returns
 * songs, which are merged into `_songLibrary` and saved with the temp file, move, then
 * ".last-good" copy pattern. Both the history file and the imported-songs file are loaded from the
 * primary file first and the backup second. `MergeCatalogSongs` clears the cached path lookups,
 * and `ResolveHistorySongFileAsync` rebuilds them lazily. A history import resolves each row to a
 * playable file, queues it for the singer, and saves the rotation after each added song.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

namespace TordaLio;

/// <summary>
/// Main karaoke host window: manages singer playlists and karaoke playback.
/// </summary>
public partial class MainWindow : Window
{
	private async Task ScanAtStartupAsync()
	{
		try
		{
			// Full paths already in the catalogue, compared case-insensitively; paths that resolve
			// to empty are dropped before being handed to the scan.
			var known = _songLibrary
				.Select(song => SafeFullPath(song.FilePath)).Where(path => path.Length > 0)
				.ToHashSet(StringComparer.OrdinalIgnoreCase);
			var roots = GetAvailableSongScanRoots().ToList();
			var mp4 = GetMp4KaraokeFolder();
			// The MP4 folder is added only when no existing root covers it. For example, with root
			// C:\Songs, the folder C:\Songs\MP4 is not added again.
			if (!string.IsNullOrWhiteSpace(mp4) && !roots.Any(root => IsPathWithin(mp4, root))) roots.Add(mp4);
			var progress = new Progress<int>(count =>
			{
				// The scan may still report progress after shutdown has saved the rotation or the
				// window has unloaded, so tooltip updates are skipped in that case.
				if (IsLoaded && !_rotationShutdownSaved)
					ShowStatusText.ToolTip = $"Checking for new karaoke: {count:N0} files checked. Your saved catalog is ready to search.";
			});
			var result = await Task.Run(() => ScanSongFolders(roots, known, progress, _startupScanCancellation.Token, null, null));
			// The state is checked again after the await, because the window may have closed while
			// the scan ran.
			if (_rotationShutdownSaved || !IsLoaded) return;
			// The set is rebuilt here rather than reusing `known`, because `_songLibrary` may have
			// changed during the scan. `HashSet.Add` returns false for a path already present,
			// which also drops duplicates within the scan result.
			var current = _songLibrary.Select(song => SafeFullPath(song.FilePath))
				.ToHashSet(StringComparer.OrdinalIgnoreCase);
			var additions = result.Songs.Where(song => current.Add(SafeFullPath(song.FilePath))).ToArray();
			_locallyImportedSongs.AddRange(additions.Select(ImportedSongData.FromSong));
			MergeCatalogSongs(additions);
			// The background save gets a copy, so it never enumerates a list that the UI thread
			// can still change.
			var snapshot = _locallyImportedSongs.ToList();
			await Task.Run(() => SaveLocallyImportedSongs(snapshot));
			if (_rotationShutdownSaved) return;
			RefreshSongSearchResults();
			ShowStatusText.Text = $"{_songLibrary.Count:N0} SONGS";
			ShowStatusText.ToolTip = $"Startup scan complete: {additions.Length:N0} new songs. {result.Inaccessible:N0} inaccessible locations/files. Saved songs remain in the catalog.";
		}
		catch (OperationCanceledException) { }
		catch (Exception ex)
		{
			if (!_rotationShutdownSaved) ShowStatusText.ToolTip = "New-song scan could not finish: " + ex.Message + ". Your saved catalog is still available.";
		}
	}

	/// <summary>
	/// Both sides are made absolute and trailing separators are removed. The separator is then
	/// appended to the parent before the prefix test. So C:\Songs\MP4 is within C:\Songs, but
	/// C:\SongsOld is not, and equal paths count as within. Malformed paths return false.
	/// </summary>
	private static bool IsPathWithin(string path, string parent)
	{
		try
		{
			var full = Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
			var folder = Path.GetFullPath(parent).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
			return full.Equals(folder, StringComparison.OrdinalIgnoreCase) ||
				full.StartsWith(folder + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
		}
		catch (Exception ex) when (ex is ArgumentException or IOException) { return false; }
	}

	/// <summary>
	/// Builds a `Song` from a file name. MP4 names are tried first as "title, two or more spaces,
	/// artist"; other files, and MP4 names without such a split, fall back to "artist - title[ -
	/// number]".
	/// </summary>
	private static Song CreateSongFromFile(string path)
	{
		var baseName = Path.GetFileNameWithoutExtension(path);
		if (Path.GetExtension(path).Equals(".mp4", StringComparison.OrdinalIgnoreCase))
		{
			var karaokeToken = baseName.IndexOf(" - Karaoke", StringComparison.OrdinalIgnoreCase);
			var karaokeDashToken = baseName.IndexOf(" karaoke - ", StringComparison.OrdinalIgnoreCase);
			// When both markers appear, " - Karaoke" wins over " karaoke - ". Everything from the
			// chosen marker onward is cut off.
			var token = karaokeToken >= 0 ? karaokeToken : karaokeDashToken;
			if (token >= 0) baseName = baseName[..token].TrimEnd();
			// For example, "My Song  The Band - Karaoke Version" becomes "My Song  The Band". That
			// splits into ["My Song", "The Band"], giving title "My Song" and artist "The Band".
			// With more fields, only the last one is the artist.
			var fields = Regex.Split(baseName, @"\s{2,}", RegexOptions.CultureInvariant)
				.Where(field => !string.IsNullOrWhiteSpace(field)).ToArray();
			if (fields.Length >= 2)
			{
				var splitArtist = fields[^1].Trim();
				return new Song(
					string.Join(" ", fields[..^1]).Trim(), splitArtist,
					"MP4", Path.GetFullPath(path), string.Empty);
			}
		}
		// With no " - ", the whole name becomes the title and the artist stays empty.
		var parts = baseName.Split(" - ", StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
		var artist = string.Empty;
		var title = baseName;
		var number = string.Empty;

		if (parts.Length >= 2)
		{
			artist = parts[0];
			title = string.Join(" - ", parts.Skip(1));
			// A trailing part with any digit becomes the number. "Artist - Title - 01" gives
			// number "01" and title "Title". "Artist - Title - Part 2" also loses "Part 2" from
			// the title.
			if (parts.Length >= 3 && parts[^1].Any(char.IsDigit))
			{
				number = parts[^1];
				title = string.Join(" - ", parts.Skip(1).SkipLast(1));
			}
		}

		// A .zip file, or any file with a sibling .cdg of the same base name, is labelled "MP3 +
		// CDG". Other files use their upper-cased extension, so a lone .mp3 is "MP3".
		var format = Path.GetExtension(path).Equals(".mp4", StringComparison.OrdinalIgnoreCase)
			? "MP4"
			: Path.GetExtension(path).Equals(".zip", StringComparison.OrdinalIgnoreCase) ||
			  File.Exists(Path.ChangeExtension(path, ".cdg"))
				? "MP3 + CDG"
				: Path.GetExtension(path).TrimStart('.').ToUpperInvariant();
		return new Song(title, artist, format, Path.GetFullPath(path), number);
	}

	/// <summary>
	/// This is the path key used for catalogue and playlist comparisons. Null or blank input gives
	/// an empty string. An invalid path falls back to the trimmed raw text instead of throwing.
	/// </summary>
	private static string SafeFullPath(string? path)
	{
		if (string.IsNullOrWhiteSpace(path)) return string.Empty;
		try { return Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar); }
		catch { return path.Trim(); }
	}

	/// <summary>
	/// Collapses every run of whitespace to one space and trims the ends, so "  A   B " becomes "A
	/// B".
	/// </summary>
	private static string NormalizeSongText(string value) =>
		string.Join(' ', value.Trim().Split(default(char[]), StringSplitOptions.RemoveEmptyEntries));

	private void LoadLocallyImportedSongs()
	{
		// The primary file is tried before the backup, and the first one that parses to a non-null
		// list is used. A file that is missing, unreadable, or bad JSON moves on to the next. If
		// neither works, the list is left unchanged.
		foreach(var file in new[]{ImportedSongsStorageFile,ImportedSongsStorageFile+".last-good"}){
			try{ if(!File.Exists(file))continue; var data=JsonSerializer.Deserialize<List<ImportedSongData>>(File.ReadAllText(file)); if(data==null)continue; _locallyImportedSongs.AddRange(data); }
			catch(Exception ex) when(ex is IOException or UnauthorizedAccessException or JsonException){continue;}
			break;
		}
	}

	private static void SaveLocallyImportedSongs(List<ImportedSongData> songs)
	{
		// Saves are serialized through the lock. The existing file is read first so entries not in
		// `songs` are kept.
		lock(ImportedCatalogSaveLock){
		Directory.CreateDirectory(Path.GetDirectoryName(ImportedSongsStorageFile)!);
		var bySource=new Dictionary<string,ImportedSongData>(StringComparer.OrdinalIgnoreCase);
		foreach(var file in new[]{ImportedSongsStorageFile,ImportedSongsStorageFile+".last-good"}) {
			// Entries are keyed by raw `FilePath`, case-insensitive. The first file that reads
			// successfully stops the loop, so the backup is read only if the primary fails.
			try { if(!File.Exists(file))continue; foreach(var song in JsonSerializer.Deserialize<List<ImportedSongData>>(File.ReadAllText(file))??[]) if(!string.IsNullOrWhiteSpace(song.FilePath)) bySource[song.FilePath]=song; break; }
			catch(Exception ex) when(ex is IOException or UnauthorizedAccessException or JsonException){}
		}
		// Entries in `songs` replace stored entries that have the same path.
		foreach(var song in songs)
			if(!string.IsNullOrWhiteSpace(song.FilePath)) bySource[song.FilePath] = song;
		var temp = ImportedSongsStorageFile + ".tmp";
		// Writing to a temp file and moving it over the primary means an interrupted write leaves
		// the previous file intact. The backup is copied only after the move succeeds. Write
		// failures propagate to the caller.
		File.WriteAllText(temp, JsonSerializer.Serialize(bySource.Values));
		File.Move(temp,ImportedSongsStorageFile,true);
		File.Copy(ImportedSongsStorageFile,ImportedSongsStorageFile+".last-good",true);
		}
	}

	private void MergeCatalogSongs(IEnumerable<Song> songs)
	{
		// Only eligibility entries cached as false are discarded; true entries survive the merge.
		foreach (var path in _karaokeSearchEligibility.Where(pair => !pair.Value).Select(pair => pair.Key).ToArray()) _karaokeSearchEligibility.TryRemove(path, out _);
		_karaokeGraphicsByFolder.Clear();
		var knownPaths = _songLibrary.Select(song => SafeFullPath(song.FilePath))
			.Where(path => path.Length > 0).ToHashSet(StringComparer.OrdinalIgnoreCase);
		foreach (var song in songs)
		{
			var path = SafeFullPath(song.FilePath);
			// A song with a path is added when that full path is new, which also rejects repeats
			// within `songs`. A song with no path is added only when no catalogue song has the
			// same title and artist, ignoring case.
			if (path.Length == 0
				? !_songLibrary.Any(existing => string.Equals(existing.Title, song.Title, StringComparison.OrdinalIgnoreCase)
					&& string.Equals(existing.Artist, song.Artist, StringComparison.OrdinalIgnoreCase))
				: knownPaths.Add(path)) _songLibrary.Add(song);
		}
		// These caches are built from `_songLibrary`, so they are reset to be rebuilt against the
		// merged catalogue.
		_historySongLookupTask = null;
		_historyPathLookup = null;
		_historySearchPaths = null;
	}

	private void History_Click(object sender, RoutedEventArgs e)
	{
		// Archived entries pass through the singer-name correction, just as loaded playback
		// history does. The combined list is not de-duplicated here.
		var history = _localPlaybackHistory
			.Concat(_justKaraokeHistory)
			.Concat(_singerSongArchive.Entries.Select(CorrectSingerName))
			.ToArray();
		var singerNames = _singerSongArchive.Names
			.Select(_singerNameCorrections.Resolve)
			.Concat(_singerPlaylists.Keys).ToArray();
		// The dialog opens if there is either history or a known singer name, including a singer
		// with an empty playlist.
		if (history.Length == 0 && singerNames.Length == 0)
		{
			SilentMessageBox.Show(
				"Add a singer and their karaoke songs to start permanent singer history.", "Singer History",
				MessageBoxButton.OK, MessageBoxImage.Information);
			return;
		}

		new HistoryWindow(history, _songLibrary, AddHistorySongsAndSinger, AddSelectedHistorySongToCurrentSinger,
			_songsSungThisSession, RenameHistorySinger, singerNames, DeleteHistorySinger, MergeHistorySingers)
			{ Owner = this }.ShowDialog();
	}

	private void LoadPlaybackHistory()
	{
		// The primary file is tried before the backup, and missing files are skipped without
		// recording an error. A null result counts as damage, so the backup is tried.
		foreach (string file in new[] { PlaybackHistoryFile, PlaybackHistoryFile + ".last-good" })
		{
			if (!File.Exists(file)) continue;
			try
			{
				var items = JsonSerializer.Deserialize<List<KaraokeHistoryEntry>>(File.ReadAllText(file))
					?? throw new JsonException("Empty playback history.");
				_localPlaybackHistory.AddRange(items.Select(CorrectSingerName));
				// A successful read clears any error left by the primary.
				// `_playbackHistoryFromBackup` stops the next save from copying a damaged primary
				// over the good backup.
				_playbackHistoryReadError = null; _playbackHistoryFromBackup = file != PlaybackHistoryFile; break;
			}
			catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
			{ _playbackHistoryReadError = ex.Message; }
		}
		// While this error is set, `RecordSingerPlayback` refuses to write, so the unreadable file
		// is not replaced.
		if (_playbackHistoryReadError != null)
			ShowStatusText.ToolTip = "Saved history could not be read and will not be overwritten: " + _playbackHistoryReadError;
	}

	private void SavePendingSingerPerformance(bool completed = false)
	{
		// The playing state is read and cleared before recording, so a second call finds nothing
		// pending.
		var singer = _playingQueuedSinger;
		var assignment = _playingQueuedAssignment;
		// A performance counts as started when it completed, was flagged as started, or the stage
		// reports a position past zero.
		bool hasStarted = completed || _playingQueuedHasStarted ||
			_stageWindow?.CurrentPosition is TimeSpan position && position > TimeSpan.Zero;
		bool wasSaved = _playingQueuedHistorySaved;
		_playingQueuedHistorySaved = false;
		_playingQueuedSinger = null;
		_playingQueuedAssignment = null;
		_playingQueuedHasStarted = false;
		// Short-circuit order matters here. History is recorded before the playlist is checked, so
		// a singer with no playlist still gets an entry. The song leaves the queue only when the
		// save succeeded.
		if (hasStarted && !string.IsNullOrWhiteSpace(singer) && assignment != null &&
			RecordSingerPlayback(singer, assignment, updateSavedPerformance: wasSaved) &&
			_singerPlaylists.TryGetValue(singer, out var playlist) && playlist.Remove(assignment))
		{
			SaveRotation(saveShare: false); UpdateSingerDisplay();
		}
	}

	private bool RecordSingerPlayback(
		string singerName,
		SongAssignment assignment,
		bool updateSavedPerformance = false,
		bool playbackStarting = false)
	{
		if (string.IsNullOrWhiteSpace(singerName)) return false;
		// Only the year of the performance is stored, not the full date.
		var entry = new KaraokeHistoryEntry(
			singerName.Trim(), assignment.Title, assignment.Artist,
			DateTime.Now.Year.ToString(), assignment.KeyChange,
			assignment.Multiplex, assignment.FilePath) { TempoPercent = assignment.TempoPercent };

		// Replaces the first earlier entry for the same singer and file path, compared
		// case-insensitively, instead of adding a second one.
		KaraokeHistoryEntry? previous = null;
		int previousIndex = -1, previousSessionIndex = -1;
		if (updateSavedPerformance)
		{
			previous = _localPlaybackHistory.FirstOrDefault(item =>
				item.Singer.Equals(singerName.Trim(), StringComparison.OrdinalIgnoreCase) &&
				item.SongPath.Equals(assignment.FilePath, StringComparison.OrdinalIgnoreCase));
			if (previous != null)
			{
				previousSessionIndex = _songsSungThisSession.IndexOf(previous);
				previousIndex = _localPlaybackHistory.IndexOf(previous);
				_songsSungThisSession.Remove(previous);
				_localPlaybackHistory.Remove(previous);
			}
		}
		// When playback is only starting, the entry goes into saved history alone. It stays out of
		// this session's list, and open history windows are not told.
		if (!playbackStarting)
		_songsSungThisSession.Insert(0, entry);
		_localPlaybackHistory.Insert(0, entry);
		if (!playbackStarting)
		foreach (var owner in OwnedWindows.OfType<HistoryWindow>()) owner.MarkSongPlayed(entry);
		try
		{
			// The throw is caught below, so the new entry is rolled back and false is returned.
			if (_playbackHistoryReadError != null)
				throw new IOException("Saved history is unreadable and was preserved: " + _playbackHistoryReadError);
			// Familiar singer names still suggest their earlier selections after History is cleared.
			_singerSongArchive.Remember([new KeyValuePair<string, List<SongAssignment>>(
				singerName.Trim(), [assignment])]);
			Directory.CreateDirectory(AppDataFolder);
			var temp = PlaybackHistoryFile + ".tmp";
			File.WriteAllText(temp, JsonSerializer.Serialize(_localPlaybackHistory));
			// The current primary becomes the backup before it is replaced, unless it was the file
			// that failed to load.
			if (File.Exists(PlaybackHistoryFile) && !_playbackHistoryFromBackup) File.Copy(PlaybackHistoryFile, PlaybackHistoryFile + ".last-good", true);
			File.Move(temp, PlaybackHistoryFile, true); _playbackHistoryFromBackup = false;
			return true;
		}
		catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
		{
			// Removing the entry keeps memory consistent with the file that failed to save; only
			// IO and access errors are handled this way.
			_localPlaybackHistory.Remove(entry);
			_songsSungThisSession.Remove(entry);
			// The earlier entry this one replaced goes back where it was.
			if (previous != null)
			{
				_localPlaybackHistory.Insert(previousIndex, previous);
				if (previousSessionIndex >= 0) _songsSungThisSession.Insert(previousSessionIndex, previous);
			}
			ShowStatusText.Text = "HISTORY SAVE FAILED";
			ShowStatusText.ToolTip = "Singer history could not be saved: " + ex.Message;
			return false;
		}
	}

	private async Task AddHistorySongsAndSinger(
		string singerName,
		IReadOnlyList<SingerHistorySong> historySongs)
	{
		// Guards against a second import starting while awaits in this one are pending.
		if (_historyImportInProgress) return;
		_historyImportInProgress = true;
		string priorStatus = ShowStatusText.Text;
		if (!_singerPlaylists.TryGetValue(singerName, out var playlist))
		{
			playlist = [];
			_singerPlaylists[singerName] = playlist;
			SingerList.Items.Add(CreateSingerListItem(singerName));
			RecordDailySinger(singerName);
			UpdateSingerListPresentation();
		}

		// For example, 10 rows with 2 already queued and 1 missing file give added 7, duplicates
		// 2, unavailable 1, and the singular warning text.
		int added = 0, duplicates = 0, unavailable = 0;
		var existingPaths = playlist
			.Select(song => SafeFullPath(song.FilePath))
			.Where(path => path.Length > 0)
			.ToHashSet(StringComparer.OrdinalIgnoreCase);
		var existingSongs = playlist
			.Select(song => HistorySongKey(song.Title, song.Artist))
			.ToHashSet(StringComparer.OrdinalIgnoreCase);
		try{
		for (int index = 0; index < historySongs.Count; index++)
		{
			ShowStatusText.Text = $"ADDING {singerName.ToUpperInvariant()}... {index + 1}/{historySongs.Count}";
			// Let WPF paint the status before touching large file paths on a network share.
			await Task.Yield();
			var historySong = historySongs[index];
			// An empty path means no strategy in the resolver found a file.
			var (catalogSong, filePath, artistAndTitleWereReversed) = await ResolveHistorySongFileAsync(historySong);
			if (filePath.Length == 0 || !File.Exists(filePath))
			{
				unavailable++;
				continue;
			}
			// Catalogue title and artist win. Otherwise the history fields are swapped when the
			// fuzzy match reported them reversed.
			string title = catalogSong?.Title ??
				(artistAndTitleWereReversed ? historySong.Artist : historySong.SongName);
			string artist = catalogSong?.Artist ??
				(artistAndTitleWereReversed ? historySong.SongName : historySong.Artist);

			// A song already queued for this singer is not queued again on re-import.
			string candidatePath = SafeFullPath(filePath);
			string candidateSongKey = HistorySongKey(title, artist);
			// A row is a duplicate if its full path or its title-and-artist key is already queued.
			// Both sets grow as rows are added, so repeats within the import are caught too.
			if ((candidatePath.Length > 0 && existingPaths.Contains(candidatePath))
				|| existingSongs.Contains(candidateSongKey))
			{ duplicates++; continue; }

			playlist.Add(new(title, artist, historySong.KeyChange, filePath) {
				Multiplex = historySong.Multiplex, TempoPercent = historySong.TempoPercent });
			if (candidatePath.Length > 0) existingPaths.Add(candidatePath);
			existingSongs.Add(candidateSongKey);
			added++;
			// HISTORY must restore songs after a WPF failure or forced shutdown.
			SaveRotation(saveShare: false);
			_selectedSinger = singerName;
			SingerList.SelectedItem = SingerList.Items.OfType<ListBoxItem>()
				.FirstOrDefault(item => string.Equals(item.Tag as string, singerName, StringComparison.OrdinalIgnoreCase));
			UpdateSingerDisplay();
		}
		SaveRotation(saveShare: false);
		_selectedSinger = singerName;
		SingerList.SelectedItem = SingerList.Items.OfType<ListBoxItem>()
			.FirstOrDefault(item => string.Equals(item.Tag as string, singerName, StringComparison.OrdinalIgnoreCase));
		UpdateSingerDisplay();
		ShowStatusText.ToolTip = $"Added {added} songs for {singerName}; skipped {duplicates} duplicates and {unavailable} unavailable files.";
		// The warning appears only when at least one row had no playable file.
		if (unavailable > 0)
			SilentMessageBox.Show(
				$"{unavailable} history song{(unavailable == 1 ? "" : "s")} could not be matched to a playable file. The available songs were added; the original history is unchanged.",
				"History Song Files Not Found", MessageBoxButton.OK, MessageBoxImage.Warning);
		} finally { ShowStatusText.Text = priorStatus; _historyImportInProgress = false; }
	}

	private async Task<(Song? catalogSong, string filePath, bool artistAndTitleWereReversed)> ResolveHistorySongFileAsync(
		SingerHistorySong historySong)
	{
		// `PlayableFilePath` is preferred over `Location`, and it is passed through the reconnect
		// service on the thread pool.
		string resolved = await Task.Run(() => SongReconnectService.Instance.Resolve(
			string.IsNullOrWhiteSpace(historySong.PlayableFilePath) ? historySong.Location : historySong.PlayableFilePath));
		if (!string.IsNullOrWhiteSpace(resolved) && File.Exists(resolved))
		{
			// A history CSV may contain many thousands of rows. Reuse one path lookup instead of
			// comparing every imported history row with every catalog song.
			_historyPathLookup ??= _songLibrary
				.Where(item => !string.IsNullOrWhiteSpace(item.FilePath))
				.GroupBy(item => item.FilePath, StringComparer.OrdinalIgnoreCase)
				.ToDictionary(group => group.Key, group => group.First(), StringComparer.OrdinalIgnoreCase);
			// The first catalogue song per path is used, compared case-insensitively. A resolved
			// file not in the catalogue still returns its path, with a null song.
			_historyPathLookup.TryGetValue(resolved, out var exactCatalogSong);
			return (exactCatalogSong, resolved, false);
		}

		// Next comes a catalogue match, and then a fuzzy search over all catalogue paths with
		// `Location` as a hint.
		var catalogSong = await ResolveHistoryCatalogSongAsync(historySong);
		if (catalogSong != null) return (catalogSong, catalogSong.FilePath, false);
		// This status is overwritten by the caller's per-row text and restored when the import
		// ends.
		ShowStatusText.Text = "SEARCHING KARAOKE FILES...";
		_historySearchPaths ??= _songLibrary.Select(song => song.FilePath).ToArray();
		var fuzzyMatch = await KaraokeSongFileFinder.FindClosestAsync(
			historySong.SongName, historySong.Artist, _historySearchPaths, historySong.Location);
		return fuzzyMatch == null
			? (null, string.Empty, false)
			: (null, fuzzyMatch.FilePath, fuzzyMatch.ArtistAndTitleWereReversed);
	}
}
