/*
 * Runs real TLS handshakes over loopback TCP between two TlsTransport instances and checks what
 * each side sees and logs. Connect listens on a free port, dials it, and starts the inbound and
 * outbound authentication together. Trust builds the peer check each transport uses. The tests
 * cover certificates loaded from a folder and from a callback, a peer that is rejected, and a
 * folder with nothing to load.
 */
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using Akka.Configuration;
using Akka.IO;

namespace Core.Tests;

public class TlsTransportTests
{
    /// <summary>
    /// Chain and policy errors are ignored, so self-made test certificates pass when the subject
    /// matches exactly; a null certificate is rejected.
    /// </summary>
    private static RemoteCertificateValidationCallback Trust(string subject)
        => (_, certificate, _, _) => certificate?.Subject == subject;

    /// <summary>Accepts one loopback connection, dials it, and authenticates both ends.</summary>
    private static async Task<(SslStream Inbound, SslStream Outbound)> Connect(TlsTransport server, TlsTransport client)
    {
        // Port 0 lets the OS pick a free port, which is read back from LocalEndpoint below.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        try
        {
            var dialed = new TcpClient();
            await dialed.ConnectAsync(IPAddress.Loopback, ((IPEndPoint)listener.LocalEndpoint).Port);
            var inbound = server.AuthenticateInboundAsync(await listener.AcceptTcpClientAsync());
            var outbound = client.AuthenticateOutboundAsync(dialed, "localhost");
            // Both handshakes are started before either is awaited, because each side needs the
            // other's messages to finish.
            return (await inbound, await outbound);
        }
        finally
        {
            listener.Stop();
        }
    }

    [Fact]
    public async Task A_handshake_between_a_folder_and_a_callback_source_passes_bytes_and_shows_each_side_the_other()
    {
        using var folder = new TempFolder();
        folder.Write("node.pfx", Certificates.Make("server").Export(X509ContentType.Pfx, "secret"));
        var clientCertificate = Certificates.Make("client");
        var log = new RecordingLog();
        using var server = new TlsTransport(TlsCertificateSource.FromFolder(folder.Path, "secret"),
            TlsCertificateRole.Server, log, Trust("CN=client"));
        using var client = new TlsTransport(TlsCertificateSource.FromCallback(() => clientCertificate),
            TlsCertificateRole.Client, log, Trust("CN=server"));
        await server.StartAsync();
        await client.StartAsync();

        var (inbound, outbound) = await Connect(server, client);
        await outbound.WriteAsync("ping"u8.ToArray());
        var read = new byte[4];
        await inbound.ReadExactlyAsync(read);
        Assert.Equal("ping"u8.ToArray(), read);
        Assert.Equal("CN=client", inbound.RemoteCertificate!.Subject);
        Assert.Equal("CN=server", outbound.RemoteCertificate!.Subject);
        // The shared log should hold one such line per transport, one for each first certificate
        // load.
        Assert.Equal(2, log.Count("certificate changed from none"));
    }

    [Fact]
    public async Task An_untrusted_peer_fails_the_handshake_and_is_logged_once_for_two_tries()
    {
        var certificate = Certificates.Make("node");
        var serverLog = new RecordingLog();
        using var server = new TlsTransport(TlsCertificateSource.FromCallback(() => certificate),
            TlsCertificateRole.ClientAndServer, serverLog, Trust("CN=someone else"));
        using var client = new TlsTransport(TlsCertificateSource.FromCallback(() => certificate),
            TlsCertificateRole.ClientAndServer, new RecordingLog(), Trust("CN=node"));

        for(var i = 0; i < 2; i++)
            await Assert.ThrowsAnyAsync<Exception>(() => Connect(server, client));
        // Two failed handshakes from the same loopback address are expected to produce a single
        // server log line.
        Assert.Equal(1, serverLog.Count("Cannot build a TLS connection for the incoming connection from [127.0.0.1"));
    }

    [Fact]
    public async Task A_source_with_no_usable_certificate_fails_the_start()
    {
        using var folder = new TempFolder();
        // The empty folder gives the source nothing to load, and StartAsync must report this as a
        // configuration error.
        using var transport = new TlsTransport(TlsCertificateSource.FromFolder(folder.Path, null!),
            TlsCertificateRole.Server, new RecordingLog(), Trust("CN=node"));
        var error = await Assert.ThrowsAsync<ConfigurationException>(transport.StartAsync);
        Assert.Contains("The folder is empty.", error.Message);
    }
}
