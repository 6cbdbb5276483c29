/*
 * Refuses songs whose files are not held locally, judged by their file attributes; CheckSong
 * checks the song and, for an .mp3, an existing .cdg companion.
 */
using System.IO;

namespace TordaLio;

public static class LocalPlaybackFiles
{
    private const FileAttributes RecallOnOpen = (FileAttributes)0x40000;
    private const FileAttributes RecallOnDataAccess = (FileAttributes)0x400000;

    public static bool IsReady(string path)
    {
        // A file counts as not ready if it has the Offline flag or either extra attribute bit, and
        // also if it is missing or unreadable.
        try { return (File.GetAttributes(path) & (FileAttributes.Offline | RecallOnOpen | RecallOnDataAccess)) == 0; }
        catch (IOException) { return false; }
        catch (UnauthorizedAccessException) { return false; }
    }

    public static void RequireReady(string path)
    {
        if (!IsReady(path))
            throw new IOException("This song is stored online in OneDrive and is not ready to play. Make the song and its lyric file available on this computer, or choose a downloaded copy.");
    }

    public static void CheckSong(string path)
    {
        RequireReady(path);
        if (Path.GetExtension(path).Equals(".mp3", StringComparison.OrdinalIgnoreCase))
        {
            var companion = SongReconnectService.Instance.Companion(path, ".cdg");
            // A missing companion is allowed; only a companion that exists must be ready.
            if (File.Exists(companion)) RequireReady(companion);
        }
    }
}
