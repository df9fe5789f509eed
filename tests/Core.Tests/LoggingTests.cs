/*
 * Covers the three overloads of LoggerSetup.Create and the LoggingAdapterScope wrapper. Create
 * must copy the logger sequence it receives, store a formatter only when one is passed, and reject
 * any null logger with ArgumentException.
 */
using Akka.Actor;
using Akka.Event;

namespace Core.Tests;

public class LoggingTests
{
    private sealed class Upper : ILogMessageFormatter
    {
        public string Format(string format, params object[] args) => string.Format(format, args).ToUpperInvariant();
    }

    [Fact]
    public void Each_Create_overload_keeps_the_loggers_and_only_the_formatter_overload_sets_Formatter()
    {
        Props a = new(), b = new();
        var source = new List<Props> { a };
        var fromSequence = LoggerSetup.Create(source);
        // Added after Create, so the assertion below shows that the setup took a copy of the
        // sequence.
        source.Add(b);
        Assert.Equal(new[] { a }, fromSequence.Loggers);
        Assert.Null(fromSequence.Formatter);

        var fromArray = LoggerSetup.Create(a, b);
        Assert.Equal(new[] { a, b }, fromArray.Loggers);
        Assert.Null(fromArray.Formatter);

        var formatter = new Upper();
        // This overload takes the formatter first and the loggers after it.
        var withFormatter = LoggerSetup.Create(formatter, b);
        Assert.Equal(new[] { b }, withFormatter.Loggers);
        Assert.Same(formatter, withFormatter.Formatter);
    }

    [Fact]
    public void A_null_logger_is_refused_by_every_overload()
    {
        Assert.Throws<ArgumentException>(() => LoggerSetup.Create(new Props(), null!));
        Assert.Throws<ArgumentException>(() => LoggerSetup.Create(new List<Props> { null! }));
        Assert.Throws<ArgumentException>(() => LoggerSetup.Create(new Upper(), new Props[] { null! }));
    }

    [Fact]
    public void A_scope_wraps_the_adapter_it_is_given_and_refuses_null()
    {
        var log = new RecordingLog();
        // The scope must hand back the adapter it wraps, so the entry lands in the recording log.
        using(ILoggingAdapterScope scope = new LoggingAdapterScope(log))
            scope.Log.Info("in {0}", "scope");
        // The parentheses are empty because Info carries no cause.
        Assert.Equal("INFO in scope ()", Assert.Single(log.Lines));
        Assert.Throws<ArgumentNullException>(() => new LoggingAdapterScope(null!));
    }
}
