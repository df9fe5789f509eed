/*
 * STAND-IN for the actor runtime, which this library is a part of and which is not rebuilt here.
 * It holds a system's name and a log that writes each entry as one line to standard out, with its
 * text made by the Formatter of a LoggerSetup given at Create (string.Format when there is none).
 * It starts no actors: the logger Props of the LoggerSetup are not started.
 */
using System;
using System.Linq;
using Akka.Event;

namespace Akka.Actor
{
    /// <summary>
    /// Stand-in for the actor system: a name and a log.
    /// </summary>
    public sealed class ActorSystem
    {
        private ActorSystem(string name, LoggerSetup loggerSetup)
        {
            Name = name;
            Log = new StandardOutLog(loggerSetup?.Formatter);
        }

        /// <summary>
        /// Creates a system, reading the <see cref="Akka.Event.LoggerSetup"/> among the setups when one is given.
        /// </summary>
        public static ActorSystem Create(string name, params Setup.Setup[] setups)
            => new(name, setups.OfType<LoggerSetup>().FirstOrDefault());

        public string Name { get; }

        public ILoggingAdapter Log { get; }

        private sealed class StandardOutLog : ILoggingAdapter
        {
            private readonly ILogMessageFormatter _formatter;

            public StandardOutLog(ILogMessageFormatter formatter) => _formatter = formatter;

            public void Info(string format, params object[] args) => Write("INFO", null, format, args);

            public void Warning(string format, params object[] args) => Write("WARNING", null, format, args);

            public void Warning(Exception cause, string format, params object[] args) => Write("WARNING", cause, format, args);

            public void Error(string format, params object[] args) => Write("ERROR", null, format, args);

            public void Error(Exception cause, string format, params object[] args) => Write("ERROR", cause, format, args);

            private void Write(string level, Exception cause, string format, object[] args)
            {
                var text = _formatter != null ? _formatter.Format(format, args) : string.Format(format, args);
                Console.Out.WriteLine(cause is null ? $"[{level}] {text}" : $"[{level}] {text} ({cause.Message})");
            }
        }
    }
}
