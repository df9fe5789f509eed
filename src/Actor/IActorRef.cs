namespace Akka.Actor
{
    /// <summary>
    /// A reference to an actor, through which messages are sent to it.
    /// </summary>
    public interface IActorRef
    {
    }
}
