// Stands in for the phone platform (the app's host), which cannot run here: the phone's main
// (UI) thread. One dedicated thread per process runs every piece of the app's work in order; each
// running app (Phone) has its own SynchronizationContext on it, so `await` continuations come back
// to that thread, and the context counts the async void operations that have not finished yet.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;

namespace EldaNex.Host
{
    /// <summary>The process's one UI thread and its work queue.</summary>
    internal static class UiThread
    {
        private static readonly BlockingCollection<(UiContext Context, Action Action, bool EvenAfterClose)> Queue =
            new BlockingCollection<(UiContext, Action, bool)>();

        private static readonly Thread Thread = StartThread();

        public static bool IsCurrent => Thread.CurrentThread == Thread;

        public static void Add(UiContext context, Action action, bool evenAfterClose) =>
            Queue.Add((context, action, evenAfterClose));

        private static Thread StartThread()
        {
            var thread = new Thread(Loop) { IsBackground = true, Name = "Phone UI thread" };
            thread.Start();
            return thread;
        }

        private static void Loop()
        {
            foreach (var (context, action, evenAfterClose) in Queue.GetConsumingEnumerable())
            {
                SynchronizationContext.SetSynchronizationContext(context);
                context.Execute(action, evenAfterClose);
            }
        }
    }

    /// <summary>
    /// One app's context on the UI thread. Counts what is queued or running (Pending) and the
    /// async void operations started and not yet completed (Operations); keeps the app's
    /// unhandled exceptions for the Phone to report. Once closed it runs nothing more.
    /// </summary>
    internal sealed class UiContext : SynchronizationContext
    {
        private readonly ConcurrentQueue<Exception> _errors = new ConcurrentQueue<Exception>();
        private readonly List<Timer> _timers = new List<Timer>();
        private int _pending;
        private int _operations;
        private volatile bool _closed;

        public int Pending => Volatile.Read(ref _pending);

        public int Operations => Volatile.Read(ref _operations);

        public bool IsClosed => _closed;

        public bool TryTakeError(out Exception error) => _errors.TryDequeue(out error);

        /// <summary>
        /// Queues work for the UI thread; false when the app has ended. Work queued before the end
        /// is dropped then, unless it is a caller's own (evenAfterClose), whose caller waits for it.
        /// </summary>
        public bool Enqueue(Action action, bool evenAfterClose = false)
        {
            if (_closed)
            {
                return false;
            }
            Interlocked.Increment(ref _pending);
            UiThread.Add(this, action, evenAfterClose);
            return true;
        }

        public void Execute(Action action, bool evenAfterClose)
        {
            try
            {
                if (!_closed || evenAfterClose)
                {
                    action();
                }
            }
            catch (Exception error)
            {
                // On a phone an exception nobody catches on the UI thread ends the app; here it is
                // kept and thrown from the next wait on the Phone.
                if (!_closed)
                {
                    _errors.Enqueue(error);
                }
            }
            finally
            {
                Interlocked.Decrement(ref _pending);
            }
        }

        public override void Post(SendOrPostCallback d, object state) => Enqueue(() => d(state));

        public override void Send(SendOrPostCallback d, object state)
        {
            if (UiThread.IsCurrent)
            {
                d(state);
                return;
            }
            Exception failure = null;
            using (var done = new ManualResetEventSlim())
            {
                var queued = Enqueue(() =>
                {
                    try
                    {
                        d(state);
                    }
                    catch (Exception error)
                    {
                        failure = error;
                    }
                    finally
                    {
                        done.Set();
                    }
                });
                if (!queued)
                {
                    throw new ObjectDisposedException(nameof(Phone), "The app has ended.");
                }
                done.Wait();
            }
            if (failure != null)
            {
                System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(failure).Throw();
            }
        }

        public override SynchronizationContext CreateCopy() => this;

        public override void OperationStarted() => Interlocked.Increment(ref _operations);

        public override void OperationCompleted() => Interlocked.Decrement(ref _operations);

        /// <summary>
        /// Device.StartTimer: after each interval the callback runs on the UI thread, and again
        /// while it returns true. Timers end with the app.
        /// </summary>
        public void StartTimer(TimeSpan interval, Func<bool> callback)
        {
            if (interval < TimeSpan.Zero)
            {
                interval = TimeSpan.Zero;
            }
            Timer timer = null;
            timer = new Timer(_ =>
            {
                if (!Enqueue(() =>
                    {
                        bool again;
                        try
                        {
                            again = callback();
                        }
                        catch
                        {
                            Stop(timer);
                            throw;
                        }
                        if (again && !_closed)
                        {
                            timer.Change(interval, Timeout.InfiniteTimeSpan);
                        }
                        else
                        {
                            Stop(timer);
                        }
                    }))
                {
                    Stop(timer);
                }
            });
            lock (_timers)
            {
                if (_closed)
                {
                    timer.Dispose();
                    return;
                }
                _timers.Add(timer);
            }
            timer.Change(interval, Timeout.InfiniteTimeSpan);
        }

        public int RunningTimers
        {
            get
            {
                lock (_timers)
                {
                    return _timers.Count;
                }
            }
        }

        private void Stop(Timer timer)
        {
            lock (_timers)
            {
                _timers.Remove(timer);
            }
            timer.Dispose();
        }

        /// <summary>Ends the app's work: queued work is dropped and timers stop.</summary>
        public void Close()
        {
            _closed = true;
            lock (_timers)
            {
                foreach (var timer in _timers)
                {
                    timer.Dispose();
                }
                _timers.Clear();
            }
        }
    }
}
