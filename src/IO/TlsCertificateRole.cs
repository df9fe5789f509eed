namespace Akka.IO;

/// <summary>
/// The side of a TLS connection that a certificate is used for. The values index per-role arrays
/// in <see cref="TlsCertificateSource"/>, so they must stay 0, 1 and 2.
/// </summary>
public enum TlsCertificateRole
{
    Server = 0,
    Client = 1,
    ClientAndServer = 2
}
