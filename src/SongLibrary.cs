/*
 * Keeps two JSON files of singer data: a case-insensitive map of singer-name corrections, and a
 * permanent per-singer song archive with a ".last-good" backup copy. Name lookups follow chains of
 * corrections, and the archive's merge and delete operations take that lookup as a delegate so
 * that every stored key leading to a name is treated as that name. Each save writes to a ".tmp"
 * file and then moves it over the real file, so an interrupted write leaves the previous file in
 * place. If a file could not be read, every write throws instead of replacing the saved data with
 * an empty set.
 */
using System.IO;
using System.Text.Json;

namespace TordaLio;

public sealed class SingerNameCorrections {
	private readonly string path;
	private string? loadError;
	/// <summary>
	/// Maps a name as typed to its correction; the comparer makes lookups ignore case.
	/// </summary>
	private Dictionary<string, string> names = new(StringComparer.OrdinalIgnoreCase);

	public SingerNameCorrections(string path) {
		this.path = path;
		try {
			if (File.Exists(path)) names = new Dictionary<string,string>(JsonSerializer.Deserialize<Dictionary<string,string>>(File.ReadAllText(path)) ?? new(), StringComparer.OrdinalIgnoreCase);
		}
		catch (Exception error) when (error is IOException or UnauthorizedAccessException or JsonException) { loadError = error.Message; }
	}

	public string Resolve(string name) {
		var current = name.Trim();
		var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
		while (seen.Add(current) && names.TryGetValue(current, out var replacement)) current = replacement;
		return current;
	}

	public void Rename(string oldName, string newName) {
		if (loadError is not null) throw new IOException("Saved singer-name corrections could not be read. " + loadError);
		oldName = oldName.Trim();
		newName = newName.Trim();
		if (oldName.Length == 0 || newName.Length == 0) throw new ArgumentException("Enter a singer name.");

		// Snapshot restored by the catch below, so a failed save leaves the in-memory map as it
		// was before the call.
		var original = new Dictionary<string,string>(names, StringComparer.OrdinalIgnoreCase);
		// Keys whose chain currently ends at oldName are pointed straight at newName, so older
		// spellings follow the rename.
		var repointed = names.Keys.Where(k => Resolve(k).Equals(oldName, StringComparison.OrdinalIgnoreCase)).ToArray();
		try {
			foreach (var key in repointed) names[key] = newName;
			// Drops any correction out of newName, so the new name resolves to itself and does not
			// forward to some other name.
			names.Remove(newName);
			names[oldName] = newName;
			Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
			File.WriteAllText(path + ".tmp", JsonSerializer.Serialize(names));
			File.Move(path + ".tmp", path, true);
		}
		catch { names = original; throw; }
	}
}

public sealed class SingerSongArchive {
	private readonly string path;
	private string? loadError;
	private bool loadedFromBackup;
	private Dictionary<string,List<KaraokeHistoryEntry>> singers = new(StringComparer.OrdinalIgnoreCase);

	public SingerSongArchive(string path) {
		this.path = path;
		// Tries the main file first and the backup second; the first one that reads wins, and if
		// both fail the last error is kept and writes are blocked.
		foreach (var candidate in new[] { path, path + ".last-good" }) {
			if (!File.Exists(candidate)) continue;
			try {
				// A file holding JSON null is treated like a parse failure, so the backup is still
				// tried.
				var restored = JsonSerializer.Deserialize<Dictionary<string,List<KaraokeHistoryEntry>>>(File.ReadAllText(candidate)) ?? throw new JsonException("Empty singer archive.");
				singers = new Dictionary<string,List<KaraokeHistoryEntry>>(restored, StringComparer.OrdinalIgnoreCase);
				loadError = null;
				loadedFromBackup = candidate != path;
				break;
			}
			catch (Exception error) when (error is IOException or UnauthorizedAccessException or JsonException) { loadError = error.Message; }
		}
	}

	public IEnumerable<string> Names => singers.Keys;
	public IEnumerable<KaraokeHistoryEntry> Entries => singers.Values.SelectMany(entries => entries);

	public void MergeSingers(string destination, string source, Func<string,string> resolve) {
		if (loadError is not null) throw new IOException("Permanent singer songs could not be read: " + loadError);
		// Collects the songs of every key that resolves to the destination, then adds source songs
		// that don't match one already there by file path or by title and artist.
		var merged = singers.Where(pair => resolve(pair.Key).Equals(destination, StringComparison.OrdinalIgnoreCase)).SelectMany(pair => pair.Value).ToList();
		foreach (var entry in singers.Where(pair => resolve(pair.Key).Equals(source, StringComparison.OrdinalIgnoreCase)).SelectMany(pair => pair.Value)) if (!merged.Any(old => !string.IsNullOrWhiteSpace(entry.SongPath) && old.SongPath.Equals(entry.SongPath, StringComparison.OrdinalIgnoreCase) || old.SongTitle.Equals(entry.SongTitle, StringComparison.OrdinalIgnoreCase) && old.SongArtist.Equals(entry.SongArtist, StringComparison.OrdinalIgnoreCase))) merged.Add(entry);
		// Every key resolving to either name is dropped and replaced by a single destination key,
		// with each merged entry's Singer rewritten.
		var updated = singers.Where(pair => !resolve(pair.Key).Equals(source, StringComparison.OrdinalIgnoreCase) && !resolve(pair.Key).Equals(destination, StringComparison.OrdinalIgnoreCase)).ToDictionary(pair => pair.Key, pair => pair.Value, StringComparer.OrdinalIgnoreCase);
		updated[destination] = merged.Select(entry => entry with { Singer = destination }).ToList();
		Directory.CreateDirectory(Path.GetDirectoryName(path)!);
		File.WriteAllText(path + ".tmp", JsonSerializer.Serialize(updated));
		File.Move(path + ".tmp", path, true);
		singers = updated;
		loadedFromBackup = false;
		File.Copy(path, path + ".last-good", true);
	}

	public void DeleteSinger(string name, Func<string,string> resolve) {
		if (loadError is not null) throw new IOException("Permanent singer songs could not be read: " + loadError);
		var updated = singers.Where(pair => !resolve(pair.Key).Equals(name, StringComparison.OrdinalIgnoreCase)).ToDictionary(pair => pair.Key, pair => pair.Value, StringComparer.OrdinalIgnoreCase);
		Directory.CreateDirectory(Path.GetDirectoryName(path)!);
		File.WriteAllText(path + ".tmp", JsonSerializer.Serialize(updated));
		File.Move(path + ".tmp", path, true);
		singers = updated;
		loadedFromBackup = false;
		File.Copy(path, path + ".last-good", true);
	}


	public void Remember(IEnumerable<KeyValuePair<string,List<SongAssignment>>> rotation) {
		if (loadError is not null) throw new IOException("Permanent singer songs could not be read: " + loadError);
		// Works on copied lists so the archive in memory changes only after the file has been
		// written.
		var updated = singers.ToDictionary(pair => pair.Key, pair => pair.Value.ToList(), StringComparer.OrdinalIgnoreCase);
		var changed = false;
		foreach (var singer in rotation) {
			if (!updated.TryGetValue(singer.Key, out var entries)) { updated[singer.Key] = entries = new(); changed = true; }
			foreach (var song in singer.Value) {
				var entry = new KaraokeHistoryEntry(singer.Key, song.Title, song.Artist, "", song.KeyChange, song.Multiplex, song.FilePath) { IsSongLibraryEntry = true, TempoPercent = song.TempoPercent };
				var index = entries.FindIndex(old => !string.IsNullOrWhiteSpace(old.SongPath) && string.Equals(old.SongPath, song.FilePath, StringComparison.OrdinalIgnoreCase) || string.Equals(old.SongTitle,song.Title,StringComparison.OrdinalIgnoreCase) && string.Equals(old.SongArtist,song.Artist,StringComparison.OrdinalIgnoreCase));
				if (index < 0) { entries.Add(entry); changed = true; }
				else if (entries[index] != entry) { entries[index] = entry; changed = true; }
			}
		}
		if (!changed) return;
		Directory.CreateDirectory(Path.GetDirectoryName(path)!);
		File.WriteAllText(path + ".tmp", JsonSerializer.Serialize(updated));
		// When the data came from the backup, the main file is the one that failed to read, so it
		// is not copied over the good backup.
		if (File.Exists(path) && !loadedFromBackup) File.Copy(path, path + ".last-good", true);
		File.Move(path + ".tmp", path, true);
		singers = updated;
		loadedFromBackup = false;
	}
}
