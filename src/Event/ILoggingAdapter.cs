using System;

namespace Akka.Event;

/// <summary>
/// Writes log entries; each message is a template that is filled with its arguments.
/// </summary>
public interface ILoggingAdapter
{
    void Info(string format, params object[] args);

    void Warning(string format, params object[] args);

    void Warning(Exception cause, string format, params object[] args);

    void Error(string format, params object[] args);

    void Error(Exception cause, string format, params object[] args);
}
