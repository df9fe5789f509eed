using Akka.Actor;
using Akka.Delivery.Internal;

namespace Akka.Delivery;

/// <summary>
/// The messages that reach the consumer side of reliable delivery.
/// </summary>
public static class ConsumerController
{
    /// <summary>A <see cref="SequencedMessage{T}"/> of any payload type.</summary>
    public interface ISequencedMessage
    {
    }

    /// <summary>
    /// A payload, or one chunk of it, numbered by its producer.
    /// </summary>
    public sealed record SequencedMessage<T>(string ProducerId, long SeqNr, MessageOrChunk<T> Message,
        bool First, bool Ack, IActorRef ProducerController) : ISequencedMessage
    {
        public static SequencedMessage<T> FromChunkedMessage(string producerId, long seqNr,
            ChunkedMessage chunk, bool first, bool ack, IActorRef producerController)
            => new(producerId, seqNr, new MessageOrChunk<T>(chunk), first, ack, producerController);
    }
}
