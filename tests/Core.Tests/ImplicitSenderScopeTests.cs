/*
 * Checks ImplicitSenderScope. Enter pushes a sender provider, Current asks the newest scope still
 * open, and disposing a scope brings back the one that was current before it. The state flows with
 * the async context, so a scope entered in an awaited callee does not reach its caller.
 */
using Akka.Actor;
using Akka.Actor.Internal;

namespace Core.Tests;

public class ImplicitSenderScopeTests
{
    private readonly IActorRef _a = new Ref(), _b = new Ref();

    [Fact]
    public void The_sender_is_read_at_send_time_and_a_nested_scope_pops_back()
    {
        var sender = _a;
        // Enter takes a function rather than a value, so Current sees the reassignment of sender
        // below.
        using(ImplicitSenderScope.Enter(() => sender))
        {
            Assert.Same(_a, ImplicitSenderScope.Current);
            sender = _b;
            Assert.Same(_b, ImplicitSenderScope.Current);
            using(ImplicitSenderScope.Enter(() => _a))
                Assert.Same(_a, ImplicitSenderScope.Current);
            Assert.Same(_b, ImplicitSenderScope.Current);
        }
        Assert.Null(ImplicitSenderScope.Current);
    }

    [Fact]
    public void An_out_of_order_dispose_leaves_the_newer_scope_current()
    {
        var outer = ImplicitSenderScope.Enter(() => _a);
        var inner = ImplicitSenderScope.Enter(() => _b);
        // Disposing the outer scope first must not remove the inner one.
        outer.Dispose();
        Assert.Same(_b, ImplicitSenderScope.Current);
        inner.Dispose();
        Assert.Null(ImplicitSenderScope.Current);
    }

    [Fact]
    public async Task A_scope_entered_inside_an_awaited_callee_does_not_reach_the_caller()
    {
        async Task Callee()
        {
            // Never disposed. After the await the caller must still see _a, because the change
            // stayed in the callee's async flow.
            ImplicitSenderScope.Enter(() => _b);
            await Task.Yield();
            Assert.Same(_b, ImplicitSenderScope.Current);
        }

        using(ImplicitSenderScope.Enter(() => _a))
        {
            await Callee();
            Assert.Same(_a, ImplicitSenderScope.Current);
        }
    }
}
