/*
 * Stores volume levels as JSON alongside a last-good backup. Load tries the main file and then the
 * backup, clamping what it reads. If files exist but none can be read, it throws and keeps the
 * error so Save refuses to overwrite them. Save writes a temp file, copies the current main file
 * to the backup, then moves the temp file over the main file.
 */
using System.IO;
using System.Text.Json;

namespace TordaLio;

public sealed record VolumeSettings
{
    public double Karaoke { get; init; } = 80;
    public double Filler { get; init; } = 25;
    public double QuickPlay { get; init; } = 100;
    public double Effects { get; init; } = 100;
    public double FillerStartFadeSeconds { get; init; } = 4;

    public VolumeSettings Validated()
    {
        // A non-finite value takes the default, and any other value is clamped to 0..100. So 150
        // becomes 100, and a NaN Karaoke level becomes 80.
        static double Level(double value, double fallback) =>
            double.IsFinite(value) ? Math.Clamp(value, 0, 100) : fallback;
        return new VolumeSettings
        {
            Karaoke = Level(Karaoke, 80),
            Filler = Level(Filler, 25),
            QuickPlay = Level(QuickPlay, 100),
            Effects = Level(Effects, 100),
            FillerStartFadeSeconds = double.IsFinite(FillerStartFadeSeconds)
                ? Math.Clamp(FillerStartFadeSeconds, 0, 5) : 4
        };
    }
}

public sealed class VolumeSettingsStore
{
    private readonly string path;
    private string? error;
    private bool fromBackup;

    public VolumeSettingsStore(string path) => this.path = path;

    public VolumeSettings Load()
    {
        foreach (var candidate in new[] { path, path + ".last-good" })
        {
            if (!File.Exists(candidate)) continue;
            try
            {
                var settings = JsonSerializer.Deserialize<VolumeSettings>(File.ReadAllText(candidate))
                    ?? throw new JsonException("Empty volume settings.");
                error = null;
                // Marks that the main file was missing or unreadable, so the next Save does not
                // copy it over the good backup.
                fromBackup = candidate != path;
                return settings.Validated();
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
            {
                error = ex.Message;
            }
        }
        // Defaults come back only when no file exists. A non-null error means every existing file
        // failed to read.
        return error == null
            ? new VolumeSettings()
            : throw new IOException("Saved volume settings could not be read: " + error);
    }

    public void Save(VolumeSettings settings)
    {
        if (error != null) throw new IOException("Unreadable volume settings were preserved: " + error);
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        File.WriteAllText(path + ".tmp", JsonSerializer.Serialize(settings.Validated()));
        if (File.Exists(path) && !fromBackup) File.Copy(path, path + ".last-good", true);
        File.Move(path + ".tmp", path, true);
        fromBackup = false;
    }
}
