/*
 * Runs jobs one at a time, in the order they were added, on a single background thread that the
 * constructor starts. Each Enqueue wraps a delegate in a SerialQueueTask and adds it to a blocking
 * collection that the worker drains. A synchronous call gives the task a ManualResetEvent and
 * blocks until the worker signals it after running the job. A synchronous call made from the
 * worker thread runs the delegate inline instead, because the worker cannot run a queued job while
 * it is blocked waiting for it.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;

namespace NortaRo
{

    public class SerialQueue : IDisposable
    {
        /// <summary>
        /// Holds one job; at most one of action, actionWithArgument or func is set, and Run checks them in
        /// that order.
        /// </summary>
        private sealed class SerialQueueTask
        {
            private Action action;

            private Action<object> actionWithArgument;

            private Func<object, object> func;

            private object argument;

            /// <summary>
            /// Null unless Lock was called; only then does Run signal and Wait block, so
            /// asynchronous jobs carry no event.
            /// </summary>
            private ManualResetEvent mre;

            /// <summary>
            /// Set by Run from func's return value and read by the enqueuing thread after Wait
            /// returns.
            /// </summary>
            public object result;

            public SerialQueueTask(Func<object, object> func, object argument)
            {
                this.func = func;
                this.argument = argument;
            }

            public SerialQueueTask(Action<object> action, object argument)
            {
                actionWithArgument = action;
                this.argument = argument;
            }

            public SerialQueueTask(Action action)
            {
                this.action = action;
            }

            public void Lock()
            {
                mre = new ManualResetEvent(false);
            }

            /// <summary>
            /// The finally signals the event even when the delegate throws, so a synchronous caller
            /// is not left blocked.
            /// </summary>
            public void Run()
            {
                try
                {
                    if (action != null)
                    {
                        action();
                    }
                    else if (actionWithArgument != null)
                    {
                        actionWithArgument(argument);
                    }
                    else if (func != null)
                    {
                        result = func(argument);
                    }
                }
                finally
                {
                    ManualResetEvent manualResetEvent = mre;
                    if (manualResetEvent != null)
                    {
                        manualResetEvent.Set();
                    }
                }
            }

            /// <summary>
            /// Returns at once when no event was created, as for asynchronous jobs.
            /// </summary>
            public void Wait()
            {
                ManualResetEvent manualResetEvent = mre;
                if (manualResetEvent != null)
                {
                    manualResetEvent.WaitOne();
                }
            }
        }

        private readonly BlockingCollection<SerialQueueTask> _jobs;

        /// <summary>
        /// The single worker thread, compared with Thread.CurrentThread to detect calls made from
        /// inside a job.
        /// </summary>
        private Thread thread =  null;

        /// <summary>
        /// Starts the worker thread that runs the queued jobs.
        /// </summary>
        public SerialQueue()
        {
            _jobs = new BlockingCollection<SerialQueueTask>();
            thread = new Thread(OnStart) { IsBackground = true, Name = "SerialQueue" };
            thread.Start();
        }

        /// <summary>
        /// The number of jobs queued and not yet started.
        /// </summary>
        public int jobCount
        {
            get
            {
                return _jobs.Count;
            }
        }

        /// <summary>
        /// The consuming enumerable blocks while the collection is empty, and MoveNext returns
        /// false once CompleteAdding has been called and every queued job has been taken, which
        /// ends the thread.
        /// </summary>
        private void OnStart()
        {
            using IEnumerator<SerialQueueTask> enumerator = _jobs.GetConsumingEnumerable(CancellationToken.None).GetEnumerator();
            while (enumerator.MoveNext())
            {
                enumerator.Current.Run();
            }
        }

        /// <summary>
        /// Always synchronous: returns func's result after the worker has run it, or null when func
        /// is null.
        /// </summary>
        public object Enqueue(Func<object, object> func, object argument)
        {
            SerialQueueTask serialQueueTask = new SerialQueueTask(func, argument);
            // On the worker thread, queuing and then waiting would block forever because the
            // worker could never reach the job, so func runs inline.
            if (Thread.CurrentThread == thread)
            {
                if (func != null)
                {
                    object result = func(argument);
                    GC.KeepAlive(this);
                    return result;
                }

                GC.KeepAlive(this);
                return null;
            }
            // Lock must come before Add, so the event already exists when the worker's Run reaches
            // its finally.
            serialQueueTask.Lock();
            _jobs.Add(serialQueueTask);
            serialQueueTask.Wait();
            GC.KeepAlive(this);
            return serialQueueTask.result;
        }

        public void Enqueue(Action<object> action, object argument, bool async)
        {
            SerialQueueTask serialQueueTask = new SerialQueueTask(action, argument);
            // With async true the job is only queued, with no event and no inline run even on the
            // worker thread, and the call returns at once.
            if (!async)
            {
                if (Thread.CurrentThread == thread)
                {
                    if (action != null)
                    {
                        action(argument);
                    }

                    GC.KeepAlive(this);
                    return;
                }

                serialQueueTask.Lock();
            }

            _jobs.Add(serialQueueTask);
            if (!async)
            {
                serialQueueTask.Wait();
            }

            GC.KeepAlive(this);
        }

        public void Enqueue(Action action, bool async)
        {
            SerialQueueTask serialQueueTask = new SerialQueueTask(action);
            if (!async)
            {
                if (Thread.CurrentThread == thread)
                {
                    if (action != null)
                    {
                        action();
                    }

                    GC.KeepAlive(this);
                    return;
                }

                serialQueueTask.Lock();
            }

            _jobs.Add(serialQueueTask);
            if (!async)
            {
                serialQueueTask.Wait();
            }

            GC.KeepAlive(this);
        }

        /// <summary>
        /// Both short overloads queue the job without waiting.
        /// </summary>
        public void Enqueue(Action<object> action, object argument)
        {
            Enqueue(action, argument, async: true);
        }

        public void Enqueue(Action action)
        {
            Enqueue(action, async: true);
        }

        public bool isCurrentQueue
        {
            get
            {
                // True only while code runs on the worker thread, that is, inside a job.
                return Thread.CurrentThread == thread;
            }
        }

        public void pfp()
        {
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                try
                {
                    // No more jobs are taken; the worker ends once the queued ones have run.
                    _jobs.CompleteAdding();
                    // A join from the worker itself would wait forever on its own end, so that
                    // case skips the join.
                    if (thread != null && Thread.CurrentThread != thread)
                    {
                        thread.Join();
                    }
                }
                finally
                {
                    ((IDisposable)_jobs).Dispose();
                }
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
            GC.KeepAlive(this);
        }
    }
}
