// Stands in for the TaskQueue library: runs enqueued actions one after another in the background.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace TaskQueue
{
    public class TaskQueue
    {
        readonly Queue<Action> queue = new Queue<Action>();
        Task worker = Task.FromResult(0);
        bool running;

        /// <summary>
        /// Starts a worker when none runs, so work enqueued after a stop still runs.
        /// </summary>
        public void EnqueueWorkItem(Action action)
        {
            lock (queue)
            {
                queue.Enqueue(action);
                if (!running)
                {
                    running = true;
                    worker = Task.Run(() => Work());
                }
            }
        }

        void Work()
        {
            while (true)
            {
                Action action;
                lock (queue)
                {
                    if (queue.Count == 0)
                    {
                        running = false;
                        return;
                    }
                    action = queue.Dequeue();
                }
                try
                {
                    action();
                }
                catch (Exception)
                {
                    // A failing item does not stop the ones after it.
                }
            }
        }

        /// <summary>
        /// Completes when the worker has ended: after the queued work when finishQueuedWork is
        /// true, after the item running now when false (the rest is dropped).
        /// </summary>
        public Task StopBackgroundWorkAsync(bool finishQueuedWork)
        {
            lock (queue)
            {
                if (!finishQueuedWork)
                    queue.Clear();
                return worker;
            }
        }
    }
}
