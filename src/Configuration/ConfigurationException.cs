using System;

namespace Akka.Configuration;

/// <summary>
/// Thrown when a setting or a resource that a setting names cannot be used.
/// </summary>
public class ConfigurationException : Exception
{
    /// <summary>
    /// Constructs a <see cref="ConfigurationException"/> with its message and the exception that caused it.
    /// </summary>
    public ConfigurationException(string message, Exception innerException)
        : base(message, innerException)
    {
    }
}
