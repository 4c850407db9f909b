/*
 * Runs calls on one dedicated background thread, in the order they were queued. Invoke wraps each
 * call so its result or exception is stored, queues it under a lock on the queue, and blocks on an
 * event until the worker has run it. Any exception is then rethrown on the caller with its
 * original stack trace. Dispose refuses new calls, lets the worker finish what is already queued,
 * and waits for it to end.
 */
using System;
using System.Collections.Generic;
using System.Runtime.ExceptionServices;
using System.Threading;

namespace MelneTia.Components.Core
{
    /// <summary>
    /// A worker thread that runs queued calls one at a time; <see cref="Invoke"/> waits for the call and
    /// rethrows what it threw. A call made from the thread itself runs at once.
    /// </summary>
    public sealed class InvokeQueueThread : IDisposable
    {
        private readonly Queue<Action> queue = new Queue<Action>();
        private readonly Thread thread;
        private bool stopping;

        public InvokeQueueThread(string name)
        {
            thread = new Thread(Run) { Name = name, IsBackground = true };
            thread.Start();
        }

        public bool IsCurrentThread
        {
            get { return Thread.CurrentThread == thread; }
        }

        public void Invoke(Action call)
        {
            Invoke<object>(() => { call(); return null; });
        }

        public T Invoke<T>(Func<T> call)
        {
            // Queuing from the worker and then waiting would deadlock, since the worker could
            // never reach the queued call.
            if (IsCurrentThread)
            {
                return call();
            }

            T result = default(T);
            ExceptionDispatchInfo error = null;
            using (var done = new ManualResetEvent(false))
            {
                Enqueue(() =>
                {
                    try
                    {
                        result = call();
                    }
                    catch (Exception ex)
                    {
                        // Caught here so the exception never escapes Run and ends the worker;
                        // done.Set below therefore always runs.
                        error = ExceptionDispatchInfo.Capture(ex);
                    }
                    done.Set();
                });
                done.WaitOne();
            }
            if (error != null)
            {
                error.Throw();
            }
            return result;
        }

        private void Enqueue(Action call)
        {
            lock (queue)
            {
                if (stopping)
                {
                    throw new ObjectDisposedException(thread.Name);
                }
                queue.Enqueue(call);
                Monitor.Pulse(queue);
            }
        }

        private void Run()
        {
            while (true)
            {
                Action call;
                lock (queue)
                {
                    // A loop rather than a single wait, so the condition is checked again after
                    // every wake-up.
                    while (queue.Count == 0 && !stopping)
                    {
                        Monitor.Wait(queue);
                    }
                    // The queue is empty here only when stopping, so calls queued before Dispose
                    // still run before the thread exits.
                    if (queue.Count == 0)
                    {
                        return;
                    }
                    call = queue.Dequeue();
                }
                // Runs outside the lock so other threads can keep queuing while the call works.
                call();
            }
        }

        public void Dispose()
        {
            lock (queue)
            {
                stopping = true;
                Monitor.Pulse(queue);
            }
            // Joining from the worker itself would never return; from there Dispose returns at
            // once and the thread ends after the current call.
            if (!IsCurrentThread)
            {
                thread.Join();
            }
        }
    }
}
