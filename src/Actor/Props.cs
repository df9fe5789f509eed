namespace Akka.Actor
{
    /// <summary>
    /// The configuration from which an actor is created.
    /// </summary>
    public class Props
    {
    }
}
