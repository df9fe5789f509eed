/*
 * Wraps an existing logging adapter so it can be handed out through the scope interface and used
 * in a using block. The constructor rejects a null adapter.
 */
using System;

namespace Akka.Event;

/// <summary>
///     INTERNAL API.
///     Logging adapter scope.
/// </summary>
internal sealed class LoggingAdapterScope : ILoggingAdapterScope, IDisposable
{
    /// <summary>
    ///     Constructs <see cref="LoggingAdapterScope" /> instance.
    /// </summary>
    /// <param name="log">Logging adapter which will be wrapped.</param>
    /// <exception cref="ArgumentNullException">Thrown when <paramref name="log" /> is null.</exception>
    public LoggingAdapterScope(ILoggingAdapter log)
    {
        Log = log ?? throw new ArgumentNullException(nameof(log));
    }

    /// <inheritdoc />
    public ILoggingAdapter Log { get; }

    /// <summary>
    /// Disposal releases nothing and leaves the wrapped adapter untouched, so the adapter stays
    /// usable after the scope ends.
    /// </summary>
    public void Dispose()
    {
    }
}
