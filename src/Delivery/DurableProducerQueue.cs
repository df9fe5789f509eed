using System.Collections.Immutable;
using Akka.Delivery.Internal;

namespace Akka.Delivery;

/// <summary>
/// The entries and the state that the producer side of reliable delivery stores.
/// </summary>
public static class DurableProducerQueue
{
    /// <summary>A <see cref="MessageSent{T}"/> of any payload type.</summary>
    public interface IMessageSent
    {
    }

    /// <summary>
    /// A payload, or one chunk of it, that was sent and is stored until it is confirmed.
    /// </summary>
    public sealed record MessageSent<T>(long SeqNr, MessageOrChunk<T> Message, bool Ack,
        string ConfirmationQualifier, long Timestamp) : IMessageSent
    {
        public static MessageSent<T> FromChunked(long seqNr, ChunkedMessage chunk, bool ack,
            string confirmationQualifier, long timestamp)
            => new(seqNr, new MessageOrChunk<T>(chunk), ack, confirmationQualifier, timestamp);
    }

    /// <summary>A <see cref="State{T}"/> of any payload type.</summary>
    public interface IState
    {
    }

    /// <summary>
    /// What the producer has sent and what has been confirmed, per confirmation qualifier.
    /// </summary>
    public sealed record State<T>(long CurrentSeqNr, long HighestConfirmedSeqNr,
        ImmutableDictionary<string, (long ConfirmedSeqNr, long Timestamp)> ConfirmedSeqNr,
        ImmutableList<MessageSent<T>> Unconfirmed) : IState;
}
