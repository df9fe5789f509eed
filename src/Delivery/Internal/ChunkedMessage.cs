using System;

namespace Akka.Delivery.Internal;

/// <summary>
/// One chunk of a payload's serialized bytes, sent in place of a payload too large for one message.
/// </summary>
public readonly record struct ChunkedMessage(ReadOnlyMemory<byte> SerializedMessage);
