/*
 * Changes the key and tempo of karaoke audio as NAudio pulls it, through a SoundTouch processor.
 */
using NAudio.Wave;

namespace TordaLio;

internal sealed class PitchSampleProvider : ISampleProvider
{
    private readonly ISampleProvider source;
    private readonly SoundTouch.SoundTouchProcessor dsp;
    /// <summary>
    /// A staging buffer for source samples; reads are trimmed to whole frames, so 3 channels use
    /// 8190 of the 8192 floats.
    /// </summary>
    private readonly float[] input = new float[8192];
    private bool flushed;

    public PitchSampleProvider(ISampleProvider source)
    {
        this.source = source;
        dsp = new SoundTouch.SoundTouchProcessor { SampleRate = source.WaveFormat.SampleRate, Channels = source.WaveFormat.Channels };
    }
    public WaveFormat WaveFormat => source.WaveFormat;
    /// <summary>
    /// Write-only; new values go straight to the processor and affect samples not yet produced.
    /// </summary>
    public double PitchSemiTones { set => dsp.PitchSemiTones = value; }
    public double Tempo { set => dsp.Tempo = value; }
    /// <summary>
    /// Resetting flushed lets reading start again, for example after the source is repositioned.
    /// </summary>
    public void Clear() { dsp.Clear(); flushed = false; }
    public int Read(float[] buffer, int offset, int count)
    {
        var channels = WaveFormat.Channels;
        var written = 0;
        while (written < count)
        {
            // SoundTouch counts in frames, so the request is divided by channels and the result
            // multiplied back.
            var received = dsp.ReceiveSamples(buffer.AsSpan(offset + written, count - written), (count - written) / channels);
            if (received > 0) { written += received * channels; continue; }
            // Once flushed and drained, it returns fewer than count samples; 0 tells NAudio the
            // stream has ended.
            if (flushed) break;
            var read = source.Read(input, 0, input.Length - input.Length % channels);
            // At the end of the source, Flush pushes out what SoundTouch still holds, and flushed
            // stops further source reads.
            if (read == 0) { dsp.Flush(); flushed = true; }
            else dsp.PutSamples(input.AsSpan(0, read), read / channels);
        }
        return written;
    }
}
