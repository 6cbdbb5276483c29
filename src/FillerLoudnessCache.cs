/*
 * Evens out the loudness of filler music. Queue hands a track to one background worker, which
 * measures its level and writes a copy at the common level into the cache folder; Stop ends the
 * worker. PlaybackPath gives that copy once it exists, and the original file until then.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace TordaLio;

public static class FillerLoudnessCache
{
    /// <summary>
    /// The RMS level every copy is brought to, about -18 dBFS; a gain that would clip the loudest
    /// sample is lowered until it does not.
    /// </summary>
    private const double TargetRms = 0.125;
    private static readonly BlockingCollection<string> Pending = new();
    private static readonly CancellationTokenSource Stopping = new();
    private static Task? _worker;

    public static string CacheFolder { get; set; } = Path.Combine(IntegrationPaths.Root, "TordaLio", "FillerLoudness");

    public static void Queue(string path)
    {
        if (Stopping.IsCancellationRequested || File.Exists(CachedPath(path))) return;
        Pending.Add(path);
        lock (Pending) _worker ??= Task.Run(Work);
    }

    public static void Stop() => Stopping.Cancel();

    public static string PlaybackPath(string path)
    {
        var cached = CachedPath(path);
        return File.Exists(cached) ? cached : path;
    }

    /// <summary>
    /// The copy is named from a hash of the full path, size and write time, so an edited file
    /// gets a new copy.
    /// </summary>
    private static string CachedPath(string path)
    {
        var file = new FileInfo(path);
        var key = $"{file.FullName.ToUpperInvariant()}|{(file.Exists ? file.Length : 0)}|{(file.Exists ? file.LastWriteTimeUtc.Ticks : 0)}";
        return Path.Combine(CacheFolder, Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(key)))[..32] + ".wav");
    }

    private static void Work()
    {
        try
        {
            foreach (var path in Pending.GetConsumingEnumerable(Stopping.Token))
            {
                // A file that cannot be read or decoded keeps playing from the original.
                try { Normalize(path); }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException or FormatException or ArgumentException) { }
            }
        }
        catch (OperationCanceledException) { }
    }

    internal static void Normalize(string path)
    {
        var target = CachedPath(path);
        if (File.Exists(target)) return;
        double sumOfSquares = 0, peak = 0;
        long count = 0;
        using (var reader = new AudioFileReader(path))
        {
            var buffer = new float[reader.WaveFormat.SampleRate * reader.WaveFormat.Channels];
            int read;
            while ((read = reader.Read(buffer, 0, buffer.Length)) > 0)
            {
                Stopping.Token.ThrowIfCancellationRequested();
                for (var i = 0; i < read; i++)
                {
                    sumOfSquares += buffer[i] * buffer[i];
                    peak = Math.Max(peak, Math.Abs(buffer[i]));
                }
                count += read;
            }
        }
        if (count == 0 || peak == 0) return;
        var gain = Math.Min(TargetRms / Math.Sqrt(sumOfSquares / count), 0.99 / peak);
        Directory.CreateDirectory(CacheFolder);
        var temp = target + ".tmp";
        using (var reader = new AudioFileReader(path))
            WaveFileWriter.CreateWaveFile16(temp, new VolumeSampleProvider(reader) { Volume = (float)gain });
        File.Move(temp, target, true);
    }
}
