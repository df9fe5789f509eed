/*
 * Drives TlsCertificateSource through its folder, store and callback forms, and
 * TlsCertificateRotation.Poll, checking which certificate each one picks and what it logs.
 * GetCertificateAsync and RefreshAsync read the folder, and GetCertificate then returns the
 * current pick. The tests expect the newest usable certificate to win, each unusable file to be
 * named in the error or logged once, and a previous pick to be kept while it is still in date.
 * Replacing UtcNow, OpenFile and CanOpenKey lets the tests move the clock, make file reads fail
 * and treat keys as openable.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Akka.IO;

namespace Core.Tests;

public class TlsCertificateSourceTests
{
    private readonly RecordingLog _log = new();

    [Fact]
    public async Task The_newest_usable_certificate_in_a_folder_wins_and_a_change_is_logged_once()
    {
        using var folder = new TempFolder();
        // Start dates of -3, -2 and -1 days with the same end date put old, middle and newest in a
        // fixed order.
        var old = Certificates.Make("old", from: -3);
        folder.Write("old.pfx", old.Export(X509ContentType.Pfx, "secret"));
        var source = TlsCertificateSource.FromFolder(folder.Path, "secret");
        // old.pfx is the only file, so the first read of the folder picks it.
        Assert.Equal(old.Thumbprint, (await source.GetCertificateAsync(TlsCertificateRole.Server, _log)).Thumbprint);

        var middle = Certificates.Make("middle", from: -2);
        var newest = Certificates.Make("newest", from: -1);
        folder.Write("middle.pfx", middle.Export(X509ContentType.Pfx, "secret"));
        // A DER certificate holds no key, so it is used only where its key can be opened.
        folder.Write("newest.cer", newest.Export(X509ContentType.Cert));
        await source.RefreshAsync();
        // Reading the pick twice must log the skipped file only once, not on every call.
        for(var i = 0; i < 2; i++)
            Assert.Equal(middle.Thumbprint, source.GetCertificate(TlsCertificateRole.Server, _log).Thumbprint);
        Assert.Equal(1, _log.Count("newest.cer' was skipped: it has no private key this process can open"));

        // A key that could not be opened is tried again after five minutes.
        source.CanOpenKey = _ => true;
        source.UtcNow = () => DateTime.UtcNow.AddMinutes(6);
        await source.RefreshAsync();
        // The pick moves to newest, which completes the chain none, old, middle, newest; each
        // change is logged exactly once.
        Assert.Equal(newest.Thumbprint, source.GetCertificate(TlsCertificateRole.Server, _log).Thumbprint);
        Assert.Equal(1, _log.Count($"changed from none to {old.Thumbprint}"));
        Assert.Equal(1, _log.Count($"changed from {old.Thumbprint}"));
        Assert.Equal(1, _log.Count($"changed from {middle.Thumbprint}"));
    }

    [Fact]
    public async Task Files_that_cannot_be_used_are_passed_over_and_named()
    {
        using var folder = new TempFolder();
        // Each file fails for a different reason, and the error must name every one of them.
        folder.Write("expired.pfx", Certificates.Make("expired", from: -30, to: -1).Export(X509ContentType.Pfx, "secret"));
        folder.Write("client-only.pfx", Certificates.Make("client", purposes: Certificates.Client).Export(X509ContentType.Pfx, "secret"));
        folder.Write("other-password.pfx", Certificates.Make("other").Export(X509ContentType.Pfx, "other"));
        // 300 KB of zero bytes is over the 256 KB limit, so the file is refused for its size.
        folder.Write("large.pfx", new byte[300 * 1024]);
        folder.Write("locked.pfx", Certificates.Make("locked").Export(X509ContentType.Pfx, "secret"));
        var source = TlsCertificateSource.FromFolder(folder.Path, "secret");
        // The source reads files through OpenFile; this replacement fails only for locked.pfx.
        source.OpenFile = path => path.EndsWith("locked.pfx") ? throw new UnauthorizedAccessException("denied") : File.OpenRead(path);

        // With no usable file, GetCertificateAsync throws a single error that lists every reason.
        var error = await Assert.ThrowsAnyAsync<InvalidOperationException>(
            () => source.GetCertificateAsync(TlsCertificateRole.Server, _log));
        Assert.Contains("(subject 'CN=expired', expires", error.Message);
        Assert.Contains("in file 'expired.pfx': it expired at", error.Message);
        Assert.Contains("in file 'client-only.pfx': its enhanced key usage does not permit server authentication", error.Message);
        Assert.Contains("file 'other-password.pfx' failed to load", error.Message);
        Assert.Contains("file 'large.pfx' failed to load: the file is larger than 256 KB", error.Message);
        Assert.Contains("file 'locked.pfx' could not be read: denied", error.Message);

        var good = Certificates.Make("good", from: -2);
        folder.Write("good.pfx", good.Export(X509ContentType.Pfx, "secret"));
        // Once good.pfx appears the refresh picks it, and the remaining failures go to the log
        // instead of into an exception.
        await source.RefreshAsync();
        Assert.Equal(good.Thumbprint, source.GetCertificate(TlsCertificateRole.Server, _log).Thumbprint);
        Assert.Equal(1, _log.Count("'client-only.pfx' was skipped: its enhanced key usage"));
        Assert.Equal(1, _log.Count("TLS certificate skipped: file 'other-password.pfx' failed to load"));
        // The expired file appears in the earlier error but never in the log.
        Assert.Equal(0, _log.Count("expired.pfx"));
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task A_PEM_certificate_is_joined_to_its_key_in_another_file(bool ecdsa)
    {
        using var folder = new TempFolder();
        var certificate = Certificates.Make("pem", ecdsa: ecdsa);
        // The certificate and its key are written to separate files, and the pick must come back
        // with HasPrivateKey true.
        folder.Write("node.crt", certificate.ExportCertificatePem());
        AsymmetricAlgorithm key = ecdsa ? certificate.GetECDsaPrivateKey()! : certificate.GetRSAPrivateKey()!;
        // The ECDSA key is encrypted with the folder's password.
        folder.Write("node.key", ecdsa
            ? key.ExportEncryptedPkcs8PrivateKeyPem("secret", new PbeParameters(PbeEncryptionAlgorithm.Aes256Cbc, HashAlgorithmName.SHA256, 1000))
            : key.ExportPkcs8PrivateKeyPem());

        // The ClientAndServer role passes because Certificates.Make gives both purposes by
        // default.
        var picked = await TlsCertificateSource.FromFolder(folder.Path, "secret").GetCertificateAsync(TlsCertificateRole.ClientAndServer, _log);
        Assert.Equal(certificate.Thumbprint, picked.Thumbprint);
        Assert.True(picked.HasPrivateKey);
    }

    [Fact]
    public async Task A_PEM_certificate_with_no_key_is_not_used_and_a_block_with_no_end_line_is_refused()
    {
        using var folder = new TempFolder();
        var certificate = Certificates.Make("pem");
        folder.Write("alone.pem", certificate.ExportCertificatePem());
        // Keeps only the text before the first '-----END', which leaves a BEGIN line with no END
        // line.
        folder.Write("cut.pem", certificate.GetRSAPrivateKey()!.ExportPkcs8PrivateKeyPem().Split("-----END")[0]);
        var error = await Assert.ThrowsAnyAsync<InvalidOperationException>(
            () => TlsCertificateSource.FromFolder(folder.Path, null!).GetCertificateAsync(TlsCertificateRole.Server, _log));
        Assert.Contains("in file 'alone.pem': it has no private key in the folder", error.Message);
        Assert.Contains("file 'cut.pem' failed to load: the PEM text is incomplete", error.Message);
    }

    [Fact]
    public async Task A_store_certificate_is_found_by_its_common_name()
    {
        const string storeName = "core-tests";
        var node = Certificates.Make("node", from: -2);
        var other = Certificates.Make("other");
        using var store = new X509Store(storeName, StoreLocation.CurrentUser);
        store.Open(OpenFlags.ReadWrite);
        try
        {
            store.Add(node);
            store.Add(other);
            // 'NODE' matches 'CN=node', so the common-name lookup ignores case; 'other' is in the
            // same store but must not be picked.
            var source = TlsCertificateSource.FromStore("NODE", storeName, StoreLocation.CurrentUser);
            Assert.Equal(node.Thumbprint, (await source.GetCertificateAsync(TlsCertificateRole.Server, _log)).Thumbprint);
        }
        finally
        {
            store.Remove(node);
            store.Remove(other);
        }
    }

    [Fact]
    public void A_callback_failure_keeps_its_last_good_certificate_while_it_is_in_date()
    {
        // Valid until two days from now; the clock is moved three days ahead below to put it out
        // of date.
        var good = Certificates.Make("good", to: 2);
        var serverOnly = Certificates.Make("server only", purposes: Certificates.Server);
        Func<X509Certificate2> answer = () => good;
        var source = TlsCertificateSource.FromCallback(() => answer());
        Assert.Same(good, source.GetCertificate(TlsCertificateRole.Client, _log));

        // A throwing callback and then a server-only certificate for the client role are both
        // failures, and good stays the pick while it is in date.
        answer = () => throw new IOException("vault down");
        Assert.Same(good, source.GetCertificate(TlsCertificateRole.Client, _log));
        answer = () => serverOnly;
        Assert.Same(good, source.GetCertificate(TlsCertificateRole.Client, _log));
        // Only one log line carries the keep-using phrase across the two failures.
        Assert.Equal(1, _log.Count("so the node keeps using the previous certificate"));

        // Three days on, good has expired, so the refusal of the server-only answer becomes the
        // error.
        source.UtcNow = () => DateTime.UtcNow.AddDays(3);
        var error = Assert.ThrowsAny<InvalidOperationException>(() => source.GetCertificate(TlsCertificateRole.Client, _log));
        Assert.Contains("cannot be used as a client: its enhanced key usage does not permit client authentication", error.Message);
    }

    [Fact]
    public async Task A_folder_that_empties_keeps_the_previous_pick_while_it_is_in_date()
    {
        using var folder = new TempFolder();
        var certificate = Certificates.Make("node", to: 2);
        folder.Write("node.pfx", certificate.Export(X509ContentType.Pfx, "secret"));
        var source = TlsCertificateSource.FromFolder(folder.Path, "secret");
        await source.GetCertificateAsync(TlsCertificateRole.Server, _log);

        // The folder empties after a pick; the refresh must not drop that pick while it is in
        // date.
        File.Delete(Path.Combine(folder.Path, "node.pfx"));
        await source.RefreshAsync();
        Assert.Equal(certificate.Thumbprint, source.GetCertificate(TlsCertificateRole.Server, _log).Thumbprint);
        Assert.Equal(1, _log.Count("so the node keeps using the previous certificate"));

        // Once the kept certificate is out of date, the empty folder becomes an error.
        source.UtcNow = () => DateTime.UtcNow.AddDays(3);
        var error = await Assert.ThrowsAnyAsync<InvalidOperationException>(
            () => source.GetCertificateAsync(TlsCertificateRole.Server, _log));
        Assert.Contains("The folder is empty.", error.Message);
    }

    [Fact]
    public async Task A_poll_that_fails_is_logged_and_does_not_throw()
    {
        // Poll catches a failure of the action it is given and logs it as a single line.
        TlsCertificateRotation.Poll(() => throw new IOException("disk gone"), _log);
        Assert.Equal(1, _log.Count("check that runs once a minute failed. The node keeps its current certificate and checks again in a minute. (disk gone)"));

        using var folder = new TempFolder();
        var source = TlsCertificateSource.FromFolder(folder.Path, "secret");
        // Every read fails, so the file is seen but never loaded.
        source.OpenFile = _ => throw new IOException("unreadable");
        folder.Write("node.pfx", Certificates.Make("node").Export(X509ContentType.Pfx, "secret"));
        TlsCertificateRotation.Poll(() => source.Poll(TlsCertificateRole.Server, _log), _log);
        // LastRefresh is awaited so that the refresh started by the first poll has finished before
        // the second poll runs.
        await source.LastRefresh;
        TlsCertificateRotation.Poll(() => source.Poll(TlsCertificateRole.Server, _log), _log);
        // Two polls over the same failure must log the skip warning and the no-certificate error
        // once each.
        Assert.Equal(1, _log.Count("WARNING TLS certificate skipped: file 'node.pfx' could not be read: unreadable"));
        Assert.Equal(1, _log.Count("ERROR No certificate in folder"));
    }
}
