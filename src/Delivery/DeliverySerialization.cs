/*
 * Keeps, for each ActorSystem, a map from a payload type's qualified name to a single factory for
 * that type. Deserialization code that holds only a manifest string and untyped fields can then
 * rebuild the generic reliable-delivery messages. Register<T> must run on a system before any
 * manifest naming T is resolved there. Resolve tries the name exactly, then with the assembly
 * identity stripped, then with a CoreLib alias rewritten to the local CoreLib name. The resolved
 * factory casts the untyped payload, chunk or stored entries into the T-shaped infrastructure
 * message.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;
using System.Text.RegularExpressions;
using Akka.Actor;
using Akka.Delivery.Internal;
using Akka.Util;

namespace Akka.Delivery;

/// <summary>
/// Registration point for payload message types used with Akka.Delivery reliable delivery.
/// </summary>
/// <remarks>
/// Reliable delivery carries a delivered message inside infrastructure messages
/// (<see cref="ConsumerController.SequencedMessage"/> and friends), which are transported between ActorSystems.
/// The payload is serialized polymorphically, so every message type delivered through Akka.Delivery must be
/// registered here. Registration is per-<see cref="ActorSystem"/>.
/// </remarks>
public static class DeliverySerialization
{
    /// <summary>
    /// A weak table is used so that a system's registrations do not keep the system alive: the
    /// entry goes when the system is collected. Each per-system map is concurrent so registration
    /// and resolution can run from different threads.
    /// </summary>
    private static readonly ConditionalWeakTable<ActorSystem, ConcurrentDictionary<string, MessageFactory>> Registrations = new();

    /// <summary>
    /// Registers <typeparamref name="T"/> as a deliverable payload type on the supplied
    /// <paramref name="system"/>.
    /// </summary>
    public static void Register<T>(ActorSystem system)
    {
        ArgumentNullException.ThrowIfNull(system, nameof(system));
        // The first registration on a system creates its empty map here.
        var map = Registrations.GetOrCreateValue(system);
        // TryAdd makes a repeated Register<T> a no-op. Since the value is always the single
        // Factory<T>.Instance, keeping the first entry loses nothing.
        map.TryAdd(Factory<T>.TypeName, Factory<T>.Instance);
    }

    /// <summary>
    /// Resolves a <see cref="MessageFactory"/> for the given payload type name. <paramref name="name"/> is
    /// produced by <see cref="TypeExtensions.TypeQualifiedName"/> when the manifest is written, so it should
    /// match the registered key exactly.
    /// </summary>
    internal static MessageFactory Resolve(ActorSystem system, string name)
    {
        // A null name, or a system on which nothing was ever registered, skips every lookup and
        // reaches the throw below.
        if (name is not null && Registrations.TryGetValue(system, out var map))
        {
            if (map.TryGetValue(name, out var factory))
                return factory;

            // The manifest occasionally carries an equivalent spelling – a fuller assembly identity, or the
            // CoreLib assembly written as `mscorlib` (e.g. by .NET Framework). Strip the assembly identity
            // and, failing that, also map the CoreLib alias onto the local CoreLib name.
            var stripped = name.StripAssemblyIdentity();
            // The alias regex only matches a CoreLib name that ends the string or is followed by
            // ']'. That is where an assembly name sits in a type name, including inside generic
            // argument brackets. For example, ", mscorlib]" becomes ", " plus the local CoreLib
            // name plus "]", while a type named mscorlibThing is left alone.
            if (map.TryGetValue(stripped, out factory) || map.TryGetValue(CoreLibraryAlias.Replace(stripped, ", " + CoreLibraryName), out factory))
                return factory;
        }

        // Reached for a null name, an unregistered system, or a name that matches in none of the
        // three spellings.
        throw new SerializationException(
            $"Reliable Delivery payload type [{name}] is unregistered. Register it in code with " +
            $"DeliverySerialization.Register<T>(system).");
    }

    /// <summary>
    /// The CoreLib assembly identity, which differs per target framework (<c>System.Private.CoreLib</c> on .NET).
    /// </summary>
    private static readonly string CoreLibraryName = typeof(object).Assembly.GetName().Name!;

    /// <summary>
    /// Matches a <c>mscorlib</c> or <c>System.Private.CoreLib</c> assembly name in a type name, so that it
    /// can be rewritten to the CoreLib identity of the running framework.
    /// </summary>
    private static readonly Regex CoreLibraryAlias = new(
        @",\s*(?:mscorlib|System\.Private\.CoreLib)(?=\s*(?:\]|$))",
        RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);

    /// <summary>
    /// Creates the per-<c>T</c> fragments the typed producer/consumer/controller need. Each concrete factory
    /// knows how to wrap an assignment into the matching generically-shaped infrastructure message.
    /// </summary>
    internal abstract class MessageFactory
    {
        /// <summary>
        /// Builds the sequenced message carrying either a whole payload or a chunk. Exactly one of
        /// <paramref name="payload"/>/<paramref name="chunk"/> is supplied.
        /// </summary>
        internal abstract ConsumerController.ISequencedMessage SequencedMessage(
            string producerId, long seqNr, object? payload, ChunkedMessage? chunk,
            bool first, bool ack, IActorRef producer);

        /// <summary>
        /// Wraps a consumer-controller ref as <c>RegisterConsumer&lt;T&gt;</c>.
        /// </summary>
        internal abstract ProducerController.IRegisterConsumer RegisterConsumer(IActorRef consumer);

        /// <summary>Recovery: rebuilds a durable-queue sent message from its serialized form.</summary>
        internal abstract DurableProducerQueue.IMessageSent MessageSent(
            long seqNr, object? payload, ChunkedMessage? chunk, bool ack, string qualifier, long timestamp);

        /// <summary>
        /// Recovery: rebuilds the durable-queue state, with the unconfirmed messages typed as
        /// <c>MessageSent&lt;T&gt;</c>.
        /// </summary>
        internal abstract DurableProducerQueue.IState State(
            long currentSeqNr, long highestConfirmedSeqNr,
            ImmutableDictionary<string, (long ConfirmedSeqNr, long Timestamp)> confirmed,
            IEnumerable<DurableProducerQueue.IMessageSent> unconfirmed);
    }

    /// <summary>
    /// Each closed Factory&lt;T&gt; has its own static fields, so the name and instance below exist
    /// once per payload type.
    /// </summary>
    private sealed class Factory<T> : MessageFactory
    {
        /// <summary>
        /// Serves as the registration key, so it has to equal the name written into manifests for
        /// T.
        /// </summary>
        internal static readonly string TypeName = typeof(T).TypeQualifiedName();
        internal static readonly Factory<T> Instance = new();

        /// <summary>
        /// A chunk takes precedence. Otherwise the payload is cast to T, so a payload of another
        /// type throws InvalidCastException, and is then converted to MessageOrChunk&lt;T&gt;.
        /// </summary>
        internal override ConsumerController.ISequencedMessage SequencedMessage(
            string producerId, long seqNr, object? payload, ChunkedMessage? chunk,
            bool first, bool ack, IActorRef producer)
        {
            if (chunk is not null)
                return ConsumerController.SequencedMessage<T>.FromChunkedMessage(producerId, seqNr, chunk.Value, first, ack, producer);
            return new ConsumerController.SequencedMessage<T>(producerId, seqNr, (MessageOrChunk<T>)(T)payload!, first, ack, producer);
        }

        internal override ProducerController.IRegisterConsumer RegisterConsumer(IActorRef consumer)
            => new ProducerController.RegisterConsumer<T>(consumer);

        /// <summary>
        /// Mirrors SequencedMessage: with a chunk it rebuilds a chunked entry, otherwise it casts
        /// the payload to T.
        /// </summary>
        internal override DurableProducerQueue.IMessageSent MessageSent(
            long seqNr, object? payload, ChunkedMessage? chunk, bool ack, string qualifier, long timestamp)
        {
            if (chunk is not null)
                return DurableProducerQueue.MessageSent<T>.FromChunked(seqNr, chunk.Value, ack, qualifier, timestamp);
            return new DurableProducerQueue.MessageSent<T>(seqNr, (MessageOrChunk<T>)(T)payload!, ack, qualifier, timestamp);
        }

        internal override DurableProducerQueue.IState State(
            long currentSeqNr, long highestConfirmedSeqNr,
            ImmutableDictionary<string, (long ConfirmedSeqNr, long Timestamp)> confirmed,
            IEnumerable<DurableProducerQueue.IMessageSent> unconfirmed)
        {
            // Every unconfirmed entry must already be a MessageSent<T> for this same T, as built
            // by MessageSent above, or the cast throws. Their order is kept in the resulting list.
            var builder = ImmutableList.CreateBuilder<DurableProducerQueue.MessageSent<T>>();
            foreach (var sent in unconfirmed)
                builder.Add((DurableProducerQueue.MessageSent<T>)sent);
            return new DurableProducerQueue.State<T>(
                currentSeqNr, highestConfirmedSeqNr, confirmed, builder.ToImmutable());
        }
    }
}
