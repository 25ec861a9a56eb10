/*
 * The poll scheduler: Failed stretches the next wait, Succeeded restores it, PollNow polls at
 * once, and Dispose stops the polls.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using SOLNOTEC.Support;
using Xunit;

public class PollingTests
{
    [Fact]
    public void BacksOffAfterFailureAndRecoversAfterSuccess()
    {
        var clock = Stopwatch.StartNew();
        var times = new List<double>();
        var done = new ManualResetEventSlim(false);
        // With minimum 1 and backoffMaximum 2, a one-second poll followed by Failed waits about
        // two seconds (checked as 1.8 to 3.5 s). After Succeeded, the wait returns to about one
        // second (0.8 to 1.79 s).
        using var poll = new SOLNOTECPolling { minimum = 1, backoffMaximum = 2 };
        poll.onTimedout = () =>
        {
            times.Add(clock.Elapsed.TotalSeconds);
            // The first callback reports a failure, the second a success, and the third ends the
            // test.
            if (times.Count == 1) poll.Failed();
            else if (times.Count == 2) poll.Succeeded();
            else done.Set();
        };
        poll.Start(1);
        Assert.True(done.Wait(8000));
        Assert.InRange(times[1] - times[0], 1.8, 3.5);
        Assert.InRange(times[2] - times[1], 0.8, 1.79);
    }

    [Fact]
    public void PollNowPollsAtOnceAndDisposeStops()
    {
        int count = 0;
        var poll = new SOLNOTECPolling { onTimedout = () => Interlocked.Increment(ref count) };
        // With a 60-second interval, only PollNow can produce a poll within the two seconds
        // allowed.
        poll.Start(60);
        poll.PollNow();
        Assert.True(SpinWait.SpinUntil(() => count == 1, 2000));
        poll.Dispose();
        // After Dispose, PollNow starts no poll, so the count stays at 1.
        poll.PollNow();
        Thread.Sleep(300);
        Assert.Equal(1, count);
    }
}
