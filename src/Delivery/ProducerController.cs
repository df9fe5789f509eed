using Akka.Actor;

namespace Akka.Delivery;

/// <summary>
/// The messages that reach the producer side of reliable delivery.
/// </summary>
public static class ProducerController
{
    /// <summary>A <see cref="RegisterConsumer{T}"/> of any payload type.</summary>
    public interface IRegisterConsumer
    {
    }

    /// <summary>
    /// Registers a consumer controller to which the producer delivers payloads of type <typeparamref name="T"/>.
    /// </summary>
    public sealed record RegisterConsumer<T>(IActorRef ConsumerController) : IRegisterConsumer;
}
