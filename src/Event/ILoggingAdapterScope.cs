using System;

namespace Akka.Event;

/// <summary>
/// A logging adapter handed out for the length of a using block.
/// </summary>
public interface ILoggingAdapterScope : IDisposable
{
    ILoggingAdapter Log { get; }
}
