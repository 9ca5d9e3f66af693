namespace BraviNia.Shared;

/// <summary>
/// Coalesces one side's clipboard history into one report per quiet stretch, so the
/// record reads "copied twice" instead of two events a heartbeat apart.
///
/// Byte payloads never enter it — only counts and length, so the sizes stay honest
/// without anyone buffering a screenshot to add them up.
/// </summary>
public sealed class ClipLedger : IDisposable
{
    /// <param name="fromMachine">True on the supporter's copy.</param>
    /// <param name="times">How many clips in this line — 1 on a failure line.</param>
    /// <param name="chars">What they totalled in text length.</param>
    /// <param name="error">Set when the clip could not be read — then the line stands
    /// alone and says why.</param>
    public delegate void Reporter(bool fromMachine, int times, long chars, string? error);

    private readonly TimeSpan _quiet;
    private readonly Reporter _report;
    private readonly Timer _timer;

    private readonly object _lock = new();
    private int _outTimes, _inTimes;
    private long _outChars, _inChars;
    private bool _pending, _disposed;

    public ClipLedger(TimeSpan quiet, Reporter report)
    {
        _quiet = quiet;
        _report = report;
        // Created disarmed; Note arms it once per quiet stretch.
        _timer = new Timer(_ => Flush(), null, Timeout.Infinite, Timeout.Infinite);
    }

    /// <summary>One clip. The quiet-seconds timer flushes, started by the first arrival.</summary>
    public void Note(bool fromMachine, long chars, string? error = null)
    {
        // Failure lines skip the disposed check and the lock; they go straight to the reporter on
        // the caller's thread.
        if (error is not null) { _report(fromMachine, 1, chars, error); return; }   // a failure line flushes alone
        lock (_lock)
        {
            if (_disposed) return;
            if (fromMachine) { _outTimes++; _outChars += chars; }
            else { _inTimes++; _inChars += chars; }
            // The timer is armed only on the first clip of a stretch, so later clips do not push
            // the flush back. It fires once, quiet time after the first clip.
            if (!_pending) { _pending = true; _timer.Change(_quiet, Timeout.InfiniteTimeSpan); }
        }
    }

    /// <summary>Emit whatever is pending now — up to one line per side, then clear.</summary>
    public void Flush()
    {
        int outTimes, inTimes; long outChars, inChars;
        lock (_lock)
        {
            // Nothing pending means nothing is reported; this also makes a second Flush a no-op.
            if (!_pending) return;
            outTimes = _outTimes; inTimes = _inTimes;
            outChars = _outChars; inChars = _inChars;
            _outTimes = _inTimes = 0; _outChars = _inChars = 0; _pending = false;
            // Disarms the timer after a manual Flush. The disposed check avoids touching a
            // disposed Timer.
            if (!_disposed) _timer.Change(Timeout.Infinite, Timeout.Infinite);
        }
        // Reports go out after the lock is released, so a reporter that calls Note again cannot
        // deadlock.
        if (outTimes > 0) _report(true, outTimes, outChars, null);
        if (inTimes > 0) _report(false, inTimes, inChars, null);
    }

    public void Dispose()
    {
        // A timer callback that has already been queued may still run Flush after this point.
        lock (_lock) _disposed = true;   // Note() after this is dropped — no timer left to carry it
        _timer.Dispose();
    }
}
