/*
 * Obsolete interface extending IIndirectActorProducer with a read-only ActorType property.
 */
using System;

namespace Akka.Actor
{
    /// <summary>
    /// Any use of this interface produces a compiler warning.
    /// </summary>
    [Obsolete("Do not use this interface")]
    public interface IIndirectActorProducerWithActorType : IIndirectActorProducer
    {
        Type ActorType { get; }
    }
}
