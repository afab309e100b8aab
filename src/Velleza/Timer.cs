using System;
using System.Collections.Generic;

namespace Velleza
{
    /// <summary>
    /// Delayed actions on the game thread, checked once per frame against Platform.GameTime.
    /// </summary>
    public static class Timer
    {
        static List<KeyValuePair<int, Action>> _timers = new List<KeyValuePair<int, Action>>();

        /// <summary>
        /// Runs the action in the first frame whose GameTime is at or after now + ms.
        /// </summary>
        public static void delay(Action action, int ms)
        {
            _timers.Add(new KeyValuePair<int, Action>(Platform.GameTime + ms, action));
        }

        /// <summary>
        /// Runs the due actions in the order they were added; ones added meanwhile wait for a later
        /// frame.
        /// </summary>
        public static void Update()
        {
            var due = _timers.FindAll(t => t.Key <= Platform.GameTime);
            _timers.RemoveAll(t => t.Key <= Platform.GameTime);
            foreach (var t in due)
                t.Value();
        }
    }
}
