/*
 * A bounded producer/consumer queue with its own worker thread. TryEnqueue adds an item unless the
 * queue is full or disposed; the worker hands each item, in order, to onDequeued. Dispose stops the
 * worker and drops what is still queued.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;

namespace SOLNOTEC.Support
{
    /// <summary>
    /// Bounded queue whose items are handled one at a time on a worker thread.
    /// </summary>
    public class PCQueue<T> : IDisposable
    {
        private readonly BlockingCollection<T> items;
        private readonly CancellationTokenSource stop = new CancellationTokenSource();
        private readonly Thread worker;
        private readonly string name;

        /// <summary>Handler run on the worker thread for each item</summary>
        public Action<T> onDequeued;
        /// <summary>Console trace</summary>
        public Action<string> onConsole;
        /// <summary>Exception report</summary>
        public Action<string, Exception> onException;

        /// <summary>
        /// Constructor: starts the worker thread.
        /// </summary>
        public PCQueue(string name, ThreadPriority priority, int capacity)
        {
            this.name = name;
            items = new BlockingCollection<T>(capacity);
            worker = new Thread(run) { Name = name, Priority = priority, IsBackground = true };
            worker.Start();
        }

        /// <summary>
        /// Add an item; false when the queue is full or disposed.
        /// </summary>
        public bool TryEnqueue(T item)
        {
            onConsole?.Invoke($"PCQueue {name} > TryEnqueue");
            try { return !stop.IsCancellationRequested && items.TryAdd(item); }
            catch (Exception e) when (e is InvalidOperationException || e is ObjectDisposedException) { return false; }
        }

        private void run()
        {
            try
            {
                foreach (var item in items.GetConsumingEnumerable(stop.Token))
                {
                    try { onDequeued?.Invoke(item); }
                    catch (Exception e) { onException?.Invoke($"PCQueue {name} > onDequeued", e); }
                }
            }
            catch (OperationCanceledException) { }
        }

        /// <summary>
        /// Stop the worker; queued items are dropped.
        /// </summary>
        public void Dispose()
        {
            onConsole?.Invoke($"PCQueue {name} > Dispose");
            if (stop.IsCancellationRequested)
                return;
            stop.Cancel();
            items.CompleteAdding();
        }
    }
}
