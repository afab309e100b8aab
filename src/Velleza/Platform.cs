using System;
using System.Diagnostics;

namespace Velleza
{
    /// <summary>
    /// Clocks: GetTimer counts milliseconds since start, GameTime is that count taken at the start of
    /// the current frame, GetActualTimer is wall-clock Unix time in milliseconds.
    /// </summary>
    public static class Platform
    {
        static readonly Stopwatch _clock = Stopwatch.StartNew();

        public static int GameTime { get; internal set; }

        public static int GetTimer()
        {
            return (int)_clock.ElapsedMilliseconds;
        }

        public static long GetActualTimer()
        {
            return DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        }
    }
}
