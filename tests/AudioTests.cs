/*
 * Tests audio handling on generated files: key and tempo changes, levelled filler copies, the
 * volume settings file, lyric tail detection with its clock, and the smoothed stage clock.
 */
using NAudio.Wave;

namespace TordaLio.Tests;

public class AudioTests
{
    /// <summary>
    /// Reads 1000 floats at a time until Read returns 0, which PitchSampleProvider does only once
    /// the source is spent and the flushed processor is drained.
    /// </summary>
    private static float[] ReadAll(ISampleProvider provider)
    {
        var all = new List<float>();
        var buffer = new float[1000];
        int read;
        while ((read = provider.Read(buffer, 0, buffer.Length)) > 0) all.AddRange(buffer.Take(read));
        return all.ToArray();
    }

    /// <summary>
    /// Counts sign changes between neighbouring samples in [from, to); a sine crosses zero twice
    /// per cycle.
    /// </summary>
    private static int ZeroCrossings(float[] samples, int from, int to) =>
        Enumerable.Range(from + 1, to - from - 1).Count(i => samples[i - 1] < 0 != samples[i] < 0);

    [Fact]
    public void KeyAndTempoChangeTheKaraokeSamples()
    {
        using var files = new TestFiles();
        var path = files.Sine("song.wav", 0.5, 440, 2);
        float[] Play(double key, double tempo)
        {
            using var reader = new AudioFileReader(path);
            return ReadAll(new PitchSampleProvider(reader) { PitchSemiTones = key, Tempo = tempo });
        }

        var original = Play(0, 1);
        var octaveUp = Play(12, 1);
        var faster = Play(0, 2);

        // Tempo 1 may end a few samples short, since ReceiveSamples emits a frame only while a
        // next frame exists to interpolate toward; Tempo 2 yields about half as many.
        Assert.InRange(original.Length, 15990, 16000);
        Assert.InRange(faster.Length, 7990, 8010);
        // One second in the middle: 440 Hz crosses zero about 880 times, an octave up about 1760.
        Assert.InRange(ZeroCrossings(original, 4000, 12000), 870, 890);
        Assert.InRange(ZeroCrossings(octaveUp, 4000, 12000), 1600, 1900);
    }

    [Fact]
    public void FillerTracksPlayFromALevelledCopyOnceItExists()
    {
        using var files = new TestFiles();
        // CacheFolder is static, so it is pointed into this test's folder.
        FillerLoudnessCache.CacheFolder = Path.Combine(files.Root, "cache");
        var quiet = files.Sine("quiet.wav", 0.02);
        var missing = Path.Combine(files.Root, "missing.mp3");

        // Before Normalize, and for a missing file, PlaybackPath hands back the path it was given.
        Assert.Equal(quiet, FillerLoudnessCache.PlaybackPath(quiet));
        FillerLoudnessCache.Normalize(quiet);
        var levelled = FillerLoudnessCache.PlaybackPath(quiet);

        Assert.NotEqual(quiet, levelled);
        using (var reader = new AudioFileReader(levelled))
            Assert.InRange(ReadAll(reader).Max(), 0.15, 0.99);
        Assert.Equal(missing, FillerLoudnessCache.PlaybackPath(missing));
        Assert.Throws<FileNotFoundException>(() => FillerLoudnessCache.Normalize(missing));
    }

    [Fact]
    public void VolumeSettingsSaveLoadClampAndKeepAnUnreadableFile()
    {
        using var files = new TestFiles();
        var store = new VolumeSettingsStore(Path.Combine(files.Root, "volume-settings.json"));
        Assert.Equal(new VolumeSettings(), store.Load());

        store.Save(new VolumeSettings { Karaoke = 150, Filler = 40, FillerStartFadeSeconds = double.NaN });
        // Expects Karaoke clamped from 150 to 100 and the NaN fade back at its default, while
        // Filler 40 survives.
        Assert.Equal(new VolumeSettings { Karaoke = 100, Filler = 40 }, new VolumeSettingsStore(Path.Combine(files.Root, "volume-settings.json")).Load());

        var broken = files.Write("broken.json", "{ nope");
        var brokenStore = new VolumeSettingsStore(broken);
        // Both calls must fail on the unparsable file, and the check below shows Save left its
        // text as it was.
        Assert.Throws<IOException>(() => brokenStore.Load());
        Assert.Throws<IOException>(() => brokenStore.Save(new VolumeSettings()));
        Assert.Equal("{ nope", File.ReadAllText(broken));
    }

    [Fact]
    public void LyricTailEndsAtTheLastSilenceAndTheLastGraphicsPacket()
    {
        using var files = new TestFiles();
        var log = "silence_start: 10.5\nsilence_end: 12\nsilence_start: 200.25\nsilence_end: 202.9";
        var graphics = new byte[24 * 900];
        graphics[24 * 600] = 0x09;
        graphics[24 * 600 + 1] = 6;
        graphics[24 * 899] = 0x09;
        graphics[24 * 899 + 1] = 3;
        var cdg = Path.Combine(files.Root, "song.cdg");
        File.WriteAllBytes(cdg, graphics);

        // 200.25 is the last silence_start; a length of 210, or a log without silence lines, gives
        // null.
        Assert.Equal(200.25, KaraokeTailAnalysis.LastAudioEnd(log, 203));
        Assert.Null(KaraokeTailAnalysis.LastAudioEnd(log, 210));
        Assert.Null(KaraokeTailAnalysis.LastAudioEnd("no silence here", 203));
        // Expects the end after packet 600 (601 packets of 24 bytes at 300 per second), not after
        // packet 899.
        Assert.Equal(601 / 300.0, KaraokeTailAnalysis.LastGraphicsEnd(cdg));

        var clock = new LyricTailClock();
        clock.Start(180, 181, 2, playing: false);
        Assert.Equal(180, clock.Position);
        clock.Resume();
        Thread.Sleep(600);
        clock.SetRate(1);
        // 600 ms at rate 2 would give 181.2, so exactly 181 shows the position held at Start's
        // second argument.
        Assert.Equal(181, clock.Position);
        clock.Reset();
        Assert.False(clock.IsActive);
    }

    [Fact]
    public void StageClockKeepsNoUnshownTimeAfterThePlayerStalls()
    {
        var clock = new SmoothPlaybackClock();
        clock.Reset();
        clock.Sample(0, true, 1);
        Thread.Sleep(800);
        // The player stays at 0 for 800 ms, yet only 500 is expected; when it then stops at 100
        // the clock keeps 500.
        Assert.Equal(500, clock.Sample(0, true, 1));
        clock.Sample(100, true, 1);
        Assert.Equal(500, clock.Sample(100, false, 1));
    }
}
