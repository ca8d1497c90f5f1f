/*
 * FrameClock gives each frame a sim time and a step, and sorts it as first, fresh, gap, duplicate
 * or reset. It also keeps running estimates of the frame rate and of the share of duplicates.
 * SessionClassifier turns the game and host flags into a session state, and it remembers a
 * detected replay between frames. TierDetector records when each channel bit was last seen,
 * measured in the SimTimeMs that FrameClock.Process writes, so the clock has to process a frame
 * before the detector does. The detector then reports the highest tier whose channels are all
 * still live.
 */
using System;

namespace SyvoNor.Core
{
    /// <summary>
    /// Frame timing: packet-id time at GT7's 60 Hz when the frame carries a packet id, wall-clock
    /// time otherwise. Fills SimTimeMs/DtS, classifies each frame and tracks the effective rate.
    /// </summary>
    public sealed class FrameClock
    {
        public const double PacketHz = 60.0;
        const double RateAlpha = 0.05;
        const double DuplicateAlpha = 0.02;

        readonly CoachSettings _s;
        bool _has;
        TelemetryFrame _last;
        double _simMs;
        double _freshSimMs;
        double _dtEmaMs = double.NaN;

        public FrameClock(CoachSettings settings) { _s = settings; }

        public bool UsesPacketId { get; private set; }
        public double EffectiveHz { get; private set; } = double.NaN;
        public double DuplicateShare { get; private set; }
        /// <summary>
        /// Stays false until the first rate estimate exists, because a comparison with NaN is
        /// false.
        /// </summary>
        public bool DerivativesAllowed => EffectiveHz >= _s.MinHzForDerivatives;

        public FrameVerdict Process(ref TelemetryFrame f)
        {
            bool pid = (f.Channels & TelemetryChannels.PacketId) != 0;
            UsesPacketId = pid;
            if (!_has)
            {
                _has = true;
                _last = f;
                _simMs = 0;
                _freshSimMs = 0;
                f.SimTimeMs = 0;
                f.DtS = 0;
                return FrameVerdict.First;
            }

            double wallDt = f.TimestampMs - _last.TimestampMs;
            // Longest step still treated as continuous. With MaxPacketGapFrames = 6 it is 100 ms;
            // the Max(1, …) keeps it at one frame or more.
            double maxGapMs = Math.Max(1, _s.MaxPacketGapFrames) * 1000.0 / PacketHz;
            FrameVerdict verdict;
            double stepMs;
            // Packet-id timing needs an id on both this frame and the last one. Otherwise
            // duplicates are found by payload, and gaps by wall-clock time, where a gap is
            // anything over 1.5 frames (25 ms).
            if (pid && (_last.Channels & TelemetryChannels.PacketId) != 0)
            {
                // Counted in packets. A gap of 3 gives a Gap verdict and a step of 50 ms. A
                // backwards or oversized jump is a Reset and falls back to the wall-clock step,
                // clamped at zero.
                long gap = (long)f.PacketId - _last.PacketId;
                if (gap == 0) { verdict = FrameVerdict.Duplicate; stepMs = 0; }
                else if (gap < 0 || gap > _s.MaxPacketGapFrames) { verdict = FrameVerdict.Reset; stepMs = Math.Max(0, wallDt); }
                else { verdict = gap == 1 ? FrameVerdict.Fresh : FrameVerdict.Gap; stepMs = gap * 1000.0 / PacketHz; }
            }
            else if (SamePayload(in f, in _last)) { verdict = FrameVerdict.Duplicate; stepMs = 0; }
            else if (wallDt < 0 || wallDt > maxGapMs) { verdict = FrameVerdict.Reset; stepMs = Math.Max(0, wallDt); }
            else { verdict = wallDt > 1.5 * 1000.0 / PacketHz ? FrameVerdict.Gap : FrameVerdict.Fresh; stepMs = wallDt; }

            // A Reset still moves sim time forward by the wall-clock step, so SimTimeMs keeps
            // growing across resets.
            _simMs += stepMs;
            f.SimTimeMs = _simMs;
            bool duplicate = verdict == FrameVerdict.Duplicate;
            // Exponential average with weight 0.02. Starting from 0, one duplicate lifts it to
            // 0.02, and a run of about 50 frames moves it most of the way.
            DuplicateShare += DuplicateAlpha * ((duplicate ? 1.0 : 0.0) - DuplicateShare);
            // A duplicate leaves _last and _freshSimMs alone. The next new frame's DtS then covers
            // the whole time since the last fresh frame.
            if (duplicate) { f.DtS = 0; return verdict; }

            double freshDt = _simMs - _freshSimMs;
            f.DtS = freshDt / 1000.0;
            _freshSimMs = _simMs;
            _last = f;
            // Resets do not feed the rate. The first dt seeds the average: 16.67 ms gives 60 Hz. A
            // later 33.3 ms step moves it to about 17.5 ms, or 57.1 Hz.
            if (verdict != FrameVerdict.Reset && freshDt > 0)
            {
                _dtEmaMs = double.IsNaN(_dtEmaMs) ? freshDt : _dtEmaMs + RateAlpha * (freshDt - _dtEmaMs);
                EffectiveHz = 1000.0 / _dtEmaMs;
            }
            return verdict;
        }

        /// <summary>
        /// Returns the clock to its state before any frame, so the next frame is First again and
        /// starts at sim time 0.
        /// </summary>
        public void Reset()
        {
            _has = false;
            _last = default(TelemetryFrame);
            _simMs = _freshSimMs = 0;
            _dtEmaMs = double.NaN;
            EffectiveHz = double.NaN;
            DuplicateShare = 0;
            UsesPacketId = false;
        }

        // Without a packet id, a frame repeating the last one's motion and inputs is not new telemetry.
        static bool SamePayload(in TelemetryFrame a, in TelemetryFrame b)
        {
            // Exact float equality, so any small change in a field counts as new telemetry.
            return a.PosX == b.PosX && a.PosZ == b.PosZ && a.PosY == b.PosY && a.SpeedMs == b.SpeedMs
                && a.BrakePct == b.BrakePct && a.ThrottlePct == b.ThrottlePct && a.Rpm == b.Rpm
                && a.LapCount == b.LapCount && a.RawFlags == b.RawFlags;
        }
    }

    /// <summary>
    /// The session state of a frame from the GT7 flags (bit0 CarOnTrack, bit1 Paused, bit2 Loading)
    /// and the host's menu/replay flags. A car moving while not on track is a replay or demo.
    /// </summary>
    public sealed class SessionClassifier
    {
        readonly CoachSettings _s;
        bool _replay;

        public SessionClassifier(CoachSettings settings) { _s = settings; }

        public SessionState Classify(in TelemetryFrame f)
        {
            bool flags = (f.Channels & TelemetryChannels.RawFlags) != 0;
            // When RawFlags is present, its loading and paused bits add to the host's booleans,
            // and its on-track bit replaces f.OnTrack.
            bool loading = f.Loading || flags && (f.RawFlags & 4) != 0;
            bool paused = f.Paused || flags && (f.RawFlags & 2) != 0;
            bool onTrack = flags ? (f.RawFlags & 1) != 0 : f.OnTrack;
            // Checked in priority order. Menu and loading clear the remembered replay. Paused
            // keeps it, so the replay state survives a pause.
            if (f.GameInMenu) { _replay = false; return SessionState.Menu; }
            if (loading) { _replay = false; return SessionState.Loading; }
            if (paused) return SessionState.Paused;
            if (f.GameReplay && (f.Channels & TelemetryChannels.HostReplayFlags) != 0) return SessionState.ReplayOrDemo;
            if (onTrack) { _replay = false; return SessionState.Driving; }
            // Once the car moves above MinSpeedForTtaMs while off track, ReplayOrDemo sticks, even
            // at low speed, until a menu, loading or on-track frame clears it.
            if (f.SpeedMs > _s.MinSpeedForTtaMs) _replay = true;
            return _replay ? SessionState.ReplayOrDemo : SessionState.Menu;
        }

        public void Reset() { _replay = false; }
    }

    /// <summary>
    /// Which telemetry tier the stream delivers. A channel stays live for TierDeadSeconds after
    /// its last frame (demotion hysteresis); tiers nest A &lt; B &lt; Tilde &lt; C.
    /// </summary>
    public sealed class TierDetector
    {
        readonly CoachSettings _s;
        /// <summary>
        /// One last-seen time per bit of the 64-bit channel mask.
        /// </summary>
        readonly double[] _seenMs = new double[64];

        public TierDetector(CoachSettings settings) { _s = settings; Reset(); }

        public TelemetryTier Tier { get; private set; }
        public TelemetryChannels LiveChannels { get; private set; }

        public void Process(ref TelemetryFrame f)
        {
            double now = f.SimTimeMs;
            ulong present = (ulong)f.Channels;
            ulong live = 0;
            for (int bit = 0; bit < 64; bit++)
            {
                // A time earlier than the stored one, as after a clock reset, also refreshes the
                // stamp so the channel does not go stale.
                if ((present & (1ul << bit)) != 0 || now < _seenMs[bit]) _seenMs[bit] = now;
                // A channel that has never been seen keeps negative infinity, so its age is
                // infinite and it never counts as live.
                if (now - _seenMs[bit] <= _s.TierDeadSeconds * 1000.0) live |= 1ul << bit;
            }
            LiveChannels = (TelemetryChannels)live;
            Tier = TierOf(LiveChannels);
            f.Tier = Tier;
        }

        public void Reset()
        {
            for (int i = 0; i < _seenMs.Length; i++) _seenMs[i] = double.NegativeInfinity;
            Tier = TelemetryTier.Unknown;
            LiveChannels = TelemetryChannels.None;
        }

        static TelemetryTier TierOf(TelemetryChannels live)
        {
            // The first nested set that is incomplete decides the tier. Missing any Tier A channel
            // gives MembersMissing.
            if (!Has(live, TelemetryChannels.TierAChannels)) return TelemetryTier.MembersMissing;
            if (!Has(live, TelemetryChannels.TierBChannels)) return TelemetryTier.A;
            if (!Has(live, TelemetryChannels.TierTildeChannels)) return TelemetryTier.B;
            if (!Has(live, TelemetryChannels.TierCChannels)) return TelemetryTier.Tilde;
            return TelemetryTier.C;
        }

        static bool Has(TelemetryChannels live, TelemetryChannels all) => (live & all) == all;
    }
}
