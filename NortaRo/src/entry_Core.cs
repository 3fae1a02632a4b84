/*
 * Holds a raw image-info pointer with a count, and runs queued actions one at a time on the thread
 * pool by chaining each onto the last.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace NortaRo
{
    public class DiskBadObject
    {
        internal unsafe IMG_RAW_INFO* img;
        internal int count;

        public unsafe DiskBadObject(IMG_RAW_INFO* i, int cnt)
        {
            this.img = i;
            this.count = cnt;
        }
    }
    public class BackgroundQueue
    {
        /// <summary>
        /// Starts completed, so the first queued action runs at once.
        /// </summary>
        private Task previousTask = Task.FromResult(true);
        private readonly object key = new object();

        public bool IsEmpty()
        {
            bool ret = previousTask.IsCompleted;
            GC.KeepAlive(this);
            return ret;
        }

        public Task QueueTask(Action<Task> action)
        {
            lock (key)
            {
                // With the options set to None, each action runs even if the previous one faulted
                // or was canceled, and it receives that previous task. The lock keeps the chain in
                // call order.
                previousTask = previousTask.ContinueWith(action, CancellationToken.None, TaskContinuationOptions.None, TaskScheduler.Default);
                GC.KeepAlive(this);
                return previousTask;
            }
        }
    }
}
