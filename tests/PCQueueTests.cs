/*
 * The write queue: items run in order on the worker, and a full queue refuses.
 */
using System.Collections.Generic;
using System.Threading;
using SOLNOTEC.Support;
using Xunit;

public class PCQueueTests
{
    [Fact]
    public void RefusesWhenFullAndRunsInOrder()
    {
        var gate = new ManualResetEventSlim(false);
        var seen = new List<int>();
        var done = new CountdownEvent(3);
        using var queue = new PCQueue<int>("test", ThreadPriority.Normal, 2);
        queue.onDequeued = i => { gate.Wait(); lock (seen) seen.Add(i); done.Signal(); };
        Assert.True(queue.TryEnqueue(1));
        SpinWait.SpinUntil(() => false, 200); // the worker takes 1 and waits at the gate
        Assert.True(queue.TryEnqueue(2));
        Assert.True(queue.TryEnqueue(3));
        Assert.False(queue.TryEnqueue(4));
        gate.Set();
        Assert.True(done.Wait(5000));
        Assert.Equal(new[] { 1, 2, 3 }, seen);
        queue.Dispose();
        Assert.False(queue.TryEnqueue(5));
    }
}
