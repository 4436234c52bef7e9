using System;
using System.Collections.Generic;
using Google.Hpe.Utils.Timing;

namespace Google.Play.Games.Service.PcGameLibrary.Impl.Pmi;

/// <summary>
/// Measures download throughput from the byte counts reported over time.
/// </summary>
public interface IDownloadSpeedCalculator
{
    /// <summary>
    /// Records the bytes finished so far and returns the current speed and time to completion.
    /// </summary>
    DownloadSpeedResult RecordProgress(long finishedBytes, long totalBytes);

    /// <summary>
    /// Forgets every recorded report, so the instance can measure a new download.
    /// </summary>
    void Reset();

    public interface IFactory
    {
        IDownloadSpeedCalculator Create();
    }
}

/// <summary>
/// Both values are 0 until two reports with progress between them have been recorded.
/// </summary>
public readonly record struct DownloadSpeedResult(long SpeedBytesPerSec, long EtaSeconds);

/// <summary>
/// Speed over a sliding window of the latest reports, so a stall shows within the window.
/// </summary>
public sealed class DownloadSpeedCalculator : IDownloadSpeedCalculator
{
    private static readonly TimeSpan Window = TimeSpan.FromSeconds(10);
    private readonly IClock _clock;
    private readonly List<(DateTimeOffset Time, long Bytes)> _samples = new();

    public DownloadSpeedCalculator(IClock clock)
    {
        _clock = clock;
    }

    public DownloadSpeedResult RecordProgress(long finishedBytes, long totalBytes)
    {
        var now = _clock.UtcNow;
        _samples.Add((now, finishedBytes));
        // The oldest sample kept is the last one at or before the window start, so the span
        // always covers the whole window once enough reports have arrived.
        while (_samples.Count > 2 && now - _samples[1].Time >= Window)
        {
            _samples.RemoveAt(0);
        }

        var (firstTime, firstBytes) = _samples[0];
        double seconds = (now - firstTime).TotalSeconds;
        long speed = seconds > 0 ? (long)Math.Max(0, (finishedBytes - firstBytes) / seconds) : 0;
        long remaining = Math.Max(0, totalBytes - finishedBytes);
        long eta = speed > 0 ? (long)Math.Ceiling((double)remaining / speed) : 0;
        return new DownloadSpeedResult(speed, eta);
    }

    public void Reset() => _samples.Clear();

    public sealed class Factory : IDownloadSpeedCalculator.IFactory
    {
        private readonly IClock _clock;

        public Factory(IClock clock)
        {
            _clock = clock;
        }

        public IDownloadSpeedCalculator Create() => new DownloadSpeedCalculator(_clock);
    }
}
