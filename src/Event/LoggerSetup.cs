/*
 * Checks a list of logger actor Props and an optional message formatter, then packages them as an
 * immutable setup object for the actor system to read at startup. All three public Create
 * overloads pass through CreateInternal, which rejects null entries before the private constructor
 * wraps the array in a read-only view.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using Akka.Actor;
using Akka.Actor.Setup;

namespace Akka.Event
{
    /// <summary>
    /// Used to specify the <see cref="Setup.Setup"/> logger(s) to use when the <see cref="ActorSystem"/> starts.
    /// </summary>
    public sealed class LoggerSetup : Akka.Actor.Setup.Setup
    {
        /// <summary>
        /// A null formatter means no custom formatter was chosen. Only CreateInternal calls this
        /// constructor, so the list has already been checked for null entries.
        /// </summary>
        private LoggerSetup(System.Collections.Generic.IList<Props> loggers, ILogMessageFormatter formatter = null)
        {
            // ReadOnlyCollection is a read-only wrapper over the given list, so callers cannot
            // change Loggers through this object.
            Loggers = new ReadOnlyCollection<Props>(loggers);
            Formatter = formatter;
        }

        /// <summary>
        /// The logger(s) to use during the <see cref="ActorSystem"/> startup process.
        /// </summary>
        public System.Collections.Generic.IReadOnlyList<Props> Loggers { get; }

        /// <summary>
        /// Optional feature - specify a custom <see cref="ILogMessageFormatter"/> for producing text messages
        /// from logging templates and arguments.
        /// </summary>
        public ILogMessageFormatter Formatter { get; }

        private static LoggerSetup CreateInternal(Props[] loggers, ILogMessageFormatter formatter)
        {
            // An empty array passes this check, so a setup with zero loggers is accepted.
            if (loggers.Any(p => p == null))
            {
                throw new ArgumentException("Logger Props must not be null.", nameof(loggers));
            }

            return new LoggerSetup(loggers, formatter);
        }

        /// <summary>
        /// Create a new <see cref="LoggerSetup"/> using one or more logger <see cref="Props"/>.
        /// </summary>
        public static LoggerSetup Create(System.Collections.Generic.IEnumerable<Props> loggers)
        {
            // ToArray takes a snapshot of the sequence once, so later changes to the source
            // enumerable do not reach Loggers.
            return CreateInternal(loggers.ToArray(), null);
        }

        /// <summary>
        /// Create a new <see cref="LoggerSetup"/> using one or more logger <see cref="Props"/>.
        /// </summary>
        public static LoggerSetup Create(params Props[] loggers)
        {
            return CreateInternal(loggers, null);
        }

        /// <summary>
        /// Create a new <see cref="LoggerSetup"/> using one or more logger <see cref="Props"/>
        /// </summary>
        /// <param name="formatter">A custom formatter that can be used to convert log messages into text.</param>
        /// <param name="loggers">The actor(s) used to handle log events.</param>
        public static LoggerSetup Create(ILogMessageFormatter formatter, params Props[] loggers)
        {
            // This overload runs the same validation as the others and is the only one that sets
            // Formatter.
            return CreateInternal(loggers, formatter);
        }
    }
}
