using System;
using System.Collections.Generic;

namespace SyvoNor.Core
{
    /// <summary>
    /// Confirms a completed lap's time on the game's own evidence. A lap is held until the
    /// game's LastLapMs moves off its baseline, which confirms the time when it agrees with the
    /// computed one, or until the configured number of frames has passed; offering a newer lap
    /// releases the one still held.
    /// </summary>
    public sealed class LapTimeResolver
    {
        readonly CoachSettings _s;
        LapRecord _pending;
        int _baseline;
        int _frames;
        readonly Queue<LapRecord> _ready = new Queue<LapRecord>();

        public LapTimeResolver(CoachSettings settings)
        {
            _s = settings ?? throw new ArgumentNullException(nameof(settings));
        }

        public void Offer(LapRecord lap, int lastLapMsBaseline)
        {
            if (lap == null) throw new ArgumentNullException(nameof(lap));
            if (_pending != null) _ready.Enqueue(_pending);
            _pending = lap;
            _baseline = lastLapMsBaseline;
            _frames = 0;
        }

        /// <summary>Returns a lap when one is ready, confirmed or not; otherwise null.</summary>
        public LapRecord Tick(in TelemetryFrame f)
        {
            if (_pending != null)
            {
                _frames++;
                if (f.LastLapMs > 0 && f.LastLapMs != _baseline)
                {
                    Confirm(_pending, f.LastLapMs, f.BestLapMs);
                    _ready.Enqueue(_pending);
                    _pending = null;
                }
                else if (_frames >= Math.Max(1, _s.LapTimeResolveFrames))
                {
                    _ready.Enqueue(_pending);
                    _pending = null;
                }
            }
            if (_ready.Count > 0) return _ready.Dequeue();
            return null;
        }

        /// <summary>Whether a lap is still held or waiting to be returned.</summary>
        public bool HasPending => _pending != null || _ready.Count > 0;

        /// <summary>Laps whose computed time differs from the game's own time.</summary>
        public int Mismatches { get; private set; }

        /// <summary>Releases every held lap without waiting, and resets.</summary>
        internal LapRecord[] TakeAll()
        {
            var all = new List<LapRecord>(_ready);
            if (_pending != null) all.Add(_pending);
            Reset();
            return all.ToArray();
        }

        public void Reset()
        {
            _pending = null;
            _ready.Clear();
            _frames = 0;
        }

        void Confirm(LapRecord lap, int gameMs, int bestMs)
        {
            int computed = lap.LapTimeMs;
            if (computed > 0)
            {
                double tolerance = Math.Max(500, 0.005 * computed);
                if (Math.Abs(gameMs - computed) > tolerance)
                {
                    Mismatches++;
                    return;
                }
            }
            lap.LapTimeMs = gameMs;
            lap.TimeSource = LapTimeSource.Game;
            lap.Flags |= LapFlags.GameTimeConfirmed;
            if (gameMs == bestMs) lap.Flags |= LapFlags.GameBest;
        }
    }
}
