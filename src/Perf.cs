using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using MELVINEX.Village.Village;
using MELVINEX.Village.Villagers;

namespace MELVINEX.Village;

/// <summary>
/// A small profiler for the mod's periodic work: each tick's time and call count are
/// summed under its key. Reset() zeroes the counters; Report() and PerFrame() turn them
/// into lines of text.
/// </summary>
internal static class Perf
{
    /// <summary>
    /// Running totals for one key: Ms is the summed time, Max the slowest single call, N the call
    /// count.
    /// </summary>
    private sealed class Acc
    {
        public double Ms;
        public double Max;
        public long N;
    }

    private static readonly Dictionary<string, Acc> Accs = new Dictionary<string, Acc>();
    private static long _frames;
    private static double _frameMs;
    private static double _frameMax;
    /// <summary>
    /// Converts Stopwatch ticks to milliseconds. At 10,000,000 ticks a second one tick is 0.0001
    /// ms.
    /// </summary>
    private static readonly double TickMs = 1000.0 / Stopwatch.Frequency;

    public static long Now => Stopwatch.GetTimestamp();

    public static void Add(string key, long start)
    {
        double ms = (Stopwatch.GetTimestamp() - start) * TickMs;
        // Creates the accumulator on a key's first call, so no key needs to be registered ahead of
        // time.
        if (!Accs.TryGetValue(key, out Acc a)) Accs[key] = a = new Acc();
        a.Ms += ms;
        a.N++;
        if (ms > a.Max) a.Max = ms;
    }

    /// <summary>
    /// Takes the frame's unscaled delta, so pausing or slowing game time does not distort frame
    /// statistics.
    /// </summary>
    public static void Frame(float dt)
    {
        _frames++;
        double ms = dt * 1000.0;
        _frameMs += ms;
        if (ms > _frameMax) _frameMax = ms;
    }

    public static void Reset()
    {
        Accs.Clear();
        _frames = 0;
        _frameMs = 0;
        _frameMax = 0;
        // Restarts the wall clock as well, so per-second rates only cover the time since the
        // reset.
        _clock = Stopwatch.StartNew();
    }

    // The mod's cost per frame: the total, then the most expensive keys.
    public static List<string> PerFrame(int top)
    {
        // Floors the elapsed time at 0.001 s and the frame count at 1, so an immediate call never
        // divides by zero.
        double wall = System.Math.Max(0.001, _clock.Elapsed.TotalSeconds);
        long f = System.Math.Max(1, _frames);
        List<string> L = new List<string>();
        // Only keys without a "/" count toward the total, which keeps a nested key from being
        // counted twice in its parent. Every tick key in VillagePlugin lacks a "/", so all of them
        // are summed.
        double total = Accs.Where(kv => !kv.Key.Contains("/")).Sum(kv => kv.Value.Ms);
        L.Add(string.Format("The mod {0:0.000} ms per frame over {1:0} s ({2} frames).", total / f, wall, _frames));
        // Nested keys can still appear in this list. Colons are stripped only for display.
        foreach (KeyValuePair<string, Acc> kv in Accs.OrderByDescending(k => k.Value.Ms).Take(top))
            L.Add(string.Format("    {0} {1:0.000} ms per frame, worst {2:0.0} ms",
                kv.Key.Replace(":", ""), kv.Value.Ms / f, kv.Value.Max));
        return L;
    }

    // Frame times, the mod's total (keys without a "/") per second, then every key sorted by
    // total time.
    public static List<string> Report()
    {
        double wall = System.Math.Max(0.001, _clock.Elapsed.TotalSeconds);
        List<string> L = new List<string>();
        double total = Accs.Where(kv => !kv.Key.Contains("/")).Sum(kv => kv.Value.Ms);
        // Averages are guarded for zero frames. For example 600 frames over 10,000 ms gives 16.7
        // ms per frame and 60 fps.
        L.Add(string.Format("Over {0:0} s, {1} frames. Average frame {2:0.0} ms ({3:0} fps), worst {4:0} ms.",
            wall, _frames, _frames > 0 ? _frameMs / _frames : 0, _frameMs > 0 ? _frames * 1000.0 / _frameMs : 0,
            _frameMax));
        L.Add(string.Format("The mod: {0:0.00} ms per second ({1:0.0}% of frame time).",
            total / wall, total / System.Math.Max(1, _frameMs) * 100));
        foreach (KeyValuePair<string, Acc> kv in Accs.OrderByDescending(k => k.Value.Ms))
            L.Add(string.Format("  {0}: {1:0.000} ms/s, {2:0.0} calls/s, avg {3:0.000} ms, worst {4:0.00} ms",
                kv.Key, kv.Value.Ms / wall, kv.Value.N / wall, kv.Value.Ms / System.Math.Max(1, kv.Value.N), kv.Value.Max));
        return L;
    }

    /// <summary>
    /// Starts when the class first loads, so a report before any Reset covers everything since
    /// then.
    /// </summary>
    private static Stopwatch _clock = Stopwatch.StartNew();
}

/// <summary>
/// Logs an exception from mod code at most once a minute per place (and per object, when
/// one is given); otherwise it is swallowed, so a failing tick never floods the log.
/// </summary>
internal static class Fault
{
    /// <summary>
    /// Seconds of real time that must pass before the same key may be logged again.
    /// </summary>
    public const float Every = 60f;
    private static readonly Dictionary<string, float> Next = new Dictionary<string, float>();

    public static void Log(string where, System.Exception e, UnityEngine.Object who = null)
    {
        try
        {
            // The instance ID makes each object's key separate, so one failing object does not
            // silence another at the same place.
            string key = who != null ? where + "#" + who.GetInstanceID() : where;
            // Uses realtime so the limit still holds while the game is paused or time is scaled.
            float now = UnityEngine.Time.realtimeSinceStartup;
            if (Next.TryGetValue(key, out float t) && now < t) return;
            // Bounds the map. Clearing it lets every key log again once, at most one extra line
            // per key.
            if (Next.Count > 500) Next.Clear();
            Next[key] = now + Every;
            VillagePlugin.Log?.LogError(where + " failed" + (who != null ? " for " + who.name : "")
                                        + " (logged once a minute): " + e);
        }
        catch
        {
            // Logging itself must never throw out of Update.
        }
    }
}
