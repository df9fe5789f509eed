using System;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using Akka.Configuration;
using Akka.Event;

namespace Akka.IO;

/// <summary>
/// Builds a node's TLS connections over TCP connections the caller opened or accepted, with the
/// certificate that a <see cref="TlsCertificateSource"/> picks for the node's role. Each connection
/// takes the source's pick at the time it is built, so a renewed certificate is used by the next one.
/// </summary>
public sealed class TlsTransport : IDisposable
{
    private readonly TlsCertificateSource _source;
    private readonly TlsCertificateRole _role;
    private readonly ILoggingAdapter _log;
    private readonly RemoteCertificateValidationCallback _validatePeer;
    private readonly TlsCertificateRotation _rotation = new();
    private Timer? _poll;

    /// <param name="source">Where the node's certificate is taken from.</param>
    /// <param name="role">The side of the connections that the certificate is used for.</param>
    /// <param name="log">Where certificate changes and failed connections are logged.</param>
    /// <param name="validatePeer">Decides which certificates of the peers are trusted.</param>
    public TlsTransport(TlsCertificateSource source, TlsCertificateRole role, ILoggingAdapter log,
        RemoteCertificateValidationCallback validatePeer)
    {
        _source = source ?? throw new ArgumentNullException(nameof(source));
        _role = role;
        _log = log ?? throw new ArgumentNullException(nameof(log));
        _validatePeer = validatePeer ?? throw new ArgumentNullException(nameof(validatePeer));
    }

    /// <summary>
    /// Waits for the source's first look and, for a source that looks its certificates up, checks
    /// them again every <see cref="TlsCertificateRotation.PollInterval"/> until the transport is disposed.
    /// </summary>
    /// <exception cref="ConfigurationException">The source has no usable certificate for the role.</exception>
    public async Task StartAsync()
    {
        await TlsCertificateRotation.CheckAtStartupAsync(_source, _role, _log).ConfigureAwait(false);
        if(_source.LooksUp)
            _poll = new Timer(_ => TlsCertificateRotation.Poll(() => _source.Poll(_role, _log), _log),
                null, TlsCertificateRotation.PollInterval, TlsCertificateRotation.PollInterval);
    }

    /// <summary>
    /// Authenticates as the server of an accepted connection, asking the peer for its certificate.
    /// </summary>
    public Task<SslStream> AuthenticateInboundAsync(TcpClient connection, CancellationToken cancellationToken = default)
        => AuthenticateAsync(connection, inbound: true, (stream, certificate) =>
            stream.AuthenticateAsServerAsync(new SslServerAuthenticationOptions
            {
                ServerCertificate = certificate,
                ClientCertificateRequired = true
            }, cancellationToken));

    /// <summary>
    /// Authenticates as the client of an opened connection to <paramref name="targetHost"/>, with the
    /// source's pick as the client certificate.
    /// </summary>
    public Task<SslStream> AuthenticateOutboundAsync(TcpClient connection, string targetHost,
        CancellationToken cancellationToken = default)
        => AuthenticateAsync(connection, inbound: false, (stream, certificate) =>
            stream.AuthenticateAsClientAsync(new SslClientAuthenticationOptions
            {
                TargetHost = targetHost,
                LocalCertificateSelectionCallback = delegate { return certificate; }
            }, cancellationToken));

    private async Task<SslStream> AuthenticateAsync(TcpClient connection, bool inbound,
        Func<SslStream, X509Certificate2, Task> authenticate)
    {
        if(connection is null)
            throw new ArgumentNullException(nameof(connection));
        var peer = connection.Client.RemoteEndPoint;
        var stream = new SslStream(connection.GetStream(), false, _validatePeer);
        try
        {
            await authenticate(stream, _source.GetCertificate(_role, _log)).ConfigureAwait(false);
            return stream;
        }
        catch(Exception ex) when(!TlsCertificateSource.IsFatal(ex))
        {
            await stream.DisposeAsync().ConfigureAwait(false);
            if(inbound) _rotation.ReportInboundFailure(ex, peer, _log);
            else _rotation.ReportOutboundFailure(ex, peer, _log);
            throw;
        }
    }

    /// <summary>
    /// Stops the periodic check; connections already built are left open.
    /// </summary>
    public void Dispose() => _poll?.Dispose();
}
