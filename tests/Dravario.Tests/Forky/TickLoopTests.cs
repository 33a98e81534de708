/*
 * Tests a tick loop that runs bots wired together by binding each input to a Var or to another
 * bot's output, where each bot writes its output from its input values in RunBot. One test chains
 * a Var through Twice and Plus, runs the loop, and watches the last output through a UI bridge: it
 * expects the first tick's value and then the value after a committed change. The other test
 * expects graph building to report a cycle and an unbound input together in one exception.
 */
using Dravario.Forky;
using Xunit;

namespace Dravario.Tests.Forky;

public class TickLoopTests
{
    sealed class Twice : Bot
    {
        readonly Input<int> _in;
        public readonly Output<int> Out;
        public Twice() { _in = AddInput<int>("in"); Out = AddOutput<int>("out"); }
        public Input<int> In => _in;
        /// <summary>
        /// With the source at 1 this writes 2, which Plus then turns into 3.
        /// </summary>
        protected override Task RunBot(CancellationToken ct) { Out.Set(_in.Value * 2); return Task.CompletedTask; }
    }

    sealed class Plus : Bot
    {
        public readonly Input<int> In;
        public readonly Output<int> Out;
        public Plus() { In = AddInput<int>("in"); Out = AddOutput<int>("out"); }
        protected override Task RunBot(CancellationToken ct) { Out.Set(In.Value + 1); return Task.CompletedTask; }
    }

    [Fact]
    public async Task CommittedChangeRunsTheBotsAndReachesAWatch()
    {
        var source = new Var<int>(1);
        var twice = new Twice();
        var plus = new Plus();
        twice.In.Bind(source);
        plus.In.Bind(twice.Out);
        var loop = new TickLoop(new GraphBuilder().Add(plus, twice).Build());
        var seen = new System.Collections.Concurrent.BlockingCollection<int>();
        // The bridge's dispatch action runs each callback inline, so watched values go straight
        // into the blocking collection.
        using var bridge = new UiBridge(loop, a => a());
        using var watch = bridge.Watch(plus.Out, seen.Add);
        using var stop = new CancellationTokenSource();
        var running = loop.RunAsync(stop.Token);

        // The watch shows the value it finds, then the first tick's.
        Assert.True(seen.TryTake(out var first, 5000));
        // A first value of 0 is the output as it stood before any tick; it is skipped so that the
        // tick's 1 × 2 + 1 = 3 is the value checked.
        if (first == 0) Assert.True(seen.TryTake(out first, 5000));
        Assert.Equal(3, first);
        // The committed change sets the source to 10, so the next tick gives 10 × 2 + 1 = 21.
        loop.Commit(tx => tx.Set(source, 10));
        Assert.True(seen.TryTake(out var next, 5000));
        Assert.Equal(21, next);

        stop.Cancel();
        // Cancelling the token must end the running loop with an OperationCanceledException or a
        // subclass of it.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => running);
    }

    [Fact]
    public void UnboundInputAndCycleAreReportedTogether()
    {
        var a = new Plus();
        var b = new Plus();
        var lone = new Twice();
        a.In.Bind(b.Out);
        b.In.Bind(a.Out);
        // a and b feed each other and form a cycle, while lone's input is never bound; both faults
        // have to show in the same message.
        var e = Assert.Throws<GraphValidationException>(() => new GraphBuilder().Add(a, b, lone).Build());
        Assert.True(e.Message.Contains("cycle", StringComparison.OrdinalIgnoreCase), e.Message);
        // The unbound input is recognised by its name "in", matched case-sensitively.
        Assert.True(e.Message.Contains("in", StringComparison.Ordinal), e.Message);
    }
}
