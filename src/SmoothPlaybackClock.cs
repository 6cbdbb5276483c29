/*
 * Merges the player's coarse time reports with a stopwatch. A report that changes becomes a new
 * correction point, and the clock is never set below the value it would have projected.
 */
using System.Diagnostics;

namespace TordaLio;

/// <summary>
/// Turns the player's coarse and occasionally stalling time reports into a
/// monotonic per-song timeline. Each new raw report is a correction point;
/// between reports the timeline advances with a stopwatch at the playback rate.
/// The timeline never moves backwards and, while advancing, is held at most
/// 500 ms (scaled by the rate, at least 1) ahead of the last raw report.
/// </summary>
internal sealed class SmoothPlaybackClock {
	/// <summary>
	/// A value of -1 means no raw report has been seen since the last reset.
	/// </summary>
	private long lastSampleTime = -1;
	private long lastStopwatchTicks;
	private double monotonicMilliseconds;

	/// <summary>Resets the clock to the given time.</summary>
	public void Reset(double milliseconds = 0) {
		lastSampleTime = -1;
		monotonicMilliseconds = Math.Max(0, milliseconds);
		lastStopwatchTicks = Stopwatch.GetTimestamp();
	}

	/// <summary>
	/// Samples the player's current time.  While advancing, the clock moves smoothly at <paramref name="rate"/>;
	/// otherwise the last corrected time is returned unchanged.
	/// </summary>
	public double Sample(long milliseconds, bool advancing, double rate) {
		var now = Stopwatch.GetTimestamp();
		var projected = monotonicMilliseconds + (advancing ? Stopwatch.GetElapsedTime(lastStopwatchTicks, now).TotalMilliseconds * rate : 0);
		// The first report after a reset is adopted directly, but it cannot pull the clock below
		// the time passed to Reset.
		if (lastSampleTime < 0) {
			lastSampleTime = milliseconds;
			monotonicMilliseconds = Math.Max(monotonicMilliseconds, milliseconds);
			lastStopwatchTicks = now;
			return monotonicMilliseconds;
		}
		if (milliseconds != lastSampleTime) {
			// A report that lags behind the projection is ignored, so the clock keeps going
			// forward. The projection is held to the same cap as the shown time, so a stall does
			// not store time that was never shown.
			monotonicMilliseconds = Math.Max(Math.Max(monotonicMilliseconds, Math.Min(projected, lastSampleTime + 500 * Math.Max(1, rate))), milliseconds);
			lastSampleTime = milliseconds;
			lastStopwatchTicks = now;
			projected = monotonicMilliseconds;
		}
		// Never run more than 500 ms (scaled by the playback rate) ahead of the last raw report.
		return advancing ? Math.Min(projected, lastSampleTime + 500 * Math.Max(1, rate)) : monotonicMilliseconds;
	}
}
