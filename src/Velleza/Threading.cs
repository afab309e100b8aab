using System;
using System.Collections.Concurrent;

namespace Velleza
{
    /// <summary>
    /// The game runs on one thread, the GL thread; other threads hand it work through this queue,
    /// which the frame loop runs once per frame.
    /// </summary>
    public static class Threading
    {
        static readonly ConcurrentQueue<Action> _queue = new ConcurrentQueue<Action>();

        public static ConcurrentQueue<Action> GetQueue()
        {
            return _queue;
        }

        public static void RunOnGameThread(Action action)
        {
            _queue.Enqueue(action);
        }

        /// <summary>
        /// Runs the actions queued before this call; ones queued meanwhile wait for the next frame.
        /// </summary>
        public static void Update()
        {
            for (int n = _queue.Count; n > 0 && _queue.TryDequeue(out var action); n--)
                action();
        }
    }
}
