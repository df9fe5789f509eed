/*
 * Keeps a per-async-flow stack of sender scopes: Enter links a new scope to the current one and
 * makes it current, Current invokes the top scope's resolver on each read, and Dispose clears the
 * resolver and then pops back to the parent. Scopes should be disposed in reverse order of entry.
 */
using System;
using System.Threading;

namespace Akka.Actor.Internal;

/// <summary>
/// Internal holder for an ambient "current sender" reference, kept in an
/// <see cref="AsyncLocal{T}"/> slot so it flows along the same async chain.
///
/// The ambient is delegate-backed so the read happens AT SEND TIME; the sender
/// is therefore resolved lazily rather than captured when the scope is entered.
/// </summary>
internal sealed class ImplicitSenderScope : IDisposable
{
    /// <summary>
    /// Each async flow reads its own value, and assignments made inside an awaited callee do not
    /// reach the caller's flow.
    /// </summary>
    private static readonly AsyncLocal<ImplicitSenderScope?> Ambient = new();

    private readonly ImplicitSenderScope? _parent;

    /// <summary>
    /// Delegate resolved at send time. Set to <c>null</c> on dispose to break
    /// the reference even if the chain still holds the scope.
    /// </summary>
    private Func<IActorRef?>? _resolver;

    private ImplicitSenderScope(Func<IActorRef?> resolver)
    {
        _resolver = resolver;
        // Read before Enter replaces the ambient, so the parent is whichever scope was current at
        // construction.
        _parent = Ambient.Value;
    }

    /// <summary>
    /// Push a new scope. Disposing the returned scope restores the parent.
    /// </summary>
    internal static ImplicitSenderScope Enter(Func<IActorRef?> resolver)
    {
        var scope = new ImplicitSenderScope(resolver);
        Ambient.Value = scope;
        return scope;
    }

    /// <summary>
    /// Read the current sender at send time. Returns null if no scope is active
    /// or the resolver currently yields null.
    /// </summary>
    internal static IActorRef? Current => Ambient.Value is { } scope ? Volatile.Read(ref scope._resolver)?.Invoke() : null;

    /// <summary>
    /// If this scope is the current one, makes its parent the current scope again.
    /// </summary>
    internal void Detach()
    {
        // This guard stops an out-of-order dispose from popping a newer inner scope.
        if (Ambient.Value == this)
            Ambient.Value = _parent;
    }

    public void Dispose()
    {
        // Clear the resolver delegate.
        Interlocked.Exchange(ref _resolver, null);
        // Restore the parent scope.
        Detach();
    }
}
