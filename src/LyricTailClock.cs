/*
 * Advances lyric time from an anchor at a set rate on a stopwatch, capped at a finish position,
 * after the audio has ended.
 */
using System.Diagnostics;

namespace TordaLio;

internal sealed class LyricTailClock
{
    private readonly Stopwatch clock = new();
    private double anchor, end;
    private double rate = 1;

    public bool IsActive { get; private set; }
    /// <summary>
    /// With anchor 180, rate 1.5 and 4 seconds elapsed, the position is 186 unless end is lower.
    /// </summary>
    public double Position => Math.Min(end, anchor + clock.Elapsed.TotalSeconds * rate);

    public void Start(double position, double finish, double speed, bool playing)
    {
        anchor = position;
        end = finish;
        rate = speed;
        IsActive = true;
        clock.Reset();
        if (playing) clock.Start();
    }

    public void Pause() => clock.Stop();

    public void Resume() => clock.Start();

    public void SetRate(double speed)
    {
        // Folding elapsed time into the anchor before the rate changes keeps the position
        // continuous.
        anchor = Position;
        bool running = clock.IsRunning;
        clock.Reset();
        rate = speed;
        if (running) clock.Start();
    }

    public void Reset()
    {
        IsActive = false;
        clock.Reset();
        anchor = end = 0;
    }
}
