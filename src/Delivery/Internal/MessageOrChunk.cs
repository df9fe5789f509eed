namespace Akka.Delivery.Internal;

/// <summary>
/// Either a whole payload of type <typeparamref name="T"/> or one <see cref="ChunkedMessage"/> of one.
/// </summary>
public readonly record struct MessageOrChunk<T>
{
    public MessageOrChunk(T message) => Message = message;

    public MessageOrChunk(ChunkedMessage chunk) => Chunk = chunk;

    /// <summary>The whole payload, when this holds no chunk.</summary>
    public T Message { get; }

    /// <summary>The chunk, or null when this holds a whole payload.</summary>
    public ChunkedMessage? Chunk { get; }

    public static implicit operator MessageOrChunk<T>(T message) => new(message);
}
