/*
 * Stand-in for the SoundTouch processor, which no registry here serves. Samples are interleaved
 * floats counted in frames. The pitch is shifted by NAudio's SmbPitchShifter, one channel at a
 * time, and the tempo is changed by reading the pitched frames at Tempo frames per output frame
 * with linear interpolation.
 */
using NAudio.Dsp;

namespace SoundTouch;

public sealed class SoundTouchProcessor
{
    private readonly List<float> pitched = new();
    private SmbPitchShifter[] shifters = [];
    private double readPosition;

    public int SampleRate { get; set; } = 44100;
    public int Channels { get; set; } = 2;
    public double PitchSemiTones { get; set; }
    public double Tempo { get; set; } = 1.0;

    public void Clear()
    {
        pitched.Clear();
        readPosition = 0;
        shifters = [];
    }

    public void Flush()
    {
        // The shifter holds back one frame of latency, so silence is pushed through to release it.
        if (PitchSemiTones != 0) PutSamples(new float[2048 * Channels], 2048);
    }

    public void PutSamples(ReadOnlySpan<float> samples, int frames)
    {
        if (shifters.Length != Channels) shifters = Enumerable.Range(0, Channels).Select(_ => new SmbPitchShifter()).ToArray();
        var start = pitched.Count;
        for (var i = 0; i < frames * Channels; i++) pitched.Add(samples[i]);
        if (PitchSemiTones == 0) return;
        var factor = (float)Math.Pow(2, PitchSemiTones / 12.0);
        var channel = new float[frames];
        for (var c = 0; c < Channels; c++)
        {
            for (var f = 0; f < frames; f++) channel[f] = samples[f * Channels + c];
            shifters[c].PitchShift(factor, frames, 2048, 4, SampleRate, channel);
            for (var f = 0; f < frames; f++) pitched[start + f * Channels + c] = channel[f];
        }
    }

    public int ReceiveSamples(Span<float> output, int maxFrames)
    {
        var available = pitched.Count / Channels;
        var frames = 0;
        while (frames < maxFrames && readPosition + 1 < available)
        {
            var index = (int)readPosition;
            var fraction = (float)(readPosition - index);
            for (var c = 0; c < Channels; c++)
            {
                var a = pitched[index * Channels + c];
                var b = pitched[(index + 1) * Channels + c];
                output[frames * Channels + c] = a + (b - a) * fraction;
            }
            frames++;
            readPosition += Tempo;
        }
        var consumed = (int)readPosition;
        pitched.RemoveRange(0, consumed * Channels);
        readPosition -= consumed;
        return frames;
    }
}
