namespace Akka.Actor
{
    /// <summary>
    /// Produces the actors of a <see cref="Props"/> by means of its own.
    /// </summary>
    public interface IIndirectActorProducer
    {
    }
}
