using System;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using Akka.Configuration;
using Akka.Event;

namespace Akka.IO
{
    /// <summary>
    /// Checks the node certificate for the TLS transports and logs TLS connection-setup failures.
    /// </summary>
    internal sealed class TlsCertificateRotation
    {
        /// <summary>
        /// How often the certificate is checked.
        /// </summary>
        internal static readonly TimeSpan PollInterval = TimeSpan.FromMinutes(1);

        /// <summary>
        /// Checks the certificate at startup. A certificate that cannot be read or is not valid fails
        /// the transport's setup with a <see cref="ConfigurationException"/>.
        /// </summary>
        internal static async Task CheckAtStartupAsync(TlsCertificateSource source, TlsCertificateRole role, ILoggingAdapter log)
        {
            // A certificate that cannot be read or is not valid is a configuration problem, so fail
            // setup with a ConfigurationException instead of the raw error.
            try
            {
                await source.GetCertificateAsync(role, log).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is not ConfigurationException && !TlsCertificateSource.IsFatal(ex))
            {
                // The original exception stays as the inner exception, so the cause is not lost
                // when the message alone is unclear.
                throw new ConfigurationException(ex.Message, ex);
            }
        }

        /// <summary>
        /// Runs the periodic check: calls <paramref name="poll"/> and catches and logs anything it
        /// throws that is not fatal.
        /// </summary>
        internal static void Poll(Action poll, ILoggingAdapter log)
        {
            // The check runs repeatedly, so a non-fatal failure must not escape and stop later
            // checks; fatal exceptions still propagate.
            try
            {
                poll();
            }
            catch (Exception ex) when (!TlsCertificateSource.IsFatal(ex))
            {
                log.Warning(ex, "The TLS certificate check that runs once a minute failed. The node keeps its current certificate and checks again in a minute.");
            }
        }

        // Limits how often the same connection-setup failure is logged.
        private readonly TlsLogLimiter _connectionErrors = new TlsLogLimiter(TimeSpan.FromMinutes(1));

        /// <summary>
        /// Logs a connection-setup failure while another remote system is being dialed (the
        /// outbound connection).
        /// </summary>
        internal void ReportOutboundFailure(Exception exception, object remotePeer, ILoggingAdapter log)
        {
            // Only failures the limiter admits are logged, so a peer that keeps failing the same
            // way logs at most once per window.
            if (ShouldLog("outbound", exception, log))
                log.Error(exception, "Cannot build a TLS connection to [{0}]: {1}", remotePeer, exception.Message);
        }

        /// <summary>
        /// Logs a connection-setup failure while another remote system is dialing in (the inbound
        /// connection).
        /// </summary>
        internal void ReportInboundFailure(Exception exception, object remotePeer, ILoggingAdapter log)
        {
            if (ShouldLog("inbound", exception, log))
                log.Error(exception, "Cannot build a TLS connection for the incoming connection from [{0}]: {1}", remotePeer, exception.Message);
        }

        /// <summary>
        /// Whether a failure should be logged; logs the summary when there are too many failures to log
        /// them all.
        /// </summary>
        private bool ShouldLog(string direction, Exception exception, ILoggingAdapter log)
        {
            var cause = TlsCertificateSource.OwnFailureKey(exception);

            // Grouping by cause when the source can name one, otherwise by exception type, keeps a
            // message that differs per connection from turning every failure into a new key.
            var key = cause is not null ? $"message|{cause}" : $"type|{exception.GetType().FullName}";

            // Direction is part of the key, so the same cause seen inbound and outbound is limited
            // separately.
            switch (_connectionErrors.Admit($"{direction}|{key}", DateTime.UtcNow))
            {
                case TlsLogLimiter.Verdict.LogSummary:
                    // Returns false: the summary replaces this failure's own log line rather than
                    // adding to it.
                    log.Error("Some \"Cannot build a TLS connection\" errors were not logged: more than 100 different causes came within a minute.");
                    return false;

                case TlsLogLimiter.Verdict.Log:
                    return true;

                // Any other verdict means this key was already logged in the current window, so
                // the failure is dropped.
                default:
                    return false;
            }
        }
    }
}
