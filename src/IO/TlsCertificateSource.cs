using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Diagnostics;
using System.Formats.Asn1;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Security;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Akka.Event;
using Akka.Util.Internal;

namespace Akka.IO;

/// <summary>
/// Where TLS connections take their certificate from.
/// Create one with <see cref="FromStore"/>, <see cref="FromFolder(string, string)"/> or <see cref="FromCallback"/>.
/// A source finds the newest certificate each time a connection is built, so a certificate that
/// is added, renewed or removed is used by the next connection once the source has looked again.
/// When a look finds nothing usable, the certificate picked before is kept for as long as it is in date.
/// </summary>
public sealed class TlsCertificateSource
{
    private const string ClientAuthenticationOid = "1.3.6.1.5.5.7.3.2";
    private const string ServerAuthenticationOid = "1.3.6.1.5.5.7.3.1";
    private const string AnyExtendedKeyUsageOid = "2.5.29.37.0";
    private const string RsaKeyOid = "1.2.840.113549.1.1.1";
    private const string CommonNameOid = "2.5.4.3";
    private const string TooLarge = "the file is larger than 256 KB, so it is too large to be a certificate.";
    private const long MaxFileBytes = 256 * 1024;
    private const int MaxFiles = 100;
    private const int MaxPemCertificates = 100;
    private const int MaxPemKeys = 100;
    private const int MaxNameLength = 200;
    private const int MaxListed = 10;
    private static readonly byte[] PemMarker = Encoding.ASCII.GetBytes("-----BEGIN ");
    private static readonly TimeSpan RetryFailedAfter = TimeSpan.FromMinutes(5);
    /// <summary>
    /// Only a non-null value for _published; it stands for nothing.
    /// </summary>
    private static readonly object Marker = new();

    private readonly Func<X509Certificate2>? _callback;
    private readonly string? _commonName, _storeName;
    private readonly StoreLocation _storeLocation;
    private readonly string? _folder, _password;
    private readonly X509KeyStorageFlags _keyStorageFlags;
    private Snapshot? _snapshot;
    private Refresh? _refresh;
    private Task _lastRefresh = Task.CompletedTask;
    private int _scanCount;
    private long _callbackCalls;
    private Refresh? _followed;
    private readonly Dictionary<string, Loaded> _loaded = new();
    private readonly Snapshot?[] _reported = new Snapshot?[3];
    private readonly Candidate?[] _announced = new Candidate?[3];
    private readonly Outcome?[] _callbackPicks = new Outcome?[3];
    private readonly TlsLogLimiter _warnings = new(TimeSpan.FromMinutes(5));
    /// <summary>
    /// Keyed weakly by certificate: an entry means it was handed out as a pick and is never
    /// disposed by Look.
    /// </summary>
    private readonly ConditionalWeakTable<X509Certificate2, object?> _published = new();

    /// <summary>How long a look-up's result is believed before the next one looks again.</summary>
    internal TimeSpan ScanInterval { get; set; } = TimeSpan.FromSeconds(10);

    /// <summary>How long a connection waits for a look-up, when it has to wait for one.</summary>
    internal TimeSpan RefreshTimeout { get; set; } = TimeSpan.FromSeconds(30);

    /// <summary>
    /// All date checks read this clock, so validity, freshness and retry windows move together when
    /// it is replaced.
    /// </summary>
    internal Func<DateTime> UtcNow { get; set; } = () => DateTime.UtcNow;

    internal Func<bool> IsWindows { get; set; } =
        () => RuntimeInformation.IsOSPlatform(OSPlatform.Windows);

    internal Func<string, Stream> OpenFile { get; set; } =
        path => new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);

    internal Func<X509Certificate2, bool> CanOpenKey { get; set; } = HasUsablePrivateKey;

    internal int ScanCount => Volatile.Read(ref _scanCount);

    internal async Task RefreshAsync()
    {
        if (_callback is null)
        {
            // A look already running is waited for first, so the one started below is a fresh one.
            var refresh = Volatile.Read(ref _refresh);
            // WhenAny waits for a failed look without rethrowing its exception.
            if (refresh != null) await Task.WhenAny(refresh.Done.Task).ConfigureAwait(false);
        }
        // A callback source has nothing to look up, so this does nothing for it.
        if (_callback is null) await StartRefresh().Done.Task.ConfigureAwait(false);
    }

    internal Task LastRefresh => Volatile.Read(ref _lastRefresh);

    private TlsCertificateSource(
        Func<X509Certificate2>? callback, string? commonName, string? storeName,
        StoreLocation storeLocation, string? folder, string? password,
        X509KeyStorageFlags keyStorageFlags = X509KeyStorageFlags.DefaultKeySet)
    {
        _callback = callback;
        _commonName = commonName;
        _storeName = storeName;
        _storeLocation = storeLocation;
        _folder = folder;
        _password = password;
        _keyStorageFlags = keyStorageFlags;
    }

    /// <summary>
    /// Read certificates from a folder of .pfx files. Each connection uses the newest certificate
    /// with a matching role and a private key this process can open.
    /// PEM files in the folder are read too; a PEM certificate is paired with a private key from
    /// a PEM file in the same folder, and one with no key there is not used.
    /// </summary>
    public static TlsCertificateSource FromFolder(string path, string password)
        => FromFolder(path, password, X509KeyStorageFlags.DefaultKeySet);

    /// <summary>
    /// Read certificates from a folder of .pfx files, loading their keys with the given storage flags.
    /// Each connection uses the newest certificate with a matching role and a private key that can
    /// be opened here.
    /// </summary>
    public static TlsCertificateSource FromFolder(
        string path, string password, X509KeyStorageFlags keyStorageFlags)
    {
        if(path is null)
            throw new ArgumentNullException(nameof(path));
        if(string.IsNullOrWhiteSpace(path))
            throw new ArgumentException("The folder path cannot be empty or whitespace.", nameof(path));
        return new TlsCertificateSource(null, null, null, default, path, password, keyStorageFlags);
    }

    /// <summary>
    /// Read certificates from an operating-system certificate store. Each connection uses the
    /// newest valid certificate with the given common name and a private key in the store.
    /// </summary>
    public static TlsCertificateSource FromStore(
        string commonName, string storeName, StoreLocation storeLocation)
    {
        if(commonName is null)
            throw new ArgumentNullException(nameof(commonName));
        if(storeName is null)
            throw new ArgumentNullException(nameof(storeName));
        if(string.IsNullOrWhiteSpace(commonName))
            throw new ArgumentException("The common name cannot be empty or whitespace.", nameof(commonName));
        if(string.IsNullOrWhiteSpace(storeName))
            throw new ArgumentException("The store name cannot be empty or whitespace.", nameof(storeName));
        return new TlsCertificateSource(null, commonName, storeName, storeLocation, null, null);
    }

    /// <summary>
    /// Obtain a certificate for each connection from a callback. When the callback fails or
    /// returns a certificate that cannot be used, the last good certificate it returned is used
    /// instead, for as long as that one stays in date.
    /// </summary>
    public static TlsCertificateSource FromCallback(Func<X509Certificate2> getCertificate)
    {
        if(getCertificate is null)
            throw new ArgumentNullException(nameof(getCertificate));
        return new TlsCertificateSource(
            getCertificate, null, null, default, null, null);
    }

    internal X509Certificate2 GetCertificate(TlsCertificateRole role, ILoggingAdapter log)
    {
        if(log is null)
            throw new ArgumentNullException(nameof(log));
        return _callback is null ? GetFromSource(role, log) : GetFromCallback(role, log);
    }

    internal X509Certificate2 GetCertificateWithoutLogging(TlsCertificateRole role)
        => _callback is null ? GetFromSource(role, null) : GetFromCallback(role, null);

    internal async Task<X509Certificate2> GetCertificateAsync(TlsCertificateRole role, ILoggingAdapter? log)
    {
        if(_callback is not null)
            return GetFromCallback(role, log);

        // Whenever ready is null, running is set to a look that was started or was already
        // running, which AwaitAsync relies on.
        var ready = TryGetFromSource(role, log, out var running, out _);
        if(ready != null)
            return ready;

        var refresh = await AwaitAsync(running!, role).ConfigureAwait(false);
        var now = UtcNow();
        if(log != null) Report(refresh, role, log, now);

        var outcome = refresh.For(role);
        if(outcome.Pick != null && outcome.Pick.IsUsable(now))
            return Hand(role, outcome.Pick, log);
        throw outcome.Fail();
    }

    internal bool LooksUp => _callback is null;

    /// <summary>
    /// Notice a certificate change while no connection is being built: starts a look when the
    /// last result is older than <see cref="ScanInterval"/>, logs what the last result found, and
    /// logs again once the look it started has finished. Repeats of a message are held back as
    /// they are for connections.
    /// </summary>
    internal void Poll(TlsCertificateRole role, ILoggingAdapter log)
    {
        if(_callback is not null)
            return;
        var refresh = LookOrWait();
        // Exchange makes sure only one continuation is attached per look, however often Poll is
        // called; it reports that look's result once it is in. A look that faults attaches nothing
        // more.
        if(refresh != null && Interlocked.Exchange(ref _followed, refresh) != refresh)
            refresh.Done.Task.ContinueWith(_ => LookOrWait(),
                CancellationToken.None, TaskContinuationOptions.NotOnFaulted |
                TaskContinuationOptions.NotOnCanceled | TaskContinuationOptions.ExecuteSynchronously,
                TaskScheduler.Default);

        Refresh? LookOrWait()
        {
            Refresh? refresh = null;
            try
            {
                TryGetFromSource(role, log, out refresh, out _);
            }
            catch(Exception ex) when(!IsFatal(ex))
            {
                // No connection is waiting for this, so the failure is logged instead of thrown.
                Warn(log, ($"poll|{ex.Message}", ex.Message), UtcNow(), error: true);
            }
            return refresh;
        }
    }

    /// <summary>
    /// The key under which a failure of the source's own making is logged, so that repeats of it
    /// can be held back, or null for any other exception.
    /// </summary>
    internal static string? OwnFailureKey(Exception exception)
        => (exception as OwnFailure)?.Key;

    private X509Certificate2 GetFromCallback(TlsCertificateRole role, ILoggingAdapter? log)
    {
        var now = UtcNow();
        // Each call gets a rising number, so a slow call that finishes after a later one can be
        // told apart below.
        var calls = Interlocked.Increment(ref _callbackCalls);
        Candidate? candidate = null;
        Exception? fault;
        try
        {
            var certificate = _callback!()
                ?? throw new OwnFailure("The TLS certificate callback returned null.");
            // A callback certificate has no file and no key problem given, so its key is checked
            // with CanOpenKey.
            candidate = new Candidate(certificate, null, null, now, CanOpenKey);
            var rejected = candidate.Reason(role, out _);
            fault = rejected != null
                ? new OwnFailure($"The TLS certificate callback returned a certificate {candidate.Text} " +
                    $"that cannot be used as a {RoleName(role)}: {rejected}.",
                    $"callback returned an unusable certificate|{role}")
                : null;
        }
        catch(Exception ex) when(!IsFatal(ex))
        {
            candidate = null;
            fault = ex;
        }

        // The last good certificate the callback gave for a role stands in for it while the
        // callback fails, for as long as it stays in date.
        ref var anchor = ref _callbackPicks[(int)role];
        if(fault is null)
        {
            var picked = new Outcome(candidate!, null, null, null, Array.Empty<(string, string)>()) { Call = calls };
            var current = Volatile.Read(ref anchor);
            var stored = false;
            // Only the newest call's pick is kept: a call that finishes after a later one leaves it be.
            while(!stored && (current is null || current.Call < calls))
            {
                stored = Interlocked.CompareExchange(ref anchor, picked, current) == current;
                if(!stored)
                    current = Volatile.Read(ref anchor);
            }
            // When a later call has already stored its pick, this certificate is still returned
            // but not announced, so the log always names the newest call's pick.
            return stored ? Hand(role, candidate!, log) : candidate!.Certificate;
        }

        var previous = Volatile.Read(ref anchor);
        while(previous?.Pick is { } before && before.IsUsable(now))
        {
            // FallingBackSince is set once, by compare-and-swap, when the fall-back begins and
            // kept after that; the fall-back log key is built from it, so one stretch of failures
            // is logged under one key.
            var since = previous.FallingBackSince ?? now;
            if(previous.FallingBackSince != null ||
                Interlocked.CompareExchange(
                    ref anchor, previous with { FallingBackSince = since }, previous) == previous)
            {
                if(log != null)
                    Warn(log, FallBack(role, before, fault.Message, since), now);
                return before.Certificate;
            }
            // Another call changed the slot in the meantime; the loop reads it again and checks
            // that pick instead.
            previous = Volatile.Read(ref anchor);
        }
        // Rethrows with the original stack trace; the throw after it only satisfies the compiler
        // and is never reached.
        ExceptionDispatchInfo.Capture(fault).Throw();
        throw fault;
    }

    private X509Certificate2 GetFromSource(TlsCertificateRole role, ILoggingAdapter? log)
    {
        var ready = TryGetFromSource(role, log, out _, out var outcome);
        // outcome is null only before any look has finished.
        return ready ?? throw outcome?.Fail() ?? new OwnFailure(
            $"No TLS certificate is available yet to use as a {RoleName(role)}: the look-up in " +
            $"{Where()} has not finished. A connection does not wait for it; connections built " +
            $"after it finishes use its pick.");
    }

    /// <summary>
    /// The certificate for a connection when the last look-up's pick can be used, or null with
    /// <paramref name="refresh"/> for the connection to wait on and <paramref name="last"/> as the
    /// last look-up's outcome for the role.
    /// </summary>
    private X509Certificate2? TryGetFromSource(
        TlsCertificateRole role, ILoggingAdapter? log, out Refresh? refresh, out Outcome? last)
    {
        var now = UtcNow();
        var snapshot = Volatile.Read(ref _snapshot);
        refresh = Volatile.Read(ref _refresh);

        // A new look starts when there is no result yet or the last one is older than ScanInterval.
        if(refresh is null && (snapshot is null || !IsFresh(snapshot, now)))
            refresh = StartRefresh();

        var current = snapshot?.For(role);
        last = current;
        if(snapshot != null && current != null)
        {
            if(log != null)
            {
                if(refresh != null && now - refresh.StartedAt > RefreshTimeout)
                    Warn(log, Note($"TLS certificate look-up in {Where()} has been running " +
                        $"since {FormatTime(refresh.StartedAt)} and has not finished, " +
                        $"so the node keeps using the certificates it has and does not look again until it finishes.{Hint()}"), now);

                Report(snapshot, role, log, now);
            }
            if(current.Pick != null && current.Pick.IsUsable(now))
                return Hand(role, current.Pick, log);
            // A finished look with no pick is its own error: waiting would only give it again.
            if(current.Pick == null && refresh is null)
                throw current.Fail();
            // The pick has gone out of date or was disposed, so a new look is started for the
            // caller to wait on.
            refresh ??= StartRefresh();
        }
        return null;
    }

    private X509Certificate2 Hand(TlsCertificateRole role, Candidate pick, ILoggingAdapter? log)
    {
        ref var announced = ref _announced[(int)role];
        var previous = Volatile.Read(ref announced);
        // Compare-and-swap lets only one thread log a change, even when several connections hand
        // out the new pick at once.
        if(log != null && !string.Equals(previous?.Thumbprint, pick.Thumbprint,
            StringComparison.OrdinalIgnoreCase) && Interlocked.CompareExchange(
            ref announced, pick, previous) == previous)
        {
            log.Info("TLS {0} certificate changed from {1} to {2}",
                RoleName(role), previous?.Text ?? "none", pick.Text);
        }
        return pick.Certificate;
    }

    private bool IsFresh(Snapshot snapshot, DateTime now)
        => now >= snapshot.At && now - snapshot.At < ScanInterval;

    private Refresh StartRefresh()
    {
        while(true)
        {
            var running = Volatile.Read(ref _refresh);
            if(running != null)
                return running;
            var refresh = new Refresh(UtcNow());
            // Only the thread that moves the slot from null starts a look; a thread that loses
            // goes round again and returns the winner's look, so at most one Look runs at a time.
            // _loaded is a plain Dictionary for this reason: only Look touches it.
            if(Interlocked.CompareExchange(ref _refresh, refresh, null) != null)
                continue;
            // Set only by the winner, so LastRefresh is always the look that was really started.
            Volatile.Write(ref _lastRefresh, refresh.Done.Task);
            Task.Run(() =>
            {
                try
                {
                    var previous = Volatile.Read(ref _snapshot);
                    var result = Look(previous);
                    // The new snapshot is stored before the look is marked finished and before
                    // Done releases its waiters, so a caller that finds no look running afterwards
                    // reads this result rather than the one before it.
                    Volatile.Write(ref _snapshot, result);
                    Interlocked.Exchange(ref _refresh, null);
                    refresh.Done.TrySetResult(result);
                }
                catch(Exception ex)
                {
                    // On failure _snapshot is left as it was, so callers keep the previous result
                    // and the next one that finds it stale starts another look.
                    Interlocked.Exchange(ref _refresh, null);
                    refresh.Done.TrySetException(ex);
                }
            });
            return refresh;
        }
    }

    private async Task<Snapshot> AwaitAsync(Refresh refresh, TlsCertificateRole role)
    {
        // The deadline runs from the look's start, not from this caller's arrival, so every waiter
        // on one look gives up at the same moment: with a 30 s timeout and a look 20 s old, this
        // waits 10 s.
        var remaining = RefreshTimeout - refresh.Elapsed;
        if(remaining > TimeSpan.Zero && !refresh.Done.Task.IsCompleted)
        {
            using var cancel = new CancellationTokenSource();
            var delay = Task.Delay(remaining, cancel.Token);
            await Task.WhenAny(refresh.Done.Task, delay).ConfigureAwait(false);
            // Cancelling the delay stops its timer once the look has won the race.
            cancel.Cancel();
        }
        if(refresh.Done.Task.IsCompleted)
            return await refresh.Done.Task.ConfigureAwait(false);
        throw new InvalidOperationException(
            $"The TLS certificate look-up in {Where()} did not finish in time: " +
            $"it started at {FormatTime(refresh.StartedAt)} and has not " +
            $"finished after {RefreshTimeout.TotalSeconds:0} seconds, so there is no certificate to use as a " +
            $"{RoleName(role)}.{Hint()}");
    }

    // Only a folder is read file by file, so only a folder gets the hint about files that do not answer.
    private string Hint() => _folder != null
        ? " A file in the folder that cannot be read, such as a file on a network share that does not answer, can cause this."
        : "";

    /// <summary>One look-up: reads the folder or the store and decides each role's certificate.</summary>
    private Snapshot Look(Snapshot? previous)
    {
        Interlocked.Increment(ref _scanCount);
        var now = UtcNow();
        var found = new Found();
        try
        {
            if(_folder != null) ReadFolder(found, now);
            else ReadStore(found, now);
            // What was loaded for files and store entries not seen this time is dropped.
            foreach(var key in _loaded.Keys.Where(k => !found.Live.Contains(k)).ToList())
                _loaded.Remove(key);
        }
        catch(Exception ex) when(!IsFatal(ex))
        {
            found.Failure = ex;
            // A partial read decides nothing: Decide sees no candidates and reports Failure.
            found.Candidates.Clear();
        }

        var pick = new[] { TlsCertificateRole.Server, TlsCertificateRole.Client,
            TlsCertificateRole.ClientAndServer }
            .Select(role => Decide(role, found, previous?.For(role), now)).ToArray();

        // Each file or entry that could not be loaded is worth a warning.
        var messages = found.Failures.Select(f => Note($"TLS certificate skipped: {f}")).ToList();

        // A certificate handed out as a pick is remembered, so it is never disposed below.
        foreach(var certificate in pick.Select(o => o.Pick?.Certificate).OfType<X509Certificate2>())
            _published.GetValue(certificate, _ => Marker);

        // Certificates found unusable are disposed, unless one was ever handed out as a pick.
        foreach(var certificate in found.Unusable.Where(
            c => !_published.TryGetValue(c, out _)))
            certificate.Dispose();
        // The snapshot is dated when the look ends, so ScanInterval counts from when its result
        // was ready.
        return new Snapshot(UtcNow(), pick, messages);
    }

    private Outcome Decide(TlsCertificateRole role, Found found, Outcome? previous, DateTime now)
    {
        Candidate? winner = null;
        var rejected = new List<(Candidate Candidate, string Reason, bool Warn)>();
        foreach(var candidate in found.Candidates)
        {
            var reason = candidate.Reason(role, out var warn);
            if(reason != null) rejected.Add((candidate, reason, warn));
            else if(winner is null || IsBetter(candidate, winner)) winner = candidate;
        }

        var messages = rejected
            .Where(r => r.Warn && (winner is null || IsBetter(r.Candidate, winner)))
            .Select(r => Note($"TLS {RoleName(role)} certificate {r.Candidate.Text}" +
                $"{InFile(r.Candidate)} was skipped: {r.Reason}")).ToList();

        if(winner != null)
            return new Outcome(winner, null, null, null, messages);

        var why = found.Failure != null
            ? found.Failure is InvalidOperationException known
                ? known
                : new InvalidOperationException(
                    "The look-up of TLS certificates failed: " + found.Failure.Message, found.Failure)
            : NoCertificate(role, found, rejected);

        // Nothing is thrown from here: several connections can be waiting on the same look and the
        // exception has to reach each of them, which a stored Failure does and a thrown one cannot.
        // A previous pick carries over with the failure as well: a store that falls apart does not
        // take the certificate that was already in hand with it.
        if(previous?.Pick is not { } hold || !hold.IsUsable(now))
            return new Outcome(null, why.Message, why.InnerException, null, messages);

        var since = previous.FallingBackSince ?? now;
        messages.Insert(0, FallBack(role, hold, why.Message, since));
        return new Outcome(hold, why.Message, why.InnerException, since, messages);
    }

    private static bool IsBetter(Candidate candidate, Candidate other)
    {
        var notBefore = candidate.NotBefore.CompareTo(other.NotBefore);
        if(notBefore != 0) return notBefore > 0;
        var notAfter = candidate.NotAfter.CompareTo(other.NotAfter);
        return notAfter != 0
            ? notAfter > 0
            : string.Compare(candidate.Thumbprint, other.Thumbprint, StringComparison.OrdinalIgnoreCase) > 0;
    }

    private InvalidOperationException NoCertificate(
        TlsCertificateRole role, Found found,
        List<(Candidate Candidate, string Reason, bool Warn)> rejected)
    {
        var tell = rejected
            .Select(r => ("Rejected: ", $"{r.Candidate.Text}{InFile(r.Candidate)}: {r.Reason}"))
            .Concat(found.Failures.Select(f => ("Could not load: ", f)))
            .ToList();
        var parts = new List<string>();
        // Take comes before grouping, so at most ten entries are listed in all: with 14, ten are
        // listed and "4 more not listed." is added.
        foreach(var same in tell.Take(MaxListed).GroupBy(r => r.Item1))
        {
            var part = same.Key + string.Join("; ",
                same.Select(r => r.Item2.EndsWith(".", StringComparison.Ordinal) ? r.Item2[..^1] : r.Item2));
            parts.Add(part.EndsWith(".", StringComparison.Ordinal) ? part : part + ".");
        }
        if(tell.Count > MaxListed) parts.Add($"{tell.Count - MaxListed} more not listed.");
        parts.AddRange(found.Notes);
        if(parts.Count == 0) parts.Add("It holds no certificate.");
        return new InvalidOperationException(
            $"No certificate in {Where()} can be used as a {RoleName(role)}. " +
            string.Join(" ", parts));
    }

    private string Where()
        => _folder != null ? $"folder '{_folder}'"
            : $"store '{_storeName}' at '{_storeLocation}' with common name '{_commonName}'";

    private void ReadStore(Found found, DateTime now)
    {
        X509Certificate2Collection certificates;
        try
        {
            using var store = new X509Store(_storeName!, _storeLocation);
            // OpenExistingOnly makes a store name that does not exist fail instead of creating an
            // empty store.
            store.Open(OpenFlags.OpenExistingOnly);
            certificates = store.Certificates;
        }
        catch(Exception ex) when(!IsFatal(ex))
        {
            throw new InvalidOperationException(
                $"Could not open certificate store '{_storeName}' at '{_storeLocation}'.", ex);
        }

        foreach(var certificate in certificates)
        {
            // The common name is checked before loading, so certificates with another name never
            // fill _loaded; a copy that is not the one kept is disposed.
            var loaded = HasCommonName(certificate, _commonName!)
                ? Load($"store:{certificate.Thumbprint}", () => certificate, found, now) : null;
            if(!ReferenceEquals(loaded?.Value, certificate)) certificate.Dispose();
            if(loaded != null) Add(found, loaded, null, null, now);
        }
        if(found.Candidates.Count == 0)
            found.Notes.Add("The store has no certificate with that common name.");
    }

    private void ReadFolder(Found found, DateTime now)
    {
        string[] entries;
        try
        {
            if(!Directory.Exists(_folder!))
            {
                found.Notes.Add("The folder does not exist.");
                return;
            }
            entries = Directory.EnumerateFiles(_folder!)
                .Where(f => !Path.GetFileName(f).StartsWith("..", StringComparison.Ordinal) &&
                    !Directory.Exists(f))
                .OrderBy(f => Path.GetFileName(f), StringComparer.Ordinal).ToArray();
        }
        catch(Exception ex) when(!IsFatal(ex))
        {
            found.Notes.Add("The folder could not be read: " + ex.Message);
            return;
        }
        if(entries.Length == 0)
            found.Notes.Add("The folder is empty.");
        if(entries.Length > MaxFiles)
            found.Failures.Add($"the folder holds {entries.Length} files and only the first {MaxFiles} by name are read, " +
                $"so the {entries.Length - MaxFiles} files from '{Safe(Path.GetFileName(entries[MaxFiles]))}' on are not read.");

        var pem = new List<(string File, byte[] Bytes)>();
        foreach(var entry in entries.Take(MaxFiles))
        {
            var name = Path.GetFileName(entry);
            byte[] bytes;
            try { bytes = ReadBounded(entry); }
            catch(Exception ex) when(!IsFatal(ex))
            {
                found.Failures.Add($"file '{Safe(name)}' " +
                    $"{(ex is InvalidDataException ? "failed to load" : "could not be read")}: {ex.Message}");
                continue;
            }

            // A PEM-formatted file, whether its extension is .pfx or .pem.
            if(bytes.AsSpan().IndexOf(PemMarker) >= 0) { pem.Add((name, bytes)); continue; }
            // The key is the content hash, so a renamed file reuses what was loaded and a changed
            // file is loaded fresh.
            Add(found, Load($"p12:{Hash(bytes)}",
                () => LoadFile(bytes), found, now), name, null, now);
        }
        if(pem.Count == 0) return;
        ReadPem(pem, found, now);
    }

    // A bare DER certificate is loaded as it is; anything else is read as PKCS#12 with the folder's password.
    private X509Certificate2 LoadFile(byte[] bytes)
    {
        if(IsDerCertificate(bytes))
            return X509CertificateLoader.LoadCertificate(bytes);
        return X509CertificateLoader.LoadPkcs12(
            bytes, _password, _keyStorageFlags, null);
    }

    private static bool IsDerCertificate(byte[] bytes)
    {
        try
        {
            return X509Certificate2.GetCertContentType(bytes) == X509ContentType.Cert;
        }
        catch(CryptographicException)
        {
            return false;
        }
    }

    private byte[] ReadBounded(string path)
    {
        // A link is followed to its final target for the type and size checks; the file is still
        // opened by its own path.
        var link = File.ResolveLinkTarget(path, returnFinalTarget: true);
        var info = link as FileInfo ?? new FileInfo(path);
        // A device or zero-length file is refused before it is opened, so no read is tried on it.
        if((info.Attributes & FileAttributes.Device) != 0 || info.Length == 0)
            throw new InvalidDataException("the file is empty or is not a regular file.");
        if(info.Length > MaxFileBytes)
            throw new InvalidDataException(TooLarge);
        using var stream = OpenFile(path);
        return ReadAtMost(stream, info.Length);
    }

    // Reads no more than MaxFileBytes whatever length was reported: a file can grow while it is read.
    private static byte[] ReadAtMost(Stream stream, long expected)
    {
        // The buffer holds one byte more than expected, so growth past the reported length shows:
        // for 1000 bytes it starts at 1001 and grows only if all 1001 fill.
        var bytes = new byte[Math.Min(expected > 0 ? expected : 4096, MaxFileBytes) + 1];
        var read = 0;
        int count;
        while((count = stream.Read(bytes, read, bytes.Length - read)) > 0)
        {
            read += count;
            if(read > MaxFileBytes)
                throw new InvalidDataException(TooLarge);
            // Growth is capped at MaxFileBytes + 1, that is 262145 bytes, so the one extra byte
            // still shows a file over the limit.
            if(read == bytes.Length) Array.Resize(ref bytes, (int)Math.Min(bytes.Length * 2L, MaxFileBytes + 1));
        }
        if(read == 0) throw new InvalidDataException("the file is empty.");
        Array.Resize(ref bytes, read);
        return bytes;
    }

    // What was loaded under a key is reused while it is good, and a failure is retried only after RetryFailedAfter.
    private Loaded Load(string key, Func<object?> load, Found found, DateTime now)
    {
        found.Live.Add(key);
        if(_loaded.TryGetValue(key, out var existing) && existing.IsReusable(now)) return existing;
        Loaded fresh;
        try
        {
            // Failures are stored too, so a file that fails is not tried on every look.
            _loaded[key] = fresh = new Loaded(key, load(), null, now);
        }
        catch(Exception ex) when(!IsFatal(ex))
        {
            fresh = _loaded[key] = new Loaded(key, null, ex.Message, now);
        }
        return fresh;
    }

    private void Add(Found found, Loaded loaded, string? file, string? keyProblem, DateTime now)
    {
        if(loaded.Error != null)
        {
            found.Failures.Add($"file '{Safe(file)}' failed to load: {loaded.Error}");
            return;
        }
        if(loaded.Value is Candidate known)
        {
            found.Add(known);
            return;
        }
        var certificate = (X509Certificate2)loaded.Value!;
        try
        {
            var candidate = found.Add(new Candidate(certificate, file, keyProblem, now, CanOpenKey));
            if(!candidate.KeyUnusable) return;
            // A certificate whose key cannot be opened is remembered as a candidate, so the key is
            // not tried again until RetryFailedAfter; a store entry is simply read again.
            found.Unusable.Add(certificate);
            // A store entry is dropped and read again on the next look; a file's entry becomes the
            // candidate, which IsReusable keeps only for RetryFailedAfter.
            if(file is null) _loaded.Remove(loaded.Key);
            else _loaded[loaded.Key] = loaded with { Value = candidate, At = now };
        }
        catch(Exception ex) when(!IsFatal(ex))
        {
            found.Unusable.Add(certificate);
            _loaded.Remove(loaded.Key);
            found.Failures.Add((file is null ? "a certificate in the store" : $"file '{Safe(file)}'") +
                " could not be read: " + ex.Message);
        }
    }

    private static string Hash(byte[] bytes)
    {
        using var sha = SHA256.Create();
        return Convert.ToBase64String(sha.ComputeHash(bytes));
    }

    private void ReadPem(List<(string File, byte[] Bytes)> files, Found found, DateTime now)
    {
        var certificates = new List<(string File, PemBlock Certificate)>();
        var keys = new List<(string File, PemBlock Key, Loaded Opened)>();
        var seen = new HashSet<string>();
        var lostCertificates = false; var lostKeys = false;
        foreach(var (file, bytes) in files)
        {
            var got = Load($"pem:{Hash(bytes)}", () => ReadBlocks(bytes), found, now);
            if(got.Error != null)
                found.Failures.Add($"file '{Safe(file)}' failed to load: {got.Error}");
            // The same block in two files is counted once, from the first file by name.
            foreach(var block in (got.Value as PemBlock[] ?? Array.Empty<PemBlock>())
                .Where(b => seen.Add(b.Hash)))
                if(block.Label == "CERTIFICATE")
                {
                    if(certificates.Count < MaxPemCertificates) certificates.Add((file, block));
                    else lostCertificates = true;
                }
                else if(keys.Count < MaxPemKeys)
                    keys.Add((file, block, Load($"key:{block.Hash}", () => OpenKey(block, _password), found, now)));
                else lostKeys = true;
        }
        if(lostCertificates | lostKeys)
        {
            var which = lostCertificates & lostKeys ? $"more than {MaxPemCertificates} certificates and more than {MaxPemKeys} private keys"
                : lostCertificates ? $"more than {MaxPemCertificates} certificates" : $"more than {MaxPemKeys} private keys";
            found.Failures.Add($"the PEM files in the folder hold {which}, and only the first {MaxPemCertificates} certificates " +
                $"and the first {MaxPemKeys} private keys in file name order are read, so the others are not read.");
        }

        // A private key file that could not be read does not end the others, since another
        // certificate in the folder may be made from one of the keys that could: the problem is
        // only reported.
        foreach(var (file, _, opened) in keys.Where(k => k.Opened.Error != null))
            found.Failures.Add($"file '{Safe(file)}' failed to load: {opened.Error}");

        foreach(var (file, certificate) in certificates)
        {
            // The first private key in the folder that belongs to the certificate is joined to it;
            // a certificate with no key there is still listed, so the log can say why it was not used.
            var from = keys
                .Where(k => k.Opened.Error == null)
                .Select(k => Load($"pair:{certificate.Hash}:{k.Key.Hash}",
                    () => Pair(certificate, (AsymmetricAlgorithm)k.Opened.Value!), found, now))
                .FirstOrDefault(pair => pair.Value != null || pair.Error != null);
            if(from is null)
                Add(found, Load($"crt:{certificate.Hash}", () => PublicOnly(certificate), found, now),
                    file, "it has no private key in the folder", now);
            else Add(found, from, file, null, now);
        }
    }

    private static PemBlock[] ReadBlocks(byte[] bytes)
    {
        // A UTF-8 byte order mark before the first block is removed.
        var text = Encoding.UTF8.GetString(bytes).TrimStart('\uFEFF');
        var began = 0;
        // A BEGIN line with no END line after it means the text is incomplete; PemEncoding.TryFind
        // would skip such a block without a word.
        var cut = 0;
        // cut counts BEGIN lines since the last END line and the scan stops at two in a row; began
        // counts BEGIN lines up to there. With "BEGIN…END BEGIN…", cut is 1 at the end and the
        // file is refused.
        for(var at = text.IndexOf("-----", StringComparison.Ordinal);
            at >= 0 && cut < 2; at = text.IndexOf("-----", at + 5, StringComparison.Ordinal))
            if(string.CompareOrdinal(text, at, "-----BEGIN", 0, 10) == 0) { began++; cut++; }
            else if(string.CompareOrdinal(text, at, "-----END", 0, 8) == 0) cut = 0;

        var blocks = new List<PemBlock>();
        var stopped = 0;
        var start = 0;
        while(cut == 0 && start < text.Length && PemEncoding.TryFind(text.AsSpan(start), out var at))
        {
            var span = text.AsSpan(start);
            var label = span[at.Label].ToString();
            // Blocks with other labels are passed over but still counted in stopped, so they do
            // not trip the check below.
            if(label == "CERTIFICATE" || label.EndsWith("PRIVATE KEY", StringComparison.Ordinal))
                blocks.Add(new PemBlock(label,
                    span[at.Location].ToString(), span[at.Base64Data].ToString()));
            // at is relative to the span that starts at start, so its end is added to start.
            start += at.Location.End.Value;
            stopped++;
        }
        // Fewer blocks found than BEGIN lines means TryFind passed over a malformed one.
        if(cut > 0 || stopped != began)
            throw new FormatException("the PEM text is incomplete (a block has no end line).");
        return blocks.ToArray();
    }

    /// <summary>
    /// One "-----BEGIN...-----" block of a PEM file. <paramref name="Text"/> is the whole block
    /// with its dashed lines and any headers, which is what a loader wants; <paramref name="Base64"/>
    /// is only the base64 part.
    /// </summary>
    private sealed record PemBlock(string Label, string Text, string Base64)
    {
        /// <summary>
        /// The hash covers the whole block with its headers, so two blocks with the same base64 but
        /// different headers are kept apart.
        /// </summary>
        public string Hash { get; } = TlsCertificateSource.Hash(Encoding.UTF8.GetBytes(Text));
    }

    private static AsymmetricAlgorithm OpenKey(PemBlock key, string? password)
    {
        var encrypted = key.Label == "ENCRYPTED PRIVATE KEY";
        if(encrypted && password is null)
            throw new CryptographicException("the private key is encrypted and no password was given.");
        // The algorithm is decided by the key's own encoding, not the label: a PKCS#8 key does not
        // say whether it is RSA or ECDSA anywhere a label can.
        foreach(Func<AsymmetricAlgorithm> create in new Func<AsymmetricAlgorithm>[]
            { () => RSA.Create(), () => ECDsa.Create() })
        {
            var algorithm = create();
            try
            {
                if(encrypted) algorithm.ImportFromEncryptedPem(key.Text, password);
                else algorithm.ImportFromPem(key.Text);
                return algorithm;
            }
            catch(Exception ex) when(ex is CryptographicException or ArgumentException)
            {
                algorithm.Dispose();
            }
        }
        throw new CryptographicException(encrypted
            ? "the private key could not be opened with the password (or it is not an RSA or ECDSA key)."
            : "the private key could not be read (it is not an RSA or ECDSA key).");
    }

    private static X509Certificate2 PublicOnly(PemBlock certificate)
    {
        try { return X509CertificateLoader.LoadCertificate(Convert.FromBase64String(certificate.Base64)); }
        catch(FormatException) { throw new CryptographicException("the PEM certificate is not valid base64."); }
    }

    private X509Certificate2? Pair(PemBlock certificate, AsymmetricAlgorithm key)
    {
        // CopyWithPrivateKey returns a new certificate, so the public-only one is disposed here.
        using var own = PublicOnly(certificate);
        X509Certificate2 joined;
        try
        {
            joined = key is RSA rsa
                ? own.CopyWithPrivateKey(rsa)
                : own.CopyWithPrivateKey((ECDsa)key);
        }
        catch(Exception ex) when(ex is ArgumentException or CryptographicException)
        {
            return null; // the key is for another certificate
        }
        if(!IsWindows())
            return joined;

        // On Windows the joined certificate goes through a .pfx and back, so its key is one the
        // TLS stack can use.
        using(joined)
        {
            // The exported bytes hold the private key unprotected, so they are zeroed as soon as
            // the reload is done, whether it succeeds or throws.
            var pfx = joined.Export(X509ContentType.Pfx);
            try { return X509CertificateLoader.LoadPkcs12(pfx, null, _keyStorageFlags, null); }
            finally { CryptographicOperations.ZeroMemory(pfx); }
        }
    }

    // A result's messages are logged once per role, by whichever caller sees that result first.
    private void Report(Snapshot snapshot, TlsCertificateRole role, ILoggingAdapter log, DateTime now)
    {
        ref var reported = ref _reported[(int)role];
        var previous = Volatile.Read(ref reported);
        // ReferenceEquals means each snapshot is reported once per role; a thread that loses the
        // swap leaves the logging to the winner.
        if(ReferenceEquals(previous, snapshot) || Interlocked.CompareExchange(
            ref reported, snapshot, previous) != previous) return;
        // Messages from the snapshot itself, such as file failures, are shared by all roles, and
        // the limiter's key by text holds back their repeats.
        foreach(var message in snapshot.For(role).Messages.Concat(snapshot.Messages))
            Warn(log, message, now);
    }

    private void Warn(ILoggingAdapter log, (string Key, string Message) message, DateTime now, bool error = false)
    {
        switch(_warnings.Admit(message.Key, now))
        {
            case TlsLogLimiter.Verdict.Log when error: log.Error("{0}", message.Message); break;
            case TlsLogLimiter.Verdict.Log: log.Warning("{0}", message.Message); break;
            case TlsLogLimiter.Verdict.LogSummary:
                log.Warning("Some TLS certificate warnings were not logged: more than 100 " +
                    "different warnings came within 5 minutes.");
                break;
        }
    }

    /// <summary>
    /// A message keyed by its own text, so the same message is held back as a repeat each time
    /// a look finds the same thing.
    /// </summary>
    private static (string Key, string Message) Note(string text) => (text, text);

    private static (string Key, string Message) FallBack(
        TlsCertificateRole role, Candidate pick, string cause, DateTime since)
        => ($"fallback|{role}|{since.Ticks}",
            $"TLS {RoleName(role)} certificate look-up failed, so the node keeps using the " +
            $"previous certificate {pick.Text}: {cause}");

    private static bool HasUsablePrivateKey(X509Certificate2 certificate)
    {
        try
        {
            if(!certificate.HasPrivateKey) return false;
            // Getting the key actually opens it, so a key that is present but cannot be opened
            // here counts as missing. Each key object is disposed after the check.
            using var rsa = certificate.GetRSAPrivateKey();
            if(rsa != null) return true;
            using var ecdsa = certificate.GetECDsaPrivateKey();
            return ecdsa != null;
        }
        catch(Exception ex) when(!IsFatal(ex))
        {
            return false;
        }
    }

    // A disposed certificate has no handle left.
    private static bool IsAlive(X509Certificate2 certificate)
        => certificate.Handle != IntPtr.Zero;

    internal static bool IsFatal(Exception exception)
        => exception is OutOfMemoryException or StackOverflowException or AccessViolationException;

    /// <summary>
    /// A failure the source itself found, for example a callback that returned a certificate that
    /// can never be used for this side of the connection, so the log shows it as it is.
    /// </summary>
    private sealed class OwnFailure : InvalidOperationException
    {
        public OwnFailure(string message, string? key = null, Exception? inner = null)
            : base(message, inner) => Key = key ?? message;

        public string Key { get; }
    }

    /// <summary>
    /// The subject's common name when it holds exactly one, as a single-valued RDN, and no
    /// multi-valued RDN holds another; otherwise null. The name is read from the subject's own
    /// encoding rather than from its comma-separated text.
    /// </summary>
    private static string? ReadSingleCommonName(X500DistinguishedName subject)
    {
        long single = 0;
        var composite = false;
        string? value = null;
        foreach(var relative in subject.EnumerateRelativeDistinguishedNames(reversed: true))
            if(relative.HasMultipleElements)
                // A common name inside a multi-valued RDN makes the name ambiguous.
                composite |= HoldsCommonName(relative.RawData);
            else if(relative.GetSingleElementType().Value == CommonNameOid)
            {
                single++;
                value = relative.GetSingleElementValue();
            }
        // Two single common names, or one inside a multi-valued RDN, give null, so such a
        // certificate never matches. Trailing NUL characters are removed before comparing.
        return !composite && single == 1 ? value?.TrimEnd('\0') : null;
    }

    // Whether a multi-valued RDN holds a common name among its attributes.
    private static bool HoldsCommonName(ReadOnlyMemory<byte> relativeName)
    {
        var reader = new AsnReader(relativeName, AsnEncodingRules.DER)
            .ReadSetOf(skipSortOrderValidation: false);
        var common = false;
        while(reader.HasData)
        {
            var attribute = reader.ReadSequence();
            var oid = attribute.ReadObjectIdentifier();
            attribute.ReadEncodedValue();
            // An attribute with anything after its value throws instead of being read partly.
            attribute.ThrowIfNotEmpty();
            common |= oid == CommonNameOid;
        }
        return common;
    }

    /// <summary>
    /// Whether the certificate's only common name equals the one looked for, ignoring case.
    /// </summary>
    private static bool HasCommonName(X509Certificate2 certificate, string commonName)
    {
        try
        {
            var name = DerEncoding.ReadSingleCommonName(certificate.SubjectName.RawData);
            return name != null && string.Equals(name, commonName, StringComparison.OrdinalIgnoreCase);
        }
        catch(Exception ex) when(!IsFatal(ex))
        {
            return false;
        }
    }
    
    private static string RoleName(TlsCertificateRole role) => role switch
    {
        TlsCertificateRole.Server => "server",
        TlsCertificateRole.Client => "client",
        _ => "client and server"
    };

    private static string FormatTime(DateTime time)
        => time.ToUniversalTime().ToString("yyyy-MM-dd HH:mm:ss'Z'", CultureInfo.InvariantCulture);

    private static string InFile(Candidate candidate)
        => candidate.File is null ? "" : $" in file '{Safe(candidate.File)}'";

    /// <summary>
    /// Names are cut to 200 characters and control characters become '?', so a file name cannot
    /// break a log line.
    /// </summary>
    private static string Safe(string? name)
        => new((name ?? "").Take(MaxNameLength).Select(c => char.IsControl(c) ? '?' : c).ToArray());

    private sealed class Candidate
    {
        public Candidate(X509Certificate2 certificate, string? file, string? keyProblem, DateTime now,
            Func<X509Certificate2, bool> canOpenKey)
        {
            Certificate = certificate;
            File = file;
            Thumbprint = certificate.Thumbprint;
            // The dates are turned to UTC to compare with UtcNow.
            NotBefore = certificate.NotBefore.ToUniversalTime();
            NotAfter = certificate.NotAfter.ToUniversalTime();
            var subject = new string(certificate.Subject.Take(MaxNameLength)
                .Select(c => char.IsControl(c) ? '?' : c).ToArray());
            Text = $"{Thumbprint} (subject '{subject}', expires {FormatTime(NotAfter)})";
            // An out-of-date certificate is not inspected further, so its only reason is the
            // dates, and CanOpenKey is never called for it.
            if(NotBefore > now || NotAfter <= now)
            {
                _dateProblem = NotBefore > now
                    ? $"it is not valid until {FormatTime(NotBefore)}"
                    : $"it expired at {FormatTime(NotAfter)}";
                return;
            }
            try
            {
                _ekus = certificate.Extensions.OfType<X509EnhancedKeyUsageExtension>().FirstOrDefault()
                    ?.EnhancedKeyUsages.Cast<Oid>().Select(oid => oid.Value ?? "").ToArray();
                _keyUsages = certificate.Extensions.OfType<X509KeyUsageExtension>().FirstOrDefault()?.KeyUsages;
                _rsa = certificate.PublicKey.Oid.Value == RsaKeyOid;
                // Only a key with no problem given is tried, so KeyUnusable means the key exists
                // but could not be opened.
                KeyUnusable = keyProblem is null && !canOpenKey(certificate);
                _keyProblem = keyProblem ??
                    (KeyUnusable ? "it has no private key this process can open" : null);
            }
            catch(Exception ex) when(!IsFatal(ex))
            {
                _unreadable = "it could not be checked: " + ex.Message;
            }
        }

        public X509Certificate2 Certificate { get; }
        public string? File { get; }
        public string Thumbprint { get; }
        public DateTime NotBefore { get; }
        public DateTime NotAfter { get; }
        public string Text { get; }

        private readonly string? _dateProblem, _unreadable;
        private readonly string[]? _ekus;
        private readonly X509KeyUsageFlags? _keyUsages;
        private readonly bool _rsa;
        private readonly string? _keyProblem;
        public bool KeyUnusable { get; }

        public bool IsUsable(DateTime now)
            => NotBefore <= now && NotAfter > now && IsAlive(Certificate);

        public bool LacksKey => _keyProblem != null;

        // What is wrong with it for a role, if anything, and whether that is worth a warning:
        // a certificate outside its validity dates is only listed, not warned about.
        public string? Reason(TlsCertificateRole role, out bool warn)
        {
            warn = _dateProblem is null;
            if(_dateProblem != null || _unreadable != null)
                return _dateProblem ?? _unreadable;
            // With no enhanced key usage extension, every use is allowed.
            bool Allows(string use) => _ekus is null || _ekus.Contains(use) ||
                _ekus.Contains(AnyExtendedKeyUsageOid);
            // ClientAndServer needs both the server and the client purposes.
            var noServer = role != TlsCertificateRole.Client && !Allows(ServerAuthenticationOid);
            var noClient = role != TlsCertificateRole.Server && !Allows(ClientAuthenticationOid);
            var who = noServer && noClient ? "client and server"
                : noServer ? "server" : noClient ? "client" : null;
            if(who != null)
                return $"its enhanced key usage does not permit {who} authentication";

            // The key must be allowed to sign, except that an RSA server may use key encipherment instead.
            if(_keyUsages is { } usages &&
                (usages & X509KeyUsageFlags.DigitalSignature) == 0 &&
                !(role == TlsCertificateRole.Server && _rsa &&
                    (usages & X509KeyUsageFlags.KeyEncipherment) != 0))
                return "its key usage does not permit digital signature";

            return _keyProblem;
        }
    }

    private sealed class Found
    {
        private readonly Dictionary<string, int> _byThumbprint =
            new(StringComparer.OrdinalIgnoreCase);

        public Candidate Add(Candidate candidate)
        {
            // The same certificate found twice is listed once, preferring a copy that has its key.
            if(!_byThumbprint.TryGetValue(candidate.Thumbprint, out var at))
            {
                _byThumbprint[candidate.Thumbprint] = Candidates.Count;
                Candidates.Add(candidate);
                return candidate;
            }
            if(Candidates[at].LacksKey && !candidate.LacksKey) Candidates[at] = candidate;
            return candidate;
        }

        public List<Candidate> Candidates { get; } = new();

        public Exception? Failure { get; set; }

        public List<string> Failures { get; } = new();

        public List<string> Notes { get; } = new();

        // Keys in _loaded that were seen by this look.
        public HashSet<string> Live { get; } = new(StringComparer.Ordinal);

        public List<X509Certificate2> Unusable { get; } = new();
    }

    /// <summary>
    /// What loading one file, key, pair or store entry gave, kept between look-ups under a key made
    /// from its content, so an unchanged file is not loaded again. A failure, or a certificate with
    /// no usable key, is tried again only after <see cref="RetryFailedAfter"/>.
    /// </summary>
    private sealed record Loaded(string Key, object? Value, string? Error, DateTime At)
    {
        public bool IsReusable(DateTime now)
            => Error is null && Value is not Candidate
                ? Value is not X509Certificate2 certificate || IsAlive(certificate)
                : now >= At && now - At < RetryFailedAfter;
    }

    /// <summary>
    /// The outcome of one look. Built completely before it is stored to the look-up's shared slot,
    /// and never changed afterwards: once it is in the slot it is the answer of that look-up.
    /// </summary>
    private sealed record Snapshot(DateTime At, Outcome[] Outcomes,
        IReadOnlyList<(string Key, string Message)> Messages)
    {
        /// <summary>
        /// Look builds Outcomes as Server, Client, ClientAndServer, and the three per-role arrays
        /// use the same index, so those roles must cast to 0, 1 and 2.
        /// </summary>
        public Outcome For(TlsCertificateRole role) => Outcomes[(int)role];
    }

    /// <param name="Pick">
    /// The certificate to give the role, or null when there is none: a non-null pick has been
    /// checked for the role at the time of the look that made it.
    /// </param>
    /// <param name="Failure">The failure to report when there is no pick, or null for the general one.</param>
    /// <param name="Cause">What the look-up failed with, when there is one.</param>
    /// <param name="FallingBackSince">
    /// Since when this certificate has been kept because the look-up could not find one, or null
    /// when it was chosen on its own merits.
    /// </param>
    /// <param name="Messages">What was worth saying about what was found, for the node's log.</param>
    private sealed record Outcome(Candidate? Pick, string? Failure, Exception? Cause,
        DateTime? FallingBackSince, IReadOnlyList<(string Key, string Message)> Messages)
    {
        public long Call { get; init; }

        public InvalidOperationException Fail()
            => new OwnFailure(Failure ?? "The TLS certificate " + Pick?.Text +
                " is no longer in date or was disposed, and no other was found.", null, Cause);
    }

    /// <summary>
    /// One look-up in progress, shared by every connection waiting on it. A look-up that throws
    /// fails <see cref="Done"/>, so each waiting connection gets the exception at once instead of
    /// waiting for <see cref="RefreshTimeout"/>.
    /// </summary>
    private sealed class Refresh
    {
        private readonly Stopwatch _clock;

        public Refresh(DateTime startedAt)
        {
            // Elapsed time comes from a stopwatch, so a wall-clock change does not move the wait
            // deadline; StartedAt is for messages.
            _clock = Stopwatch.StartNew();
            StartedAt = startedAt;
        }

        public DateTime StartedAt { get; }
        public TimeSpan Elapsed => _clock.Elapsed;
        /// <summary>
        /// Continuations run asynchronously, so waiters do not run inline on the look's thread when
        /// Done is completed.
        /// </summary>
        public TaskCompletionSource<Snapshot> Done { get; } = new(
            TaskCreationOptions.RunContinuationsAsynchronously);
    }
}
