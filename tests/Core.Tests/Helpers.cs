/*
 * Shared fixtures for the tests: an empty actor reference, a log that records each entry as a line
 * of text, a maker of self-signed certificates with chosen dates and purposes, and a temporary
 * folder that is deleted on dispose. The TLS certificate tests match RecordingLog lines by
 * substring and compare certificates by thumbprint.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Akka.Actor;
using Akka.Event;

namespace Core.Tests;

/// <summary>
/// Holds no state; tests compare instances only by reference.
/// </summary>
sealed class Ref : IActorRef
{
}

/// <summary>Keeps each log entry as "LEVEL text (cause)".</summary>
sealed class RecordingLog : ILoggingAdapter
{
    /// <summary>
    /// Tests also read this list directly. Add and Count lock on the list itself, so entries
    /// written from other threads are not lost or read mid-update.
    /// </summary>
    public List<string> Lines { get; } = new();

    public int Count(string part)
    {
        lock(Lines) return Lines.Count(l => l.Contains(part));
    }

    public void Info(string format, params object[] args) => Add("INFO", null, format, args);
    public void Warning(string format, params object[] args) => Add("WARNING", null, format, args);
    public void Warning(Exception cause, string format, params object[] args) => Add("WARNING", cause, format, args);
    public void Error(string format, params object[] args) => Add("ERROR", null, format, args);
    public void Error(Exception cause, string format, params object[] args) => Add("ERROR", cause, format, args);

    private void Add(string level, Exception? cause, string format, object[] args)
    {
        // Example: Info("in {0}", "scope") becomes "INFO in scope ()"; the parentheses stay even
        // when there is no cause.
        lock(Lines) Lines.Add($"{level} {string.Format(format, args)} ({cause?.Message})");
    }
}

static class Certificates
{
    /// <summary>
    /// Enhanced key usage OIDs for server authentication and client authentication.
    /// </summary>
    public const string Server = "1.3.6.1.5.5.7.3.1", Client = "1.3.6.1.5.5.7.3.2";

    /// <summary>A self-signed certificate with its key, valid from <paramref name="from"/> to <paramref name="to"/> days from now.</summary>
    public static X509Certificate2 Make(string commonName, double from = -1, double to = 30, bool ecdsa = false,
        params string[] purposes)
    {
        // Only one of the two keys is created; the other variable stays null, and using skips
        // disposing it.
        using var rsa = ecdsa ? null : RSA.Create(2048);
        using var ec = ecdsa ? ECDsa.Create(ECCurve.NamedCurves.nistP256) : null;
        var request = ecdsa ? new CertificateRequest($"CN={commonName}", ec!, HashAlgorithmName.SHA256)
            : new CertificateRequest($"CN={commonName}", rsa!, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var usages = new OidCollection();
        // Giving no purposes means both server and client, so a default certificate serves any
        // role.
        foreach(var purpose in purposes.Length == 0 ? new[] { Server, Client } : purposes)
            usages.Add(new Oid(purpose));
        request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(usages, false));
        request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature, false));
        var now = DateTimeOffset.UtcNow;
        // With the defaults the certificate is valid from one day ago to 30 days ahead. Tests pass
        // earlier 'from' values to make one certificate older than another.
        return request.CreateSelfSigned(now.AddDays(from), now.AddDays(to));
    }
}

sealed class TempFolder : IDisposable
{
    public string Path { get; } = Directory.CreateTempSubdirectory("core-tests-").FullName;

    public void Write(string name, byte[] bytes) => File.WriteAllBytes(System.IO.Path.Combine(Path, name), bytes);

    public void Write(string name, string text) => File.WriteAllText(System.IO.Path.Combine(Path, name), text);

    /// <summary>
    /// The recursive delete removes whatever files a test wrote.
    /// </summary>
    public void Dispose() => Directory.Delete(Path, true);
}
