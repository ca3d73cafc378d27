using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace Common
{
    /// <summary>
    /// Named timers that add up the time spent in each block; Report writes the totals through
    /// WriteLine.
    /// </summary>
    public static class TimerManager
    {
        static readonly Dictionary<string, (int Count, TimeSpan Total)> totals = new Dictionary<string, (int, TimeSpan)>();
        static readonly Stopwatch overall = new Stopwatch();
        public static event WriteLineDelegate WriteLine;
        public static string Description { get; set; }

        public static void Reset()
        {
            lock (totals) totals.Clear();
            overall.Reset();
        }
        public static void StartTiming() => overall.Start();
        public static void StopTiming() => overall.Stop();

        public static IDisposable CreateTimer(string name)
        {
            var watch = Stopwatch.StartNew();
            return new SignsCommon.ExplicitLifeCycle(() => { }, () =>
            {
                lock (totals)
                {
                    totals.TryGetValue(name, out var t);
                    totals[name] = (t.Count + 1, t.Total + watch.Elapsed);
                }
            });
        }

        public static void Report()
        {
            WriteLine?.Invoke($"{Description}: {overall.Elapsed.TotalMilliseconds:F0} ms");
            lock (totals)
            {
                foreach (var t in totals.OrderByDescending(t => t.Value.Total))
                    WriteLine?.Invoke($"  {t.Key}: {t.Value.Count} x, {t.Value.Total.TotalMilliseconds:F0} ms");
            }
        }
    }
}
