/*
 * Locates a playable file for a requested title and artist. It first derives search folders from
 * known song paths and from common desktop, profile, documents and OneDrive locations, then scans
 * them into a shared index of normalized names and tokens. FindClosestAsync caches the root list
 * per song-path array and the file index per root set, both stored as tasks, so a later caller
 * awaits a scan already started. A lookup first tries a unique file-name match with a historical
 * path, then token scoring in both title/artist orders. It rescans the disk for one retry only
 * when the last scan is at least a minute old.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;

namespace TordaLio;

public static class KaraokeSongFileFinder
{
    /// <summary>
    /// Cache of search roots keyed by the song-path array object itself, not its contents. A hit
    /// needs the same array instance again, and an entry lives only as long as that array does.
    /// </summary>
    private static readonly ConditionalWeakTable<string[], Task<string[]>> RootIndexes = new();

    /// <summary>
    /// Only these extensions, compared without case, enter the index; ScanRoots further splits .mp4
    /// from the rest by root.
    /// </summary>
    private static readonly string[] PlayableExtensions =
    [
        ".mp3", ".zip", ".mp4", ".avi", ".mpg", ".mpeg", ".wmv", ".dat"
    ];
    /// <summary>
    /// Filler words dropped from title tokens before fuzzy scoring; artist tokens drop only THE and
    /// AND.
    /// </summary>
    private static readonly string[] IgnoredTitleWords =
    [
        "A", "AN", "AND", "OF", "THE", "TO", "IN", "ON"
    ];
    /// <summary>
    /// Scanned file lists keyed by the newline-joined root list, so the same root set shares one
    /// index across calls.
    /// </summary>
    private static readonly ConcurrentDictionary<string, Task<FileEntry[]>> FileIndexes =
        new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Time of the last scan per index key, read to decide whether a failed match may trigger a
    /// rescan.
    /// </summary>
    private static readonly ConcurrentDictionary<string, DateTime> FileIndexScannedAtUtc =
        new(StringComparer.OrdinalIgnoreCase);

    public static async Task<KaraokeSongFileMatch?> FindClosestAsync(
        string title,
        string artist,
        IEnumerable<string> knownSongPaths,
        string? historicalPath = null)
    {
        // A non-array sequence is copied into a new array here, so it never hits the cache on a
        // later call.
        var roots = await RootIndexes.GetValue(
            knownSongPaths as string[] ?? knownSongPaths.ToArray(),
            paths => Task.Run(() => FindSearchRoots(paths)));
        if (roots.Length == 0)
            return null;

        // Roots come back sorted, so the same set always yields the same key.
        var indexKey = string.Join('\n', roots);
        // The scan runs inside the stored task; a later caller with this key awaits that task
        // instead of scanning again.
        var files = await FileIndexes.GetOrAdd(
            indexKey,
            _ => Task.Run(() =>
            {
                var scanned = ScanRoots(roots);
                FileIndexScannedAtUtc[indexKey] = DateTime.UtcNow;
                return scanned;
            }));
        // TryAdd keeps any time already recorded and only fills one in when none exists.
        FileIndexScannedAtUtc.TryAdd(indexKey, DateTime.UtcNow);

        if (!string.IsNullOrWhiteSpace(historicalPath))
        {
            var historicalName = Path.GetFileName(historicalPath);
            // Take(2) is enough to tell one match from several; a name found in more than one
            // folder is ambiguous and falls through to fuzzy scoring.
            var exactNameMatches = files
                .Where(file => string.Equals(
                    Path.GetFileName(file.Path),
                    historicalName,
                    StringComparison.OrdinalIgnoreCase))
                .Take(2)
                .ToArray();
            if (exactNameMatches.Length == 1)
                return new KaraokeSongFileMatch(exactNameMatches[0].Path, false);
        }

        var fuzzy = await Task.Run(() => FindClosest(title, artist, files));
        if (fuzzy != null)
            return fuzzy;

        // A missing timestamp reads as DateTime.MinValue and counts as stale; a scan under a
        // minute old makes the miss final.
        if (DateTime.UtcNow - FileIndexScannedAtUtc.GetValueOrDefault(indexKey) <
            TimeSpan.FromMinutes(1))
            return null;

        // Rescans so files added since the cached scan can be found, replaces the cached task, and
        // scores once more.
        files = await Task.Run(() => ScanRoots(roots));
        FileIndexes[indexKey] = Task.FromResult(files);
        FileIndexScannedAtUtc[indexKey] = DateTime.UtcNow;
        return await Task.Run(() => FindClosest(title, artist, files));
    }

    /// <summary>
    /// Walks up from each known song's folder to the first ancestor whose name contains karaoke or
    /// songs, or is exactly music. It then adds fixed Karaoke Master folders.
    /// </summary>
    private static string[] FindSearchRoots(IEnumerable<string> songPaths)
    {
        var roots = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var songPath in songPaths)
        {
            if (string.IsNullOrWhiteSpace(songPath))
                continue;

            string? directory;
            // Paths that GetDirectoryName rejects are skipped rather than failing the whole
            // search.
            try { directory = Path.GetDirectoryName(songPath); }
            catch (ArgumentException) { continue; }

            while (!string.IsNullOrWhiteSpace(directory))
            {
                var name = Path.GetFileName(directory.TrimEnd(
                    Path.DirectorySeparatorChar,
                    Path.AltDirectorySeparatorChar));
                if (name.Contains("karaoke", StringComparison.OrdinalIgnoreCase) ||
                    name.Contains("songs", StringComparison.OrdinalIgnoreCase) ||
                    name.Equals("music", StringComparison.OrdinalIgnoreCase))
                {
                    if (Directory.Exists(directory))
                        roots.Add(directory);
                    // The walk stops at the first qualifying ancestor even when it does not exist,
                    // so a higher folder is never used for that song.
                    break;
                }

                directory = Path.GetDirectoryName(directory);
            }
        }

        var userProfile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        var desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
        var documents = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
        var oneDrive = Environment.GetEnvironmentVariable("OneDrive");

        AddRootIfPresent(roots, Path.Combine(desktop, "Karaoke Master"));
        AddRootIfPresent(roots, Path.Combine(userProfile, "Desktop", "Karaoke Master"));
        if (!string.IsNullOrWhiteSpace(oneDrive))
        {
            AddRootIfPresent(roots, Path.Combine(oneDrive, "Desktop", "Karaoke Master"));
            AddRootIfPresent(roots, Path.Combine(oneDrive, "Karaoke Master"));
        }

        AddDedicatedMp4Root(roots, desktop);
        AddDedicatedMp4Root(roots, userProfile);
        AddDedicatedMp4Root(roots, documents);
        if (!string.IsNullOrWhiteSpace(oneDrive))
            AddDedicatedMp4Root(roots, oneDrive);

        // Sorted case-insensitively so the index key built from this list is stable.
        return roots.OrderBy(root => root, StringComparer.OrdinalIgnoreCase).ToArray();
    }

    /// <summary>
    /// Adds the full path of an existing folder; bad paths and access errors are swallowed so one
    /// unusable location doesn't stop root discovery.
    /// </summary>
    private static void AddRootIfPresent(HashSet<string> roots, string path)
    {
        try
        {
            if (Directory.Exists(path))
                roots.Add(Path.GetFullPath(path));
        }
        catch (ArgumentException)
        {
        }
        catch (IOException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }
    }

    private static void AddDedicatedMp4Root(HashSet<string> roots, string basePath)
    {
        // Probes 00 MP4 Karaoke both directly under the base path and under its Desktop subfolder.
        AddRootIfPresent(roots, Path.Combine(basePath, "Karaoke Master", "00 MP4 Karaoke"));
        AddRootIfPresent(roots, Path.Combine(basePath, "Desktop", "Karaoke Master", "00 MP4 Karaoke"));
    }

    private static FileEntry[] ScanRoots(IEnumerable<string> roots)
    {
        var files = new List<FileEntry>();
        // A root nested inside another is walked twice; each file is indexed once.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var options = new EnumerationOptions
        {
            RecurseSubdirectories = true,
            IgnoreInaccessible = true
        };

        foreach (var root in roots)
        {
            // A root named 00 MP4 Karaoke contributes only .mp4 files, and every other root only
            // non-.mp4 playable files.
            var dedicatedMp4 = Path.GetFileName(root.TrimEnd(
                Path.DirectorySeparatorChar,
                Path.AltDirectorySeparatorChar)).Equals(
                    "00 MP4 Karaoke",
                    StringComparison.OrdinalIgnoreCase);
            // An I/O or access error ends only this root's enumeration; files already added from
            // it stay, and the next root is scanned.
            try
            {
                foreach (var path in Directory.EnumerateFiles(root, "*", options))
                {
                    var extension = Path.GetExtension(path);
                    if (!PlayableExtensions.Contains(extension, StringComparer.OrdinalIgnoreCase))
                        continue;

                    var isDedicatedMp4 = extension.Equals(
                        ".mp4",
                        StringComparison.OrdinalIgnoreCase);
                    if (isDedicatedMp4 != dedicatedMp4 || !seen.Add(path))
                        continue;

                    var name = Path.GetFileNameWithoutExtension(path);
                    // Name fields come from the file name without extension, while NormalizedPath
                    // covers the whole path so folder names count toward the artist match.
                    files.Add(new FileEntry(
                        path,
                        Normalize(name),
                        Normalize(path),
                        GetTokens(name)));
                }
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }
        }

        return files.ToArray();
    }

    /// <summary>
    /// Scores every file for the request as given and again with title and artist swapped, keeping
    /// the single best score and reporting whether the swapped reading won.
    /// </summary>
    private static KaraokeSongFileMatch? FindClosest(
        string title,
        string artist,
        FileEntry[] files)
    {
        // A candidate must reach this floor. For example, artist 1.0 with title 0.8 gives 0.45 +
        // 0.44 = 0.89 and qualifies, while artist 0.8 with title 0.8 gives 0.80 and is dropped.
        var bestScore = 0.84;
        FileEntry? best = null;
        var bestSwapped = false;
        var bestExactName = false;

        foreach (var swapped in new[] { false, true })
        {
            var wantedTrack = swapped ? artist : title;
            var wantedArtist = swapped ? title : artist;
            var normalizedName = Normalize(wantedTrack);
            var artistTokens = GetTokens(wantedArtist)
                .Where(token => token is not "THE" and not "AND")
                .Distinct()
                .ToArray();
            // Title tokens drop one-character pieces and filler words, so Don't Stop yields DON
            // and STOP, with T removed.
            var titleTokens = GetTokens(wantedTrack)
                .Where(token => token.Length > 1 &&
                    !IgnoredTitleWords.Contains(token, StringComparer.Ordinal))
                .Distinct()
                .ToArray();
            // A side with nothing usable left skips that whole pass.
            if (normalizedName.Length < 2 || artistTokens.Length == 0 || titleTokens.Length == 0)
                continue;

            foreach (var file in files)
            {
                // Artist tokens are matched as substrings of the normalized full path, so an
                // artist named only in a folder still counts; at least 80 percent must appear.
                var artistScore = (double)artistTokens.Count(token =>
                    file.NormalizedPath.Contains(token, StringComparison.Ordinal)) /
                    artistTokens.Length;
                if (artistScore < 0.80)
                    continue;

                // The whole normalized title inside the normalized file name counts as a full
                // title match and earns a 0.1 bonus.
                var exactName = file.NormalizedName.Contains(normalizedName, StringComparison.Ordinal);
                var titleScore = exactName
                    ? 1
                    : (double)titleTokens.Count(token => HasCloseToken(token, file.Tokens)) /
                        titleTokens.Length;
                if (!exactName && titleScore < 0.80)
                    continue;

                // A one-word title must match that word closely unless the whole title is
                // contained in the name.
                if (titleTokens.Length == 1 && !exactName && titleScore < 1)
                    continue;

                var score = artistScore * 0.45 + titleScore * 0.55 + (exactName ? 0.1 : 0);
                // Near-equal scores are settled in order: a name containing the whole title beats
                // one that doesn't, and between equals Prefer decides; any lower score is skipped.
                var isTie = Math.Abs(score - bestScore) < 0.0001;
                if (score <= bestScore && (!isTie || !exactName || bestExactName))
                {
                    if (!isTie || exactName != bestExactName || !Prefer(file.Path, best?.Path))
                        continue;
                }

                bestScore = score;
                best = file;
                bestSwapped = swapped;
                bestExactName = exactName;
            }
        }

        return best == null ? null : new KaraokeSongFileMatch(best.Path, bestSwapped);
    }

    /// <summary>
    /// Prefers an mp3 over other types, and between two of the same kind the shorter full path; any
    /// candidate wins over no current file.
    /// </summary>
    private static bool Prefer(string candidate, string? current)
    {
        if (current == null)
            return true;

        var candidateMp3 = Path.GetExtension(candidate).Equals(".mp3", StringComparison.OrdinalIgnoreCase);
        var currentMp3 = Path.GetExtension(current).Equals(".mp3", StringComparison.OrdinalIgnoreCase);
        return candidateMp3 == currentMp3
            ? candidate.Length < current.Length
            : candidateMp3;
    }

    /// <summary>
    /// Tokens under five characters must match exactly; five to eight may differ by one edit and
    /// nine or more by two, so HELLO matches HALLO. The length check skips tokens that could not be
    /// within the limit.
    /// </summary>
    private static bool HasCloseToken(string wanted, string[] available)
    {
        if (available.Contains(wanted, StringComparer.Ordinal))
            return true;
        if (wanted.Length < 5)
            return false;

        var allowedDistance = wanted.Length >= 9 ? 2 : 1;
        return available.Any(token =>
            Math.Abs(token.Length - wanted.Length) <= allowedDistance &&
            EditDistanceAtMost(wanted, token, allowedDistance));
    }

    /// <summary>
    /// Levenshtein distance kept in two rows. It returns false early once a whole row exceeds the
    /// limit, because later rows can't fall below that row's minimum.
    /// </summary>
    private static bool EditDistanceAtMost(string first, string second, int limit)
    {
        var previous = Enumerable.Range(0, second.Length + 1).ToArray();
        for (var i = 1; i <= first.Length; i++)
        {
            var current = new int[second.Length + 1];
            current[0] = i;
            var rowMinimum = current[0];
            for (var j = 1; j <= second.Length; j++)
            {
                current[j] = Math.Min(
                    Math.Min(current[j - 1] + 1, previous[j] + 1),
                    previous[j - 1] + (first[i - 1] == second[j - 1] ? 0 : 1));
                rowMinimum = Math.Min(rowMinimum, current[j]);
            }
            if (rowMinimum > limit)
                return false;
            previous = current;
        }
        return previous[second.Length] <= limit;
    }

    /// <summary>
    /// Keeps only letters and digits, uppercased, so Don't Stop becomes DONTSTOP.
    /// </summary>
    private static string Normalize(string value)
    {
        return new string(value
            .Where(char.IsLetterOrDigit)
            .Select(char.ToUpperInvariant)
            .ToArray());
    }

    /// <summary>
    /// Splits on every run of non-alphanumeric characters and uppercases each piece; leading,
    /// trailing and repeated separators produce no empty tokens.
    /// </summary>
    private static string[] GetTokens(string value)
    {
        var tokens = new List<string>();
        var builder = new System.Text.StringBuilder();
        foreach (var ch in value)
        {
            if (char.IsLetterOrDigit(ch))
            {
                builder.Append(char.ToUpperInvariant(ch));
            }
            else if (builder.Length > 0)
            {
                tokens.Add(builder.ToString());
                builder.Clear();
            }
        }
        if (builder.Length > 0)
            tokens.Add(builder.ToString());
        return tokens.ToArray();
    }

    /// <summary>
    /// Computed once per file at scan time, so scoring never reparses names.
    /// </summary>
    private sealed record FileEntry(
        string Path,
        string NormalizedName,
        string NormalizedPath,
        string[] Tokens);
}
