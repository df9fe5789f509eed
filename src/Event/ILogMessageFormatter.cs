namespace Akka.Event;

/// <summary>
/// Produces text messages from logging templates and arguments.
/// </summary>
public interface ILogMessageFormatter
{
    string Format(string format, params object[] args);
}
