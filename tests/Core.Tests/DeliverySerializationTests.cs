/*
 * Checks the per-system registry of delivery message factories. The constructor registers
 * List<string> with one actor system; each test then resolves that registration by a type name and
 * builds consumer, producer and durable-queue messages through the factory it gets back. The
 * stripped name, the full assembly-qualified name and a name written with mscorlib identity must
 * all give the same factory instance. An unregistered type, a null name or a different system must
 * throw SerializationException.
 */
using System.Collections.Immutable;
using System.Runtime.Serialization;
using Akka.Actor;
using Akka.Delivery;
using Akka.Delivery.Internal;
using Akka.Util;
using Payload = System.Collections.Generic.List<string>;

namespace Core.Tests;

public class DeliverySerializationTests
{
    /// <summary>
    /// Written with mscorlib rather than System.Private.CoreLib, so the test requires a name in
    /// that form to reach the same factory as the running type's own name.
    /// </summary>
    private const string FrameworkName = "System.Collections.Generic.List`1[[System.String, mscorlib, Version=4.0.0.0, " +
        "Culture=neutral, PublicKeyToken=b77a5c561934e089]], mscorlib, Version=4.0.0.0, Culture=neutral, PublicKeyToken=b77a5c561934e089";

    private readonly ActorSystem _system = ActorSystem.Create("delivery");

    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets a fresh system with Payload
    /// registered on it.
    /// </summary>
    public DeliverySerializationTests() => DeliverySerialization.Register<Payload>(_system);

    [Fact]
    public void A_registered_type_resolves_by_its_name_its_full_name_and_its_framework_name()
    {
        var factory = DeliverySerialization.Resolve(_system, typeof(Payload).TypeQualifiedName());
        // Pins the stripped form: each ', Key=Value' part is removed, inside the generic brackets
        // too, leaving only the simple assembly names.
        Assert.Equal("System.Collections.Generic.List`1[[System.String, System.Private.CoreLib]], System.Private.CoreLib",
            typeof(Payload).TypeQualifiedName());
        Assert.Same(factory, DeliverySerialization.Resolve(_system, typeof(Payload).AssemblyQualifiedName!));
        Assert.Same(factory, DeliverySerialization.Resolve(_system, FrameworkName));
    }

    [Fact]
    public void An_unregistered_or_null_name_and_another_system_throw()
    {
        Assert.Throws<SerializationException>(() => DeliverySerialization.Resolve(_system, typeof(int).TypeQualifiedName()));
        Assert.Throws<SerializationException>(() => DeliverySerialization.Resolve(_system, null!));
        // Registration belongs to one system, so the same name resolved against a newly created
        // system must fail.
        Assert.Throws<SerializationException>(() =>
            DeliverySerialization.Resolve(ActorSystem.Create("other"), typeof(Payload).TypeQualifiedName()));
    }

    [Fact]
    public void Each_factory_builds_its_message_from_a_payload_or_a_chunk()
    {
        var factory = DeliverySerialization.Resolve(_system, typeof(Payload).TypeQualifiedName());
        var payload = new Payload { "hello" };
        var chunk = new ChunkedMessage(new byte[] { 1, 2 });
        IActorRef producer = new Ref(), consumer = new Ref();

        // The arguments are producer id, sequence number, payload, chunk, first and ack flags, and
        // producer. With a payload and a null chunk, the result must equal a record built directly
        // from that payload.
        var whole = Assert.IsType<ConsumerController.SequencedMessage<Payload>>(
            factory.SequencedMessage("p", 1, payload, null, true, false, producer));
        Assert.Equal(new ConsumerController.SequencedMessage<Payload>("p", 1, payload, true, false, producer), whole);
        // With a null payload and a chunk, the message must carry that chunk, and the flags keep
        // their order: seqNr 2, First false, Ack true.
        var part = (ConsumerController.SequencedMessage<Payload>)factory.SequencedMessage("p", 2, null, chunk, false, true, producer);
        Assert.Equal(chunk, part.Message.Chunk);
        Assert.Equal((2L, false, true), (part.SeqNr, part.First, part.Ack));

        Assert.Same(consumer, Assert.IsType<ProducerController.RegisterConsumer<Payload>>(factory.RegisterConsumer(consumer)).ConsumerController);

        var sent = factory.MessageSent(3, payload, null, true, "q", 10);
        Assert.Equal(new DurableProducerQueue.MessageSent<Payload>(3, payload, true, "q", 10), sent);
        var sentChunk = factory.MessageSent(4, null, chunk, false, "q", 11);
        Assert.Equal(chunk, ((DurableProducerQueue.MessageSent<Payload>)sentChunk).Message.Chunk);

        // Qualifier 'q' is confirmed up to seqNr 2 at timestamp 9. State must keep this exact
        // dictionary instance and the unconfirmed entries in the order given.
        var confirmed = ImmutableDictionary<string, (long, long)>.Empty.Add("q", (2, 9));
        var state = Assert.IsType<DurableProducerQueue.State<Payload>>(factory.State(4, 2, confirmed, new[] { sent, sentChunk }));
        Assert.Equal(new[] { sent, sentChunk }, state.Unconfirmed);
        Assert.Same(confirmed, state.ConfirmedSeqNr);
    }

    [Fact]
    public void A_payload_of_the_wrong_type_throws()
    {
        var factory = DeliverySerialization.Resolve(_system, typeof(Payload).TypeQualifiedName());
        // The payload argument is untyped, so an int or a string given to the List<string> factory
        // must throw InvalidCastException instead of building a message.
        Assert.Throws<InvalidCastException>(() => factory.SequencedMessage("p", 1, 42, null, true, false, new Ref()));
        Assert.Throws<InvalidCastException>(() => factory.MessageSent(1, "text", null, true, "q", 1));
    }
}
