using NAudio.Wave;

namespace TordaLio.Tests;

/// <summary>A temp folder per test, with made-up song and sound files.</summary>
public sealed class TestFiles : IDisposable
{
    public string Root { get; } = Directory.CreateTempSubdirectory("tordalio-").FullName;

    public string Write(string relativePath, string content = "made-up song data for the scan and search")
    {
        var path = Path.Combine(Root, relativePath);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, content);
        return path;
    }

    /// <summary>A mono 16-bit sine wave at the given level and frequency.</summary>
    public string Sine(string name, double level, double frequency = 440, double seconds = 1, int rate = 8000)
    {
        var path = Path.Combine(Root, name);
        using var writer = new WaveFileWriter(path, new WaveFormat(rate, 16, 1));
        var samples = Enumerable.Range(0, (int)(rate * seconds))
            .Select(i => (float)(level * Math.Sin(2 * Math.PI * frequency * i / rate))).ToArray();
        writer.WriteSamples(samples, 0, samples.Length);
        return path;
    }

    public void Dispose() => Directory.Delete(Root, true);
}
