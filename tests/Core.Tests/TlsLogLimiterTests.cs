/*
 * Checks the verdicts TlsLogLimiter.Admit gives for a key at a given time: Log, Drop or
 * LogSummary. The cases cover a repeat inside one period, a repeat after the period, an earlier
 * clock reading, and a table already holding Capacity keys.
 */
using Akka.IO;
using static Akka.IO.TlsLogLimiter.Verdict;

namespace Core.Tests;

public class TlsLogLimiterTests
{
    private static readonly DateTime Start = new(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc);

    [Fact]
    public void A_repeat_within_the_period_is_dropped_and_logged_after_it_or_after_a_clock_step_back()
    {
        var limiter = new TlsLogLimiter(TimeSpan.FromMinutes(1));
        Assert.Equal(Log, limiter.Admit("a", Start));
        Assert.Equal(Drop, limiter.Admit("a", Start.AddSeconds(59)));
        Assert.Equal(Log, limiter.Admit("b", Start.AddSeconds(59)));
        Assert.Equal(Log, limiter.Admit("a", Start.AddMinutes(1)));
        // Start is earlier than the last logged time for "a", so the clock step back is logged
        // again rather than dropped as a repeat.
        Assert.Equal(Log, limiter.Admit("a", Start));
    }

    [Fact]
    public void While_100_keys_are_held_new_keys_share_one_summary_per_period()
    {
        var limiter = new TlsLogLimiter(TimeSpan.FromMinutes(1));
        for(var i = 0; i < TlsLogLimiter.Capacity; i++)
            Assert.Equal(Log, limiter.Admit($"key {i}", Start));
        // With every slot held, the first unseen key gets a summary verdict instead of its own
        // line.
        Assert.Equal(LogSummary, limiter.Admit("new 1", Start.AddSeconds(1)));
        Assert.Equal(Drop, limiter.Admit("new 2", Start.AddSeconds(2)));
        Assert.Equal(Drop, limiter.Admit("key 0", Start.AddSeconds(3)));
        // Once the held keys have expired they are purged, so a new key is logged again.
        Assert.Equal(Log, limiter.Admit("new 3", Start.AddMinutes(1)));
    }
}
