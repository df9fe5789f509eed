/*
 * Admit decides whether a log line for a key is dropped, logged, or replaced by one summary line.
 * A key logs again once its stored time is older than the period. When every tracked key is recent
 * and capacity is reached, new keys produce at most one summary per period.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Akka.IO;

/// <summary>
/// Ratelimits TLS validation log lines with keyed deduplication, and keeps the set of keys bounded.
/// Thread safe, calls are serialized on an internal lock.
/// </summary>
internal sealed class TlsLogLimiter
{
    internal const int Capacity = 100;

    private readonly Dictionary<string, DateTime> _loggedAt = new();
    private readonly TimeSpan _period;
    private DateTime? _summaryAt;

    public TlsLogLimiter(TimeSpan period) => _period = period;

    public enum Verdict { Drop, Log, LogSummary }

    public Verdict Admit(string key, DateTime now)
    {
        lock (_loggedAt)
        {
            if (_loggedAt.TryGetValue(key, out var at))
            {
                if (IsRecent(at, now)) return Verdict.Drop;
            }
            else if (_loggedAt.Count >= Capacity)
            {
                // Stale keys are pruned only here, when a new key arrives at capacity.
                foreach (var k in _loggedAt.Where(e => !IsRecent(e.Value, now)).Select(e => e.Key).ToList())
                    _loggedAt.Remove(k);

                if (_loggedAt.Count >= Capacity)
                {
                    if (_summaryAt is { } lastSummaryAt && IsRecent(lastSummaryAt, now))
                        return Verdict.Drop;
                    _summaryAt = now;
                    return Verdict.LogSummary;
                }
            }

            // This also refreshes the time of a known key whose entry had gone stale.
            _loggedAt[key] = now;
            return Verdict.Log;
        }
    }

    /// <summary>
    /// A stored time after now counts as stale, so a clock stepped backwards lets the key log
    /// again.
    /// </summary>
    private bool IsRecent(DateTime at, DateTime now) => now >= at && now - at < _period;
}
