/*
 * Computes the live time delta against a timed reference and the split times at ordered gate
 * distances. Start loads the trace and gates for a lap. Update runs per frame, interpolating gate
 * crossings to complete sectors. Finish closes the last sector with the resolved lap time and
 * records personal bests. An instance built from a previous one carries over the bests and shows
 * the previous lap's sectors in place of sectors not yet run.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace SyvoNor.Core
{
    public sealed class DashboardSector
    {
        public DashboardSector(int number, int lap, double time, double delta, string state, string eligibility)
        { Number = number; LapNumber = lap; TimeS = time; DeltaS = delta; State = state; Eligibility = eligibility; }
        public int Number { get; } public int LapNumber { get; } public double TimeS { get; } public double DeltaS { get; }
        public string State { get; } public string Eligibility { get; }
    }

    public sealed class DashboardTimingSnapshot
    {
        public DashboardTimingSnapshot(double delta, string state, IList<DashboardSector> sectors, double running)
        { DeltaS = delta; DeltaState = state; Sectors = new ReadOnlyCollection<DashboardSector>(sectors.ToArray()); RunningSectorS = running; }
        public double DeltaS { get; } public string DeltaState { get; } public IReadOnlyList<DashboardSector> Sectors { get; }
        public double RunningSectorS { get; }
    }

    /// <summary>Ordered split gates over a monotonic timed reference trace.</summary>
    public sealed class DashboardTiming
    {
        public const double ToleranceS = .01;
        private double[] _s = new double[0], _times = new double[0], _gates = new double[0], _bests = new double[0];
        private DashboardSector[] _current = new DashboardSector[0], _retained = new DashboardSector[0];
        /// <summary>
        /// _next indexes the next gate, _cumulative is the last gate's crossing time, and _invalid
        /// stays set for the rest of the lap once progress or the clock goes backwards.
        /// </summary>
        private int _lap, _next; private double _previousS, _previousTime, _cumulative; private bool _hasPrevious, _invalid;
        private string _context = "";
        public DashboardTiming() { }
        public DashboardTiming(DashboardTiming previous)
        {
            if (previous == null) return;
            // Both instances hold the same bests array, so a later Finish on the parked previous
            // lap updates the bests seen by the new lap.
            _context = previous._context; _bests = previous._bests;
            _retained = (DashboardSector[])previous._current.Clone();
        }
        public void Retain(DashboardTimingSnapshot completed)
        { if (completed != null && completed.Sectors.Count == _gates.Length) _retained = completed.Sectors.ToArray(); }
        public void Reset() { _context = ""; _bests = new double[0]; _current = _retained = new DashboardSector[0]; _gates = _s = _times = new double[0]; _hasPrevious = false; }

        /// <summary>Starts a complete lap; per-sector personal bests survive reference rebuilds.</summary>
        public void Start(double[] distances, double[] times, double[] gates, int lap, string gateContext)
        {
            if (distances == null || times == null || distances.Length != times.Length || distances.Length < 2) throw new ArgumentException("A covered timed trace is required.");
            if (gates == null || gates.Length > 12) throw new ArgumentException("Use up to 12 directed timing gates.");
            for (int i = 0; i < distances.Length; i++) if (!Finite(distances[i]) || !Finite(times[i]) || i > 0 && (distances[i] <= distances[i - 1] || times[i] < times[i - 1])) throw new ArgumentException("Trace must have finite increasing progress and monotonic times.");
            for (int i = 0; i < gates.Length; i++) if (!Finite(gates[i]) || gates[i] <= 0 || gates[i] > distances[distances.Length - 1] || (i > 0 && gates[i] <= gates[i - 1])) throw new ArgumentException("Gates must be ordered within trace coverage.");
            // Bests restart when the gate context or gate count changes. Otherwise the current
            // sectors become the retained row.
            if (_context != gateContext || _bests.Length != gates.Length)
            {
                _bests = Enumerable.Repeat(double.NaN, gates.Length).ToArray();
                _retained = new DashboardSector[gates.Length];
            }
            else if (_current.Length == gates.Length)
                _retained = (DashboardSector[])_current.Clone();
            _context = gateContext;
            _s = (double[])distances.Clone(); _times = (double[])times.Clone(); _gates = (double[])gates.Clone();
            _current = new DashboardSector[gates.Length]; _lap = lap; _next = 0; _cumulative = 0; _hasPrevious = false; _invalid = false;
        }

        /// <summary>Advances with a valid contiguous lap clock. Progress or clock moving backwards invalidates the lap.</summary>
        public DashboardTimingSnapshot Update(double progress, double elapsed, bool available)
        {
            if (!available || !Finite(progress) || !Finite(elapsed) || elapsed < 0 || _s.Length < 2)
            { _hasPrevious = false; return Picture(double.NaN, elapsed); }
            // Progress falling back more than 0.5 m, or elapsed time decreasing, invalidates the
            // lap, and the delta becomes NaN from then on.
            if (_hasPrevious && (progress < _previousS - .5 || elapsed < _previousTime)) _invalid = true;
            // Only whole sectors are emitted; partial time is reported as RunningSectorS.
            if (_hasPrevious && !_invalid && progress > _previousS)
            {
                // Several gates passed in one step are completed in order.
                while (_next < _gates.Length && _gates[_next] <= progress && _gates[_next] > _previousS)
                {
                    // The crossing time is linear between samples. From 1490 m at 30.0 s to 1510 m
                    // at 30.4 s, a gate at 1500 m is crossed at 30.2 s.
                    double crossing = _previousTime + (elapsed - _previousTime) * (_gates[_next] - _previousS) / (progress - _previousS);
                    CompleteSector(crossing);
                }
            }
            _previousS = progress; _previousTime = elapsed; _hasPrevious = true;
            // The delta is elapsed time minus reference time at this progress, so positive means
            // slower. Beyond trace coverage Interpolate gives NaN.
            double expected = Interpolate(_s, _times, progress);
            return Picture(_invalid ? double.NaN : elapsed - expected, elapsed);
        }

        /// <summary>Closes the final gate and promotes eligible new personal bests.</summary>
        public DashboardTimingSnapshot Finish(double resolvedTime, bool valid)
        {
            if (_gates.Length == 0) return Picture(double.NaN, 0);
            // The final sector is closed only if exactly one gate remains and the resolved time is
            // later than the last crossing.
            if (_next == _gates.Length - 1 && Finite(resolvedTime) && resolvedTime > _cumulative) CompleteSector(resolvedTime);
            // The lap counts only when every gate was crossed.
            valid = valid && !_invalid && _next == _gates.Length;
            for (int i = 0; i < _current.Length; i++)
            {
                var s = _current[i]; if (s == null) continue;
                string color = valid ? Compare(s.DeltaS) : DashboardView.ToneNeutral;
                // A sector becomes a best when none exists yet or when it beats the best by more
                // than 0.01 s.
                if (valid && (!Finite(_bests[i]) || s.TimeS < _bests[i] - ToleranceS)) { _bests[i] = s.TimeS; color = "PersonalBest"; }
                _current[i] = new DashboardSector(i + 1, _lap, s.TimeS, s.DeltaS, color, valid ? "Eligible" : "Invalid");
            }
            _retained = (DashboardSector[])_current.Clone();
            return Picture(double.NaN, resolvedTime);
        }

        /// <summary>Reports the current sectors without a delta while the clock is held.</summary>
        public DashboardTimingSnapshot Hold(double elapsed) { return Picture(double.NaN, elapsed); }

        private void CompleteSector(double crossing)
        {
            double end = Interpolate(_s, _times, _gates[_next]);
            // The expected sector time is the reference time difference between the two gates, and
            // the first sector starts at 0 s.
            double start = _next == 0 ? 0 : Interpolate(_s, _times, _gates[_next - 1]);
            double actual = crossing - _cumulative, expected = end - start;
            _current[_next] = new DashboardSector(_next + 1, _lap, actual, actual - expected, Compare(actual - expected), "Provisional");
            _cumulative = crossing; _next++;
        }
        private DashboardTimingSnapshot Picture(double delta, double elapsed)
        {
            var sectors = new DashboardSector[_gates.Length];
            // Each slot shows the current sector, else the retained one, else a Running
            // placeholder with NaN times.
            for (int i = 0; i < sectors.Length; i++) sectors[i] = _current[i] ?? (i < _retained.Length ? _retained[i] : null)
                    ?? new DashboardSector(i + 1, _lap, double.NaN, double.NaN, DashboardView.ToneNeutral, "Running");
            // The running sector time is elapsed time since the last crossing, clamped at 0, and
            // it is NaN once all gates are done.
            return new DashboardTimingSnapshot(delta, Compare(delta), sectors, _next < _gates.Length && Finite(elapsed) ? Math.Max(0, elapsed - _cumulative) : double.NaN);
        }
        public static string Compare(double delta)
        { return Finite(delta) && Math.Abs(delta) > ToleranceS ? (delta < 0 ? "Faster" : "Slower") : "Neutral"; }
        public static bool Finite(double value) { return !double.IsNaN(value) && !double.IsInfinity(value); }
        public static double Interpolate(double[] s, double[] times, double value)
        {
            if (s.Length == 0 || !Finite(value) || value < s[0] || value > s[s.Length - 1]) return double.NaN;
            int i = Array.BinarySearch(s, value); if (i >= 0) return times[i]; i = ~i;
            // The value is interpolated linearly between neighbours: with s = {0, 100} and times =
            // {0, 5}, 40 m gives 2 s.
            return times[i - 1] + (times[i] - times[i - 1]) * (value - s[i - 1]) / (s[i] - s[i - 1]);
        }
    }
}
