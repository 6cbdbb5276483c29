/*
 * Finds where a karaoke track really ends: ffmpeg logs the audio's silences, the start of a
 * silence reaching the end is taken, and the later of that and the last display record in the
 * graphics file is returned. A failed run, timeout or no trailing silence gives null.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;

namespace TordaLio;

internal static class KaraokeTailAnalysis
{
    internal static double? LastAudioEnd(string log, double duration)
    {
        double? start = null, end = null;
        // A new start clears any earlier end, so only the last silence counts: start 200 with no
        // later end returns 200.
        foreach (Match match in Regex.Matches(log, @"silence_(start|end): ([0-9.]+)"))
        {
            var value = double.Parse(match.Groups[2].Value, CultureInfo.InvariantCulture);
            if (match.Groups[1].Value == "start") { start = value; end = null; }
            else end = value;
        }
        // An end within 0.25 s of the duration still counts: 202.8 passes for 203.
        return start is >= 0 && (end is null || end >= duration - .25) ? start : null;
    }

    internal static double LastGraphicsEnd(string path)
    {
        var bytes = File.ReadAllBytes(path);
        var lastVisual = 0;
        // Steps over whole 24-byte records; the last display record's index plus one, over 300,
        // gives seconds.
        for (var offset = 0; offset + 23 < bytes.Length; offset += 24)
        {
            var packet = bytes[offset] & 0x3F;
            var type = bytes[offset + 1] & 0x3F;
            var isDisplayCommand = packet == 0x09 && type is 1 or 2 or 6 or 20 or 24 or 30 or 31 or 38;
            if (isDisplayCommand) lastVisual = offset / 24;
        }
        return (lastVisual + 1) / 300.0;
    }

    public static async Task<TimeSpan?> FindEnd(string audio, string graphics, double duration, CancellationToken cancellation)
    {
        using var process = new Process { StartInfo = new ProcessStartInfo("ffmpeg", ["-hide_banner", "-nostats", "-i", audio, "-vn", "-af", "silencedetect=noise=-50dB:d=1,ebur128=framelog=verbose", "-f", "null", "-"]) { RedirectStandardError = true, CreateNoWindow = true, UseShellExecute = false }, EnableRaisingEvents = true };
        void Kill()
        {
            try { if (!process.HasExited) process.Kill(true); } catch (InvalidOperationException) { }
        }
        using var stop = cancellation.Register(Kill);
        if (!process.Start()) return null;
        var reader = process.StandardError.ReadToEndAsync();
        // Waits at most 90 seconds for ffmpeg's log, else kills ffmpeg and gives null.
        if (await Task.WhenAny(reader, Task.Delay(90000, cancellation)) != reader)
        {
            Kill();
            return null;
        }
        var log = await reader;
        await process.WaitForExitAsync(cancellation);
        if (process.ExitCode != 0) return null;
        var audioEnd = LastAudioEnd(log, duration);
        if (audioEnd is null) return null;
        return TimeSpan.FromSeconds(Math.Max(audioEnd.Value, LastGraphicsEnd(graphics)));
    }
}
