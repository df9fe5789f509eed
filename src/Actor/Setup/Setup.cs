namespace Akka.Actor.Setup
{
    /// <summary>
    /// Settings given in code to an <see cref="ActorSystem"/> when it is created.
    /// </summary>
    public abstract class Setup
    {
    }
}
