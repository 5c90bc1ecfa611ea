using System;
using System.Threading;

namespace RoboCopyPlus.Core;

/// <summary>Forwards at most one report per interval to the inner progress; the rest are dropped.</summary>
public sealed class ThrottledProgress<T> : IProgress<T>
{
    private readonly IProgress<T> _inner;
    private readonly long _intervalMilliseconds;
    private long _nextReportAt;

    public ThrottledProgress(IProgress<T> inner, int intervalMilliseconds)
    {
        _inner = inner;
        _intervalMilliseconds = intervalMilliseconds;
    }

    public void Report(T value)
    {
        long now = Environment.TickCount64;
        long due = Interlocked.Read(ref _nextReportAt);
        // Of the threads that find the interval over, only the one that moves the deadline reports.
        if (now < due || Interlocked.CompareExchange(ref _nextReportAt, now + _intervalMilliseconds, due) != due)
        {
            return;
        }

        _inner.Report(value);
    }
}
