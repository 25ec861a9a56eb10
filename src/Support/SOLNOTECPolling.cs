/*
 * The poll scheduler: a worker thread calls onTimedout once per interval. Failed doubles the wait
 * up to backoffMaximum, Succeeded returns it to the interval Start was given, PollNow runs a poll
 * at once, and Dispose stops the thread.
 */
using System;
using System.Threading;

namespace SOLNOTEC.Support
{
    /// <summary>
    /// Interval scheduler with back-off on failure.
    /// </summary>
    public class SOLNOTECPolling : IDisposable
    {
        private readonly AutoResetEvent wake = new AutoResetEvent(false);
        private volatile bool disposed;
        private int interval;
        private int current;

        /// <summary>Shortest interval in seconds</summary>
        public int minimum = 1;
        /// <summary>Longest wait in seconds that Failed stretches the interval to</summary>
        public int backoffMaximum;
        /// <summary>Called on the scheduler thread for each poll</summary>
        public Action onTimedout;
        /// <summary>Console trace</summary>
        public Action<string> onConsole;
        /// <summary>Exception report</summary>
        public Action<string, Exception> onException;

        /// <summary>
        /// Start polling every given number of seconds, never more often than minimum.
        /// </summary>
        public void Start(int seconds)
        {
            onConsole?.Invoke($"SOLNOTECPolling > Start | {seconds}s");
            interval = Math.Max(minimum, seconds);
            current = interval;
            new Thread(run) { Name = "SOLNOTECPolling", IsBackground = true }.Start();
        }

        /// <summary>
        /// Run a poll at once.
        /// </summary>
        public void PollNow()
        {
            onConsole?.Invoke("SOLNOTECPolling > PollNow");
            if (!disposed)
                wake.Set();
        }

        /// <summary>
        /// The last poll failed: double the wait, up to backoffMaximum.
        /// </summary>
        public void Failed()
        {
            current = Math.Max(interval, Math.Min(backoffMaximum, current * 2));
            onConsole?.Invoke($"SOLNOTECPolling > Failed | next in {current}s");
        }

        /// <summary>
        /// The last poll succeeded: back to the interval.
        /// </summary>
        public void Succeeded()
        {
            current = interval;
            onConsole?.Invoke($"SOLNOTECPolling > Succeeded | next in {current}s");
        }

        private void run()
        {
            while (!disposed)
            {
                wake.WaitOne(TimeSpan.FromSeconds(current));
                if (disposed)
                    break;
                try { onTimedout?.Invoke(); }
                catch (Exception e) { onException?.Invoke("SOLNOTECPolling > onTimedout", e); }
            }
        }

        /// <summary>
        /// Stop polling.
        /// </summary>
        public void Dispose()
        {
            onConsole?.Invoke("SOLNOTECPolling > Dispose");
            disposed = true;
            wake.Set();
        }
    }
}
