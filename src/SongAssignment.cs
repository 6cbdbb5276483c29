/*
 * One song queued for a singer, with its key change, tempo and multiplex setting.
 */
using System.IO;
using NAudio.Wave;

namespace TordaLio;

public partial class SongAssignment
{
    public string Title { get; }
    public string Artist { get; }
    public int KeyChange { get; set; }

    /// <summary>
    /// Shows the change from 100: 110 gives "+10%", 95 gives "-5%", and 100 gives "0%".
    /// </summary>
    public string TempoText => $"{TempoPercent - 100:+0;-0;0}%";
    public bool Multiplex { get; set; }
    public int TempoPercent { get; set; } = 100;
    public string FilePath { get; set; }
    /// <summary>
    /// Both properties are recomputed from FilePath on every read, including each binding refresh,
    /// and may touch the disk.
    /// </summary>
    public string DurationText => EstimateMp3Duration(FilePath);
    public string FormatText => GetKaraokeFormat(FilePath);

    /// <summary>
    /// Estimated from the size of the song's .mp3 (or the .mp3 beside it) and the bit rate of its
    /// first frame; "—" when there is none to read.
    /// </summary>
    private static string EstimateMp3Duration(string filePath)
    {
        var mp3 = string.IsNullOrWhiteSpace(filePath) ? string.Empty : Path.ChangeExtension(filePath, ".mp3");
        try
        {
            if (!File.Exists(mp3)) return "—";
            using var stream = File.OpenRead(mp3);
            if (Mp3Frame.LoadFromStream(stream) is not { BitRate: > 0 } frame) return "—";
            var duration = TimeSpan.FromSeconds((stream.Length - frame.FileOffset) * 8d / frame.BitRate);
            return $"{(int)duration.TotalMinutes}:{duration.Seconds:00}";
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return "—"; }
    }

    public SongAssignment(string title, string artist, int keyChange = 0, string filePath = "")
    {
        Title = title;
        Artist = artist;
        KeyChange = keyChange;
        // Resolve runs only here; values later given to the FilePath setter are stored as they
        // are.
        FilePath = SongReconnectService.Instance.Resolve(filePath);
    }

    /// <summary>
    /// Classifies by extension and sibling files: "a.zip" gives "MP3 + CDG" without opening it, and
    /// "a.cdg" with a.mp3 beside it gives "CDG + MP3". "a.mp4" gives "MP4", a path with no
    /// extension gives an empty string, and a blank path gives "—".
    /// </summary>
    private static string GetKaraokeFormat(string filePath)
    {
        if (string.IsNullOrWhiteSpace(filePath))
            return "—";

        var extension = Path.GetExtension(filePath);

        if (extension.Equals(".zip", StringComparison.OrdinalIgnoreCase))
            return "MP3 + CDG";

        if (extension.Equals(".cdg", StringComparison.OrdinalIgnoreCase))
            return File.Exists(Path.ChangeExtension(filePath, ".mp3"))
                ? "CDG + MP3"
                : "CDG";

        if (extension.Equals(".mp3", StringComparison.OrdinalIgnoreCase))
            return File.Exists(Path.ChangeExtension(filePath, ".cdg"))
                ? "MP3 + CDG"
                : "MP3";

        return extension.TrimStart('.').ToUpperInvariant();
    }
}
