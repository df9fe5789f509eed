// A node that builds a TLS connection to itself with the certificate it finds in a folder:
// dotnet run --project example/Example.csproj -- <folder> [password]
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Akka.Actor;
using Akka.Configuration;
using Akka.Event;
using Akka.IO;

if(args.Length is < 1 or > 2)
{
    Console.Error.WriteLine("usage: Example <certificate folder> [password]");
    return 2;
}

var folder = args[0];
var password = args.Length > 1 ? args[1] : null;
var system = ActorSystem.Create("example", LoggerSetup.Create());
// The node talks only to itself, so a peer is trusted only when it presents a certificate that lies
// in the node's own folder, whoever signed any other one.
var trusted = Directory.Exists(folder)
    ? Directory.GetFiles(folder).SelectMany(Certificates).Select(c => c.Thumbprint).ToHashSet()
    : new HashSet<string>();
using var transport = new TlsTransport(TlsCertificateSource.FromFolder(folder, password),
    TlsCertificateRole.ClientAndServer, system.Log,
    (_, certificate, _, _) => certificate is not null && trusted.Contains(certificate.GetCertHashString()));
try
{
    await transport.StartAsync();
}
catch(ConfigurationException e)
{
    Console.Error.WriteLine(e.Message);
    return 1;
}

var listener = new TcpListener(IPAddress.Loopback, 0);
listener.Start();
using var dialed = new TcpClient();
await dialed.ConnectAsync(IPAddress.Loopback, ((IPEndPoint)listener.LocalEndpoint).Port);
using var accepted = await listener.AcceptTcpClientAsync();
listener.Stop();

var inbound = transport.AuthenticateInboundAsync(accepted);
var outbound = transport.AuthenticateOutboundAsync(dialed, "localhost");
await using var server = await inbound;
await using var client = await outbound;
await client.WriteAsync(Encoding.UTF8.GetBytes("hello over TLS\n"));
Console.WriteLine($"The server read: {await new StreamReader(server).ReadLineAsync()}");
Console.WriteLine($"The server saw the client's certificate: {server.RemoteCertificate?.Subject}");
Console.WriteLine($"The client saw the server's certificate: {client.RemoteCertificate?.Subject}");
return 0;

// The certificates of a file: a PEM or DER certificate, or those of a .pfx file opened with the password.
IEnumerable<X509Certificate2> Certificates(string file)
{
    try
    {
        return new[] { X509CertificateLoader.LoadCertificateFromFile(file) };
    }
    catch(CryptographicException)
    {
    }
    try
    {
        return X509CertificateLoader.LoadPkcs12CollectionFromFile(file, password);
    }
    catch(CryptographicException)
    {
        return Array.Empty<X509Certificate2>();
    }
}
