using System;
using System.Collections.Generic;

namespace MELVINEX.Village.Core
{
    /// <summary>
    /// How many simulation steps a dedicated server got through a second, split into
    /// running and idle seconds. The idle seconds give a baseline; a run whose average
    /// sits under the limit for LowFor is heavy.
    ///
    /// Kept whole so it can be proved without the game: all times come in.
    /// </summary>
    public class ServerLoad
    {
        public const double Window = 15;      // the average reported, and the basis of its verdict
        public const double LowFor = 30;      // how long it has to sit under the limit before we say so
        public const double Span = 60;        // what the operator is shown of
        public const int MinIdleSeconds = 10; // before this, there is no baseline yet

        struct Sec { public double T, Sum, Max; public int N; public bool Run; }

        private readonly List<Sec> _recent = new List<Sec>();
        private readonly List<Sec> _idle = new List<Sec>();
        private Sec _cur;
        private bool _have;

        private double _runStart = -1, _lowSince = -1;
        private float _limit;

        public void Sample(double t, double dt, bool running)
        {
            if (dt <= 0) return;
            if (!_have) Open(t, running);
            else if (t - _cur.T >= 1 || running != _cur.Run) { Close(t); Open(t, running); }
            _cur.N++;
            _cur.Sum += dt;
            if (dt > _cur.Max) _cur.Max = dt;
        }

        private void Open(double t, bool running)
        {
            _cur = new Sec { T = t, Run = running };
            _have = true;
            // A run starts with its first running second; an idle second ends it.
            if (running && _runStart < 0) { _runStart = t; _lowSince = -1; }
            // Any idle second ends the run and resets the low timer.
            if (!running) { _runStart = -1; _lowSince = -1; }
        }

        private void Close(double t)
        {
            if (_cur.N == 0) return;
            _recent.Add(_cur);
            while (_recent.Count > 0 && _recent[0].T < t - Span) _recent.RemoveAt(0);
            // Idle seconds keep only the latest 60 for the baseline and are never judged.
            if (!_cur.Run) { _idle.Add(_cur); while (_idle.Count > 60) _idle.RemoveAt(0); return; }
            Judge(t);
        }

        private void Judge(double t)
        {
            float avg = RunAverage(t);
            if (avg < 0) return;
            // The low timer starts at the first low second and is not moved while the average
            // stays low.
            if (avg < EffectiveLimit) { if (_lowSince < 0) _lowSince = t; }
            else _lowSince = -1;
        }

        /// <summary>
        /// A limit of zero or less turns the verdict off and clears the timer.
        /// </summary>
        public float Limit { get { return _limit; } set { _limit = value; if (value <= 0) _lowSince = -1; } }

        /// <summary>How far Baseline may fall below Limit before the bar follows it down.</summary>
        public float MaxDrop { get; set; }

        /// <summary>The limit, raised to the baseline less MaxDrop when that is higher.</summary>
        public float EffectiveLimit
        {
            get
            {
                if (_limit <= 0) return 0;
                float b = Baseline;
                // Example: baseline 60 and MaxDrop 0.25 make the bar at least 45, even when Limit
                // is lower.
                return (b > 0 && MaxDrop > 0) ? Math.Max(_limit, b * (1f - MaxDrop)) : _limit;
            }
        }

        /// <summary>Only a run the server spent LowFor under the limit is shown.</summary>
        public bool Heavy(double t) { return _limit > 0 && _runStart >= 0 && _lowSince >= 0 && t - _lowSince >= LowFor; }
        public double LowSeconds(double t) { return _lowSince >= 0 ? t - _lowSince : 0; }

        /// <summary>A new server run: an open running second is closed and the run
        /// clock starts again.</summary>
        public void NewRun(double t)
        {
            if (_have && _cur.Run) { Close(t); _have = false; }
            _runStart = t; _lowSince = -1;
        }

        /// <summary>Steps per second over the last Window, or negative with none to give.</summary>
        public float RunAverage(double t)
        {
            // No average until a full Window of the run has passed.
            if (_runStart < 0 || t - _runStart < Window) return -1;
            double from = Math.Max(_runStart, t - Window);
            int n = 0; double sum = 0;
            foreach (var s in _recent)
                if (s.Run && s.T >= from) { n += s.N; sum += s.Sum; }
            // Steps over seconds spent: 30 steps taking 0.5 s total gives 60 per second.
            return sum > 0 ? (float)(n / sum) : -1;
        }

        /// <summary>The rate an idle server makes.</summary>
        public float Baseline
        {
            get
            {
                if (_idle.Count < MinIdleSeconds) return -1;
                int n = 0; double sum = 0;
                foreach (var s in _idle) { n += s.N; sum += s.Sum; }
                return sum > 0 ? (float)(n / sum) : -1;
            }
        }

        /// <summary>The idle rate itself is below the limit.</summary>
        public bool BaselineTooLow => _limit > 0 && Baseline >= 0 && Baseline < _limit;

        /// <summary>The last minute: the average, the lowest second's rate, and the
        /// longest single step in milliseconds.</summary>
        public bool LastMinute(out float avg, out float min, out float worstMs)
        {
            avg = min = worstMs = 0;
            int n = 0;
            double sum = 0, max = 0;
            float low = float.MaxValue; // the lowest second that worked at all
            foreach (var s in _recent)
            {
                n += s.N; sum += s.Sum;
                // Seconds with no recorded time are left out of the minimum.
                if (s.Sum > 0) { float r = (float)(s.N / s.Sum); if (r < low) low = r; }
                if (s.Max > max) max = s.Max;
            }
            if (sum <= 0) return false;
            avg = (float)(n / sum);
            min = low;
            worstMs = (float)(max * 1000.0);
            return true;
        }

        /// <summary>Forgets the idle baseline ("idle"), the run samples ("run"), or both
        /// (anything else).</summary>
        public void Forget(string which)
        {
            if (which != "run") _idle.Clear();
            // The run clock restarts at the open second, so RunAverage waits another Window.
            if (which != "idle") { _recent.Clear(); _lowSince = -1; if (_runStart >= 0 && _have) _runStart = _cur.T; }
            // The open second is dropped unclosed.
            _have = false;
        }
    }
}
