/*
 * Finds song files again after they moved, for example when a karaoke drive comes back under
 * another letter. Resolve keeps a path that exists, and otherwise tries the same folders under the
 * root of every ready drive, remembering what it found. Companion gives the file beside a song
 * with another extension, such as the .cdg graphics of an .mp3.
 */
using System.Collections.Concurrent;
using System.IO;

namespace TordaLio;

public sealed class SongReconnectService
{
    public static SongReconnectService Instance { get; } = new();

    private readonly ConcurrentDictionary<string, string> _moved = new(StringComparer.OrdinalIgnoreCase);

    public string Resolve(string path)
    {
        if (string.IsNullOrWhiteSpace(path) || File.Exists(path)) return path;
        if (_moved.TryGetValue(path, out var known) && File.Exists(known)) return known;
        var root = Path.GetPathRoot(path);
        if (string.IsNullOrEmpty(root)) return path;
        foreach (var drive in DriveInfo.GetDrives())
        {
            // A drive that cannot report readiness, such as an empty card reader, is skipped.
            try { if (!drive.IsReady) continue; }
            catch (IOException) { continue; }
            var candidate = Path.Combine(drive.RootDirectory.FullName, path[root.Length..]);
            if (File.Exists(candidate)) return _moved[path] = candidate;
        }
        return path;
    }

    /// <summary>
    /// Returns the sibling with the extension in any letter case, or the plain changed path when
    /// none exists, so callers can test it with File.Exists.
    /// </summary>
    public string Companion(string path, string extension)
    {
        var resolved = Resolve(path);
        var candidate = Path.ChangeExtension(resolved, extension);
        var folder = Path.GetDirectoryName(candidate);
        if (File.Exists(candidate) || string.IsNullOrEmpty(folder) || !Directory.Exists(folder)) return candidate;
        return Directory.EnumerateFiles(folder, Path.GetFileNameWithoutExtension(resolved) + ".*")
            .FirstOrDefault(file => Path.GetExtension(file).Equals(extension, StringComparison.OrdinalIgnoreCase)
                && Path.GetFileNameWithoutExtension(file).Equals(Path.GetFileNameWithoutExtension(resolved), StringComparison.OrdinalIgnoreCase))
            ?? candidate;
    }
}
